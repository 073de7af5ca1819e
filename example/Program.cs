/*
 * Exercises a custom-object add-in against the host classes. BarForwarder answers for objects of
 * type "bar". It keeps one placement matrix per object and reports a dimension line as long as the
 * object's "length" field. Main builds a document and its part, hands the forwarder to
 * CustomObject.Initialize ahead of any Create call, then creates a bar and sets its fields. It
 * then updates the document, moves the bar and prints its sketch curve, reads the bar through a
 * component, and saves and reloads the bar's definition. Last, it deletes and restores an implicit
 * marker held by a window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaLio;
using OblaLio.Geometry;
using OblaLio.Serialization;

namespace OblaLio.Example
{
    /// <summary>
    /// The add-in's part: a bar whose length is a field, placed where it was last moved.
    /// </summary>
    internal class BarForwarder : CustomObjectForwarder
    {
        /// <summary>
        /// An object that was never transformed has no entry here, and PlacementOf then gives the
        /// identity matrix.
        /// </summary>
        private readonly Dictionary<ICustomObject, Matrix> placements = new Dictionary<ICustomObject, Matrix>();

        private Matrix PlacementOf(ICustomObject custom) =>
            placements.TryGetValue(custom, out var placement) ? placement : Matrix.Identity;

        /// <summary>
        /// The check uses C# string equality, which is ordinal and case-sensitive, so a type of
        /// "Bar" does not count as loaded.
        /// </summary>
        public override bool IsAddInLoaded(ICustomObjectDef customDef) => customDef.Type == "bar";

        public override bool SupportsAsync(ICustomObjectDef customDef) => true;

        public override bool Update(ICustomObject custom)
        {
            Console.WriteLine($"update: {custom.Type} of length {custom.Fields["length"]}");
            return true;
        }

        public override bool TryGetTransformFrame(ICustomObject custom, out IFrame frame, out Transformations transformations)
        {
            // The frame follows the stored placement, so after a move by (10, 0, 0) from identity
            // its origin is (10, 0, 0).
            frame = new Frame(PlacementOf(custom));
            transformations = Transformations.None;
            return true;
        }

        /// <summary>
        /// The new transform is multiplied on the left, so it acts after every earlier one: moves
        /// of (10, 0, 0) and then (0, 5, 0) give a placement that translates by (10, 5, 0).
        /// </summary>
        public override void Transform(ICustomObject custom, Matrix trans, bool final) =>
            placements[custom] = trans * PlacementOf(custom);

        public override bool TryGetDimensionReferences(ICustomObject custom, out ICollection<ITrimmedCurve> trimmedCurves)
        {
            // The line runs along x in the object's own coordinates, and the placement is not
            // applied to it. Unboxing with (double) needs the field to hold a double; a boxed int
            // would throw InvalidCastException.
            trimmedCurves = new List<ITrimmedCurve> { new LineSegment(Point3D.Origin, new Point3D((double)custom.Fields["length"], 0, 0)) };
            return true;
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            // The host's part: a document with a part, and a component placing it 100 up.
            var doc = new Document();
            var part = (IPart)doc.MainPart.GetEvaluation(doc.Context);
            // The component places the part 100 units up along z.
            var component = new Component(part, Matrix.CreateTranslation(0, 0, 100));
            CustomObject.Initialize(new BarForwarder());

            var bar = CustomObject.Create(part, "bar");
            // The length is written as the double literal 5.0 so that the (double) unboxing in
            // TryGetDimensionReferences succeeds.
            bar.Fields = new Dictionary<string, object> { { "length", 5.0 } };
            bar.SetValueFields("mass", new Dictionary<string, object> { { "kg", 2.5 } });
            doc.Update(true);
            bar.Transform(Matrix.CreateTranslation(10, 0, 0), true);
            // Single throws unless the bar has exactly one sketch curve.
            var curve = bar.SketchCurves.Single().TrimmedCurve;
            Console.WriteLine($"sketch curve: {curve.Start} to {curve.End}");

            var occ = component.Content.GetEquivalentOccurrence(bar);
            occ.TryGetTransformFrame(out var frame, out _);
            Console.WriteLine($"through the component: {occ.GetType().Name} with its frame at {frame.Origin}");

            // The definition is saved and loaded straight back, and the result is cast to read the
            // loaded fields.
            var loaded = (ICustomObjectDef)Persistence.Load(Persistence.Save(bar.Definition));
            // The "kg" value is read from the "mass" value-field group that was set before the
            // update.
            Console.WriteLine($"loaded: {loaded.Type}, length {loaded.Fields["length"]}, mass {loaded.GetValueFields("mass")["kg"]} kg");

            var window = new Window();
            var marker = ImplicitCustomObject.Create(window, part, "marker");
            window.AddImplicitCustomObject(marker);
            marker.ForceDelete();
            Console.WriteLine($"implicit marker deleted: {marker.IsDeleted}, in window: {window.ImplicitCustomObjects.Count}");
            marker.Restore();
            Console.WriteLine($"implicit marker restored: {!marker.IsDeleted}, in window: {window.ImplicitCustomObjects.Count}");
        }
    }
}
