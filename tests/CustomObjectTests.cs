/*
 * Drives custom objects through the forwarder the test base provides, whose placements, references
 * and decorations each test fills in, and checks what the objects report back. The checks cover
 * stored and per-name value fields, forwarded calls and their defaults, cached decorations,
 * occurrences mapped through components, sketch curves built from references, curves taken from a
 * rendering, and a save and load round trip. Some tests change static state, namely the forwarder
 * installed by CustomObject.Initialize and the Document.DocumentStateChanging event. The assembly
 * attribute makes the tests run one after another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using OblaLio.Collections;
using OblaLio.Display;
using OblaLio.Geometry;
using OblaLio.Serialization;
using OblaLio.Sketch;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblaLio.Tests
{
    /// <summary>
    /// The part, doc and forwarder used below are inherited, not declared here.
    /// </summary>
    public class CustomObjectTests : PartTestBase
    {
        /// <summary>
        /// Each call gives a fresh one-entry dictionary, so tests never share one.
        /// </summary>
        private static Dictionary<string, object> Values(string name, object value)
        {
            return new Dictionary<string, object> { { name, value } };
        }

        [Fact]
        public void CreateOnPartOrOccurrence()
        {
            var custom = CustomObject.Create(part, "gear");
            Assert.IsType<CustomObject>(custom);
            Assert.Same(part, ((CustomObject)custom).Parent);
            Assert.Same(custom, custom.Definition.GetEvaluation(doc.Context));

            // Content is the part seen through the component, so the object is made on an
            // occurrence.
            var occ = CustomObject.Create(new Component(part, Matrix.Identity).Content, "gear");
            var master = Assert.IsType<CustomObjectOcc>(occ).Master;
            Assert.IsType<CustomObject>(master);
            Assert.Same(part, ((CustomObject)master).Parent);

            Assert.Throws<ArgumentNullException>(() => CustomObject.Create(null, "gear"));
        }

        [Fact]
        public void FieldsAreCopiedAndNullOrEmptyStoresNothing()
        {
            var custom = CustomObject.Create(part, "gear");
            var stamp = custom.Definition.UpdateState;
            int changes = 0;
            EventHandler counter = (s, e) => changes++;
            Document.DocumentStateChanging += counter;
            try
            {
                custom.Fields = null;
                Assert.Same(stamp, custom.Definition.UpdateState);
                Assert.Equal(0, changes);

                custom.Fields = Values("teeth", 12);
                Assert.NotSame(stamp, custom.Definition.UpdateState);
                Assert.Equal(1, changes);
                // Writing into the dictionary read back does not reach the stored fields, which
                // still give 12.
                custom.Fields["teeth"] = 13;
                Assert.Equal(12, custom.Fields["teeth"]);

                custom.Fields = new Dictionary<string, object>();
                Assert.Same(EmptyDictionary<string, object>.Default, custom.Fields);
                Assert.Equal(2, changes);
            }
            finally
            {
                // The event is static, so the handler is removed in finally; otherwise a failed
                // assertion would leave it counting in later tests.
                Document.DocumentStateChanging -= counter;
            }
        }

        [Fact]
        public void ValueFieldsKeepOneEntryPerNameNewestLast()
        {
            var custom = CustomObject.Create(part, "gear");
            Assert.True(custom.ValueIsChanged("a"));
            Assert.Null(custom.GetValueFields("a"));

            custom.SetValueFields("a", Values("x", 1));
            custom.SetValueFields("b", Values("x", 2));
            custom.SetValueFields("a", Values("x", 3));
            Assert.False(custom.ValueIsChanged("a"));
            Assert.Equal(3, custom.GetValueFields("a")["x"]);
            Assert.Null(custom.GetValueFields("c"));
            Assert.Null(custom.Definition.GetValueState("c"));

            // Save runs the definition's GetObjectData, so this reads the saved derivedValues
            // entry as name and value pairs.
            var saved = Persistence.Save(custom.Definition).GetValue("derivedValues", typeof(KeyValuePair<string, CustomDerivedValue>[]));
            Assert.Equal(new[] { "b", "a" }, ((KeyValuePair<string, CustomDerivedValue>[])saved).Select(entry => entry.Key));

            custom.Fields = Values("teeth", 12);
            Assert.True(custom.ValueIsChanged("a"));
        }

        [Fact]
        public void CallsGoToTheForwarderOrItsDefaults()
        {
            var custom = CustomObject.Create(part, "hidden");
            forwarder.Placements[custom] = Matrix.CreateTranslation(1, 2, 3);
            IFrame frame;
            Transformations transformations;
            Point3D origin;
            ITrimmedCurve path;
            ICollection<ITrimmedCurve> references;

            Assert.True(custom.TryGetTransformFrame(out frame, out transformations));
            Assert.Equal(new Point3D(1, 2, 3), frame.Origin);
            Assert.True(custom.TryGetPositionOrigin(out origin));
            Assert.Equal(new Point3D(1, 2, 4), origin);
            Assert.True(custom.TryGetTransformPath(out path));
            Assert.False(custom.TryGetDimensionReferences(out references));
            Assert.Equal(10, custom.ValidationData["max"]);
            Assert.True(custom.Validate("teeth", 9));
            Assert.Equal(7, custom.PickboxFilter);
            Assert.False(custom.ShowInDesignTree(custom.Definition));
            custom.Transform(Matrix.CreateTranslation(1, 0, 0));
            custom.TryGetTransformFrame(out frame, out transformations);
            Assert.Equal(new Point3D(2, 2, 3), frame.Origin);
            custom.Fields = Values("teeth", 12);
            var copy = custom.Copy();
            Assert.NotSame(custom, copy);
            Assert.Equal(12, copy.Fields["teeth"]);

            // Initialize is static and swaps the forwarder for every custom object. With the
            // default one, the same calls find nothing, the validation table is empty, Copy gives
            // null, the pickbox filter is -1 and the object shows in the design tree.
            CustomObject.Initialize(CustomObjectForwarder.Default);
            Assert.False(custom.TryGetTransformFrame(out frame, out transformations));
            Assert.False(custom.TryGetPositionOrigin(out origin));
            Assert.False(custom.TryGetTransformPath(out path));
            Assert.False(custom.Validate("teeth", 9));
            Assert.Empty(custom.ValidationData);
            Assert.Null(custom.Copy());
            Assert.Equal(-1, custom.PickboxFilter);
            Assert.True(custom.ShowInDesignTree(custom.Definition));
        }

        [Fact]
        public void DecorationIsCachedPerTypeAndAskedAgainWhenDirty()
        {
            var custom = CustomObject.Create(part, "gear");
            var gear = new Decoration("Gear", "A gear", EmptyArray<Image>.Default);
            forwarder.Decorations["gear"] = gear;

            Assert.Same(gear, CustomObject.GetDecoration(custom));
            Assert.Same(gear, CustomObject.GetDecoration(custom));
            Assert.Single(forwarder.Calls);

            gear.IsDirty = true;
            var newer = new Decoration("Gear", "Newer", EmptyArray<Image>.Default);
            forwarder.Decorations["gear"] = newer;
            Assert.Same(newer, CustomObject.GetDecoration(custom));

            newer.IsDirty = true;
            forwarder.Decorations.Clear();
            Assert.Same(newer, CustomObject.GetDecoration(custom));
            Assert.False(newer.IsDirty);

            var unknown = CustomObject.GetDecoration(CustomObject.Create(part, "unknown"));
            Assert.Equal(string.Empty, unknown.Name);
            Assert.Same(unknown, doc.Presentation.DecorationTable["unknown"]);
        }

        [Fact]
        public void OccurrenceMapsTheMasterAndRefusesItsData()
        {
            var occ = (ICustomObjectOcc)CustomObject.Create(new Component(part, Matrix.CreateTranslation(0, 0, 5)).Content, "gear");
            var master = occ.Master;
            forwarder.Placements[master] = Matrix.CreateTranslation(1, 0, 0);
            forwarder.References = new List<ITrimmedCurve> { new LineSegment(Point3D.Origin, new Point3D(0, 1, 0)) };
            IFrame frame;
            Transformations transformations;
            Point3D origin;
            ITrimmedCurve path;
            ICollection<ITrimmedCurve> references;

            Assert.True(occ.TryGetTransformFrame(out frame, out transformations));
            Assert.Equal(new Point3D(1, 0, 5), frame.Origin);
            Assert.True(occ.TryGetPositionOrigin(out origin));
            Assert.Equal(new Point3D(1, 0, 6), origin);
            Assert.True(occ.TryGetTransformPath(out path));
            Assert.Equal(new Point3D(1, 0, 5), path.End);
            Assert.True(occ.TryGetDimensionReferences(out references));
            Assert.Equal(new Point3D(0, 1, 5), references.Single().End);

            // The translation is handed to the master, whose placement becomes (1, 0, 0) + (0, 1,
            // 0) = (1, 1, 0). Shifted by the component again, the occurrence's frame origin is (1,
            // 1, 5).
            occ.Transform(Matrix.CreateTranslation(0, 1, 0));
            Assert.Equal(new Point3D(1, 1, 0), forwarder.Placements[master] * Point3D.Origin);
            Assert.True(occ.TryGetTransformFrame(out frame, out transformations));
            Assert.Equal(new Point3D(1, 1, 5), frame.Origin);
            var copy = Assert.IsType<CustomObjectOcc>(occ.Copy());
            Assert.NotSame(master, copy.Master);

            // Display settings set through the occurrence land on the master, and Type is read
            // from it. Fields, value fields, rendering and state throw NotSupportedException on an
            // occurrence.
            occ.ImageWhenVisible = 4;
            occ.SelectionOrder = CustomObjectSelectionOrder.ByDistance;
            Assert.Equal(4, master.ImageWhenVisible);
            Assert.Equal(CustomObjectSelectionOrder.ByDistance, master.SelectionOrder);
            Assert.Equal("gear", occ.Type);

            Assert.Throws<NotSupportedException>(() => occ.Fields);
            Assert.Throws<NotSupportedException>(() => occ.GetValueFields("a"));
            Assert.Throws<NotSupportedException>(() => occ.SetValueFields("a", null));
            Assert.Throws<NotSupportedException>(() => occ.ValueIsChanged("a"));
            Assert.Throws<NotSupportedException>(() => occ.Rendering);
            Assert.Throws<NotSupportedException>(() => occ.State);
        }

        [Fact]
        public void SketchCurvesComeFromReferencesInTheFrame()
        {
            var custom = (CustomObject)CustomObject.Create(part, "gear");
            Assert.False(custom.HasAnySketchCurves);

            forwarder.References = new List<ITrimmedCurve>
            {
                new LineSegment(Point3D.Origin, new Point3D(1, 0, 0)),
                TrimmedCurve.Create(new PointGeometryCurve(new Point3D(0, 2, 0)))
            };
            forwarder.Placements[custom] = Matrix.CreateTranslation(10, 0, 0);
            custom.Transform(Matrix.Identity);
            var curves = custom.SketchCurves;
            Assert.True(custom.HasAnySketchCurves);
            Assert.Equal(new Point3D(11, 0, 0), curves[0].TrimmedCurve.End);
            Assert.Equal(new Point3D(10, 2, 0), curves[1].TrimmedCurve.Start);
            var box = custom.GetBoundingBox(Matrix.Identity);
            Assert.Equal(new Point3D(10, 0, 0), box.Min);
            Assert.Equal(new Point3D(11, 2, 0), box.Max);

            // Each curve's moniker resolves to that same curve, the two monikers differ, and the
            // second curve carries its list index 1 in ImplicitEvalIndex.Second.
            var second = (CustomObjectSketchCurve)curves[1];
            Assert.Same(second, second.Moniker.Resolve(doc.Context));
            var first = ((IHasMoniker<IEvaluation>)curves[0]).Moniker;
            Assert.NotEqual(first, ((IHasMoniker<IEvaluation>)second).Moniker);
            Assert.False(((Moniker<IEvaluation>)first).ResolvesTo(second));
            Assert.Equal(1, second.ImplicitEvalIndex.Second);

            // Resolving the moniker of a curve made apart with index 0 gives not that curve but
            // another on the part, ending at (11, 0, 0) like the object's first curve.
            var free = new CustomObjectSketchCurve(part, curves[0].TrimmedCurve, Matrix.Identity, 0);
            var resolved = (ICustomObjectSketchCurve)free.Moniker.Resolve(doc.Context);
            Assert.NotSame(free, resolved);
            Assert.Same(part, resolved.Parent);
            Assert.Equal(new Point3D(11, 0, 0), resolved.TrimmedCurve.End);

            // Through a component shifting by (0, 0, 1), the first curve's occurrence ends at (11,
            // 0, 1), and its master is the object's own first curve.
            var occ = (ICustomObjectOcc)custom.CreateOccurrence(new Component(part, Matrix.CreateTranslation(0, 0, 1)));
            var occCurve = Assert.IsAssignableFrom<ICustomObjectSketchCurveOcc>(occ.SketchCurves[0]);
            Assert.Equal(new Point3D(11, 0, 1), occCurve.TrimmedCurve.End);
            Assert.Same(curves[0], occCurve.Master);
        }

        [Fact]
        public void CurvesFromRenderingTakeVisiblePrimitivesRecursively()
        {
            var custom = CustomObject.Create(part, "gear");
            Assert.Null(CustomObject.GetCurvesFromRendering(custom));

            var root = new Graphic();
            var shown = new Graphic();
            var lines = new LineListPrimitive();
            lines.Segments.Add(new LineSegment(Point3D.Origin, new Point3D(1, 0, 0)));
            lines.Segments.Add(new LineSegment(new Point3D(2, 0, 0), new Point3D(2, 0, 0)));
            shown.Primitives.Add(lines);
            shown.Primitives.Add(new PointPrimitive(new Point3D(3, 0, 0)));
            var nested = new Graphic();
            nested.Primitives.Add(new CurvePrimitive(new LineSegment(Point3D.Origin, new Point3D(0, 4, 0))));
            shown.Graphics.Add(nested);
            var hidden = new Graphic();
            hidden.Style.ShowWhen = ShowWhenCondition.WhenSelected;
            hidden.Primitives.Add(new PointPrimitive(new Point3D(9, 9, 9)));
            hidden.Graphics.Add(nested);
            root.Graphics.Add(shown);
            root.Graphics.Add(hidden);
            custom.Rendering = new SceneGraph(root, default(SceneGraphVersion));

            var curves = CustomObject.GetCurvesFromRendering(custom).ToList();
            Assert.Equal(4, curves.Count);
            Assert.IsType<LineSegment>(curves[0]);
            var point = Assert.IsType<TrimmedCurve>(curves[1]);
            Assert.Equal(new Point3D(2, 0, 0), Assert.IsType<PointGeometryCurve>(point.Geometry).Position);
            Assert.Equal(new Point3D(3, 0, 0), curves[2].Start);
            Assert.Equal(new Point3D(0, 4, 0), curves[3].End);
        }

        [Fact]
        public void SaveAndLoadGiveBackTheDefinition()
        {
            var custom = CustomObject.Create(part, "gear", false);
            custom.Fields = Values("teeth", 12);
            custom.SetValueFields("pitch", Values("mm", 2.5));
            custom.State = doc.Context.GetUpdateState(custom);
            custom.Rendering = new SceneGraph(new Graphic(), default(SceneGraphVersion));
            custom.ImageWhenVisible = 3;
            custom.ImageWhenHidden = 4;
            custom.SelectionOrder = CustomObjectSelectionOrder.ByDistance;
            Assert.False(((IOverrideDefinitionSerialization)custom.Definition).IsSerialized);
            Assert.False(((IOverrideDefinitionSerialization)custom.Definition.Clone()).IsSerialized);

            var loaded = Assert.IsType<CustomObjectDef>(Persistence.Load(Persistence.Save(custom.Definition)));

            Assert.Equal("gear", loaded.Type);
            Assert.Equal(12, loaded.Fields["teeth"]);
            Assert.Equal(2.5, loaded.GetValueFields("pitch")["mm"]);
            Assert.Same(custom.Definition.GetValueState("pitch"), loaded.GetValueState("pitch"));
            Assert.Same(custom.State, loaded.State);
            Assert.Same(custom.Rendering, loaded.Rendering);
            Assert.Equal(3, loaded.ImageWhenVisible);
            Assert.Equal(4, loaded.ImageWhenHidden);
            Assert.Equal(CustomObjectSelectionOrder.ByDistance, loaded.SelectionOrder);
            Assert.True(((IOverrideDefinitionSerialization)loaded).IsSerialized);
        }

        [Fact]
        public void OldSavedRenderingIsWrappedInASceneGraph()
        {
            var custom = CustomObject.Create(part, "gear");
            SerializationInfo info = Persistence.Save(custom.Definition);
            var graphic = new Graphic();
            info.AddValue("rendering", graphic);

            var loaded = (CustomObjectDef)Persistence.Load(info);

            Assert.Same(graphic, loaded.Rendering.Root);
        }
    }
}
