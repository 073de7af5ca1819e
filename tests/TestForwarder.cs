/*
 * Test forwarder that CustomObject calls back into. It registers itself through
 * CustomObject.Initialize when it is constructed. Each callback either returns a public field the
 * test has set (Loaded, Alive, Accepts, Determinants, References) or appends its name to Calls,
 * and some do both. Placements are kept per object and default to identity; Transform updates
 * them, and the frame, origin and path callbacks are all derived from them. The three reset events
 * let a test pause a cancellable UpdateAsync, wait for it to start, and wait for Refresh.
 * PartTestBase builds one forwarder before its document and part.
 */
using System.Collections.Generic;
using System.Threading;
using OblaLio.Geometry;

namespace OblaLio.Tests
{
    /// <summary>
    /// An add-in's forwarder for the tests: a placement per object, dimension references in the
    /// object's frame, and a log of the calls that the layer makes.
    /// </summary>
    internal class TestForwarder : CustomObjectForwarder
    {
        /// <summary>
        /// Transform writes to this dictionary. Objects with no entry are treated as placed at
        /// identity.
        /// </summary>
        public readonly Dictionary<ICustomObject, Matrix> Placements = new Dictionary<ICustomObject, Matrix>();
        /// <summary>
        /// Log appends under a lock. The update tests wait on events for UpdateAsync and Refresh,
        /// so those entries may arrive from another thread.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public readonly List<IEvaluation> Determinants = new List<IEvaluation>();
        public readonly Dictionary<string, Decoration> Decorations = new Dictionary<string, Decoration>();
        public readonly ManualResetEventSlim Started = new ManualResetEventSlim();
        /// <summary>
        /// Starts set, so UpdateAsync does not block unless a test resets the event first.
        /// </summary>
        public readonly ManualResetEventSlim Release = new ManualResetEventSlim(true);
        public readonly ManualResetEventSlim Refreshed = new ManualResetEventSlim();
        /// <summary>
        /// Null makes TryGetDimensionReferences report that there are no references.
        /// </summary>
        public ICollection<ITrimmedCurve> References;
        public bool Loaded = true;
        public bool Alive = true;
        /// <summary>
        /// The value Update returns. Its default of false makes updates decline.
        /// </summary>
        public bool Accepts;
        /// <summary>
        /// Records whether cancellation had been requested when a blocked UpdateAsync was released.
        /// </summary>
        public bool SawCancel;

        public TestForwarder()
        {
            // Registers the forwarder before any test creates a custom object. UpdateTests calls
            // Initialize again with this same instance.
            CustomObject.Initialize(this);
        }

        private void Log(string call)
        {
            lock (Calls)
                Calls.Add(call);
        }

        private Matrix PlacementOf(ICustomObject custom)
        {
            Matrix placement;
            return Placements.TryGetValue(custom, out placement) ? placement : Matrix.Identity;
        }

        public override bool IsAddInLoaded(ICustomObjectDef customDef) => Loaded;
        public override bool IsAlive(ICustomObjectDef customDef) => Alive;
        /// <summary>
        /// Only the "async" type takes the UpdateAsync paths.
        /// </summary>
        public override bool SupportsAsync(ICustomObjectDef customDef) => customDef.Type == "async";
        public override ICollection<IEvaluation> GetDeterminants(ICustomObject custom) => Determinants;
        public override void OldUpdate(ICustomObject custom) => Log("OldUpdate");
        public override void UpdateWrapperData(ICustomObject custom) => Log("UpdateWrapperData");

        public override bool Update(ICustomObject custom)
        {
            Log("Update");
            return Accepts;
        }

        public override void UpdateAsync(ICustomObject custom, CancellationToken token)
        {
            // A token that cannot be cancelled marks the inline call. It is logged and returns at
            // once, without touching the events.
            if (!token.CanBeCanceled)
            {
                Log("UpdateAsync inline");
                return;
            }
            Log("UpdateAsync background");
            Started.Set();
            // Blocks only while a test holds Release reset. Cancellation is sampled after the
            // wait, so a document change made during the pause shows up in SawCancel.
            Release.Wait();
            SawCancel = token.IsCancellationRequested;
        }

        public override void Refresh()
        {
            Log("Refresh");
            Refreshed.Set();
        }

        public override bool TryGetTransformFrame(ICustomObject custom, out IFrame frame, out Transformations transformations)
        {
            frame = new Frame(PlacementOf(custom));
            transformations = Transformations.None;
            return true;
        }

        public override bool TryGetPositionOrigin(ICustomObject custom, out Point3D origin)
        {
            // Applies the placement to (0, 0, 1), not the origin. A translation by x therefore
            // yields (x, 0, 1).
            origin = PlacementOf(custom) * new Point3D(0, 0, 1);
            return true;
        }

        public override void Transform(ICustomObject custom, Matrix trans, bool final)
        {
            Log("Transform");
            // Multiplies the incoming transform onto the stored placement, with trans on the left,
            // and stores the result. Repeated calls compose.
            Placements[custom] = trans * PlacementOf(custom);
        }

        public override bool TryGetTransformPath(ICustomObject custom, out ITrimmedCurve trimmedCurve)
        {
            // A segment from the world origin to where the placement maps the origin. Under
            // identity it has zero length.
            trimmedCurve = new LineSegment(Point3D.Origin, PlacementOf(custom) * Point3D.Origin);
            return true;
        }

        public override bool TryGetDimensionReferences(ICustomObject custom, out ICollection<ITrimmedCurve> trimmedCurves)
        {
            trimmedCurves = References;
            return References != null;
        }

        public override IDictionary<string, object> GetValidationData(ICustomObject custom)
        {
            // The "max" of 10 matches the bound that Validate enforces.
            return new Dictionary<string, object> { { "max", 10 } };
        }

        /// <summary>
        /// Accepts only boxed ints no greater than 10. For example, 12 and the string "5" are both
        /// rejected.
        /// </summary>
        public override bool Validate(ICustomObject custom, string name, object value) => value is int i && i <= 10;

        public override ICustomObject Copy(ICustomObject custom)
        {
            var copy = CustomObject.Create(((CustomObject)custom).Parent, custom.Type);
            // The copy is created under the source's parent with the same type and is handed the
            // source's Fields.
            copy.Fields = custom.Fields;
            return copy;
        }

        public override Decoration GetDecoration(string customType)
        {
            Log("GetDecoration " + customType);
            Decoration decoration;
            // Every lookup is logged. An unregistered type yields null.
            return Decorations.TryGetValue(customType, out decoration) ? decoration : null;
        }

        public override int GetPickBoxFilter(ICustomObject custom) => 7;
        /// <summary>
        /// Hides only definitions of type "hidden".
        /// </summary>
        public override bool ShowInDesignTree(ICustomObjectDef customDef) => customDef.Type != "hidden";
    }

    /// <summary>
    /// A document with a part, and a fresh test forwarder handed in.
    /// </summary>
    public abstract class PartTestBase
    {
        /// <summary>
        /// Field initializers run in declaration order. The forwarder is therefore registered
        /// before the document and part are built.
        /// </summary>
        private protected readonly TestForwarder forwarder = new TestForwarder();
        protected readonly Document doc = new Document();
        protected readonly IPart part;

        protected PartTestBase()
        {
            // The part is the main part's evaluation in the document's context.
            part = (IPart)doc.MainPart.GetEvaluation(doc.Context);
        }
    }
}
