/*
 * Checks three things: how a pattern finds the origin of its custom objects, how custom objects
 * and evaluations take their layer and lock state from an assigned layer, and how a minimal
 * definition and evaluation pair evaluates, clones, saves, loads and maps into component
 * occurrences. Every test works in the document, part and forwarder that PartTestBase provides.
 * PlacedAt records each object's placement in that forwarder, so the expected origins follow from
 * plain x values. Member groups evaluations into pattern members.
 */
using OblaLio.Commands;
using OblaLio.Core;
using OblaLio.Display;
using OblaLio.Geometry;
using OblaLio.Serialization;
using Xunit;

namespace OblaLio.Tests
{
    public class PatternLayerExtensionTests : PartTestBase
    {
        /// <summary>
        /// Its only override creates a Marker. That lets the tests exercise BaseDef behaviour
        /// without any extra state.
        /// </summary>
        private class MarkerDef : BaseDef
        {
            public MarkerDef(IPartDef parent) : base(parent) { }

            public override IEvaluation CreateEvaluation(IEvalContext context) { return new Marker(context, this); }
        }

        private class Marker : BaseEval
        {
            /// <summary>
            /// A single fixed scene graph. The occurrence test compares the occurrence's Rendering
            /// against it by reference.
            /// </summary>
            public readonly SceneGraph Graph = new SceneGraph(new Graphic(), default(SceneGraphVersion));

            public Marker(IEvalContext context, IBaseDef def) : base(context, def) { }

            public override SceneGraph Rendering => Graph;
        }

        /// <summary>
        /// Creates a "gear" custom object in the part and stores a pure x translation for it in the
        /// forwarder. The forwarder's frame and origin callbacks are then derived from that
        /// translation.
        /// </summary>
        private ICustomObject PlacedAt(double x)
        {
            var custom = CustomObject.Create(part, "gear");
            forwarder.Placements[custom] = Matrix.CreateTranslation(x, 0, 0);
            return custom;
        }

        /// <summary>
        /// Adds the evaluations to the member in the order they are given.
        /// </summary>
        private static PatternMember Member(params IEvaluation[] evals)
        {
            var member = new PatternMember();
            foreach (var eval in evals)
                member.Evaluations.Add(eval);
            return member;
        }

        [Fact]
        public void PatternOriginFromTheFirstMemberWithOneLiveCustomObject()
        {
            var pattern = new Pattern();
            Point3D origin;
            // An empty pattern has no origin to report.
            Assert.False(pattern.TryGetCustomObjectPatternOrigin(out origin));

            var deleted = (CustomObject)PlacedAt(7);
            deleted.Delete();
            // The first member holds only the part evaluation and a deleted custom object, so the
            // lookup still fails.
            pattern.Members.Add(Member(part, deleted));
            Assert.False(pattern.TryGetCustomObjectPatternOrigin(out origin));

            pattern.Members.Add(Member(PlacedAt(2), PlacedAt(6)));
            pattern.Members.Add(Member(PlacedAt(5)));
            Assert.True(pattern.TryGetCustomObjectPatternOrigin(out origin));
            // With the objects at 2 and 6 in the second member and the object at 5 in the third,
            // the expected x is 4, the midpoint of 2 and 6.
            Assert.Equal(new Point3D(4, 0, 0), origin);

            // Removing the second member leaves only the member at 5 after the first, so the
            // origin becomes (5, 0, 0).
            pattern.Members.RemoveAt(1);
            Assert.True(pattern.TryGetCustomObjectPatternOrigin(out origin));
            Assert.Equal(new Point3D(5, 0, 0), origin);
        }

        [Fact]
        public void LayerAndLockFollowTheAssignedLayer()
        {
            var custom = CustomObject.Create(part, "gear");
            var marker = new MarkerDef(doc.MainPart).GetEvaluation(doc.Context);
            var layer = doc.CreateLayer("Locked");
            Assert.Same(doc.DefaultLayer, ((CustomObject)custom).Layer);

            ((CustomObject)custom).Layer = layer;
            ((BaseEval)marker).Layer = layer;
            layer.IsLocked = true;
            // The object is explicitly unlocked after its layer was locked. The assertions below
            // still expect it locked, so the layer's lock overrides the object's own false.
            custom.IsLocked = false;

            Assert.Same(layer, ((BaseEval)marker).Layer);
            Assert.True(custom.IsLocked);
            Assert.True(marker.IsLocked);
            // The occurrence of the object inside a component reports the same lock.
            Assert.True(new Component(part, Matrix.Identity).Content.GetEquivalentOccurrence(custom).IsLocked);
            Assert.Null(custom.LineStyle);
            Assert.Equal(LineWeight.None, marker.LineWeight);
        }

        [Fact]
        public void BaseDefEvaluatesSavesAndMapsIntoOccurrences()
        {
            var def = new MarkerDef(doc.MainPart);
            var marker = def.GetEvaluation(doc.Context);
            Assert.IsType<Marker>(marker);
            Assert.Same(part, marker.Parent);
            Assert.Same(marker, marker.Moniker.Resolve(doc.Context));
            // Assert.IsType requires the exact type. A clone, and a definition loaded back from
            // its saved form, are therefore plain BaseDef and not MarkerDef.
            Assert.IsType<BaseDef>(def.Clone());
            Assert.True(def.Update());
            Assert.IsType<BaseDef>(Persistence.Load(Persistence.Save(def)));

            var occ = (IBaseEvalOcc)marker.CreateOccurrence(new Component(part, Matrix.Identity));
            Assert.Same(((Marker)marker).Graph, occ.Rendering);
            // An occurrence's Parent cannot be reassigned.
            Assert.Throws<System.NotSupportedException>(() => occ.Parent = part);
            // Resolving the occurrence's moniker yields an occurrence whose Master is the original
            // marker.
            Assert.Same(marker, ((IBaseEvalOcc)occ.Moniker.Resolve(doc.Context)).Master);
        }
    }
}
