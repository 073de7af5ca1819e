/*
 * Contract for custom objects that expose no Definition, unlike ICustomObject. They carry a type,
 * fields, named value fields, a rendering, image indices and a selection order. They also have a
 * transform group with window adjustment, begin, frame, path and target point, plus dimension and
 * measurement references and delete and restore. IImplicitCustomObjectForwarder has a matching
 * method, taking the object, for each transform, dimension and measurement member.
 */
using System;
using System.Collections.Generic;
using OblaLio.Geometry;

namespace OblaLio
{
    public interface IImplicitCustomObject : IEvaluation, IHasMoniker<IEvaluation>
    {
        string Type { get; }
        IDictionary<string, object> Fields { get; set; }
        IDictionary<string, object> GetValueFields(string valueName);

        void SetValueFields(string valueName, IDictionary<string, object> fields);

        OblaLio.Display.SceneGraph Rendering { get; set; }

        int ImageWhenVisible { get; set; }
        int ImageWhenHidden { get; set; }

        bool AdjustTransformToWindow { get; }

        bool TryGetTransformFrame(out IFrame frame, out Transformations transformations);
        void BeginTransform();
        void Transform(Matrix transform, bool final);
        bool TryGetTransformPath(out ITrimmedCurve trimmedCurve);
        bool TryGetTransformTargetPoint(out Point3D point);
        bool TryGetDimensionReferences(out ICollection<ITrimmedCurve> trimmedCurves);
        bool TryGetMeasurementReference(out ITrimmedCurve trimmedCurve);
        void ForceDelete();
        void Restore();
        CustomObjectSelectionOrder SelectionOrder { get; set; }
    }
}
