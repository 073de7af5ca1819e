/*
 * Runs an implicit custom object, made for a window and the document's main part, against a local
 * forwarder that keeps one placement. It checks that fields are kept, that calls reach the
 * forwarder, and how ForceDelete and Restore behave with the window's state. xUnit builds the
 * class again for each test, so every test gets a new document, window and object, while
 * Initialize sets the forwarder statically.
 */
using System.Collections.Generic;
using OblaLio.Display;
using OblaLio.Geometry;
using Xunit;

namespace OblaLio.Tests
{
    public class ImplicitCustomObjectTests
    {
        /// <summary>
        /// One placement is shared by every object; Transform puts the new transform before it and
        /// ignores final.
        /// </summary>
        private class CompassForwarder : ImplicitCustomObjectForwarder
        {
            public Matrix Placement = Matrix.Identity;

            public override bool TryGetTransformFrame(IImplicitCustomObject custom, out IFrame frame, out Transformations transformations)
            {
                frame = new Frame(Placement);
                transformations = Transformations.None;
                return true;
            }

            public override void Transform(IImplicitCustomObject custom, Matrix trans, bool final)
            {
                Placement = trans * Placement;
            }
        }

        private readonly Document doc = new Document();
        private readonly Window window = new Window();
        private readonly IImplicitCustomObject compass;

        public ImplicitCustomObjectTests()
        {
            ImplicitCustomObject.Initialize(new CompassForwarder());
            compass = ImplicitCustomObject.Create(window, (IPart)doc.MainPart.GetEvaluation(doc.Context), "compass");
            window.AddImplicitCustomObject(compass);
        }

        [Fact]
        public void KeepsFieldsAndGoesToItsForwarder()
        {
            compass.Fields = new Dictionary<string, object> { { "north", 90 } };
            compass.SetValueFields("needle", new Dictionary<string, object> { { "angle", 45 } });
            compass.Rendering = new SceneGraph(new Graphic(), default(SceneGraphVersion));
            // With final set, the transform moves the frame origin to (1, 0, 0) and invalidates
            // the window's scene box once.
            compass.Transform(Matrix.CreateTranslation(1, 0, 0), true);
            IFrame frame;
            Transformations transformations;

            Assert.Equal(90, compass.Fields["north"]);
            Assert.Equal(45, compass.GetValueFields("needle")["angle"]);
            Assert.Equal(1, window.SceneBoxInvalidations);
            Assert.True(compass.TryGetTransformFrame(out frame, out transformations));
            Assert.Equal(new Point3D(1, 0, 0), frame.Origin);
            // The moniker resolves to nothing in the document context. An empty rendering gives an
            // empty curve list, not null.
            Assert.Null(compass.Moniker.Resolve(doc.Context));
            Assert.Empty(CustomObject.GetCurvesFromRendering(compass));
        }

        [Fact]
        public void ForceDeleteAndRestoreInALiveWindow()
        {
            // In a live window, ForceDelete marks the object deleted and takes it out of the
            // window's list; Restore undoes both.
            compass.ForceDelete();
            Assert.True(compass.IsDeleted);
            Assert.Empty(window.ImplicitCustomObjects);

            compass.Restore();
            Assert.False(compass.IsDeleted);
            Assert.Single(window.ImplicitCustomObjects);
        }

        [Fact]
        public void ForceDeleteDoesNothingInADisposedWindow()
        {
            // In a disposed window, the object is marked deleted but stays in the window's list.
            window.Dispose();
            compass.ForceDelete();
            Assert.Single(window.ImplicitCustomObjects);
            Assert.True(compass.IsDeleted);

            // With no window at all the object is simply not deleted.
            var loose = ImplicitCustomObject.Create(null, (IPart)doc.MainPart.GetEvaluation(doc.Context), "compass");
            loose.Rendering = new SceneGraph(new Graphic(), default(SceneGraphVersion));
            loose.ForceDelete();
            Assert.False(loose.IsDeleted);
        }
    }
}
