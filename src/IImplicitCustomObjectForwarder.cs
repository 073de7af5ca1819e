/*
 * Each method takes the implicit custom object first and matches the IImplicitCustomObject member
 * of the same name with the same result type, so the object's transform, dimension and measurement
 * queries can be answered here.
 */
using System.Collections.Generic;
using OblaLio.Geometry;

namespace OblaLio
{
    public interface IImplicitCustomObjectForwarder
    {
        /// <summary>
        /// A method here, where the object exposes a read-only property of the same name.
        /// </summary>
        bool AdjustTransformToWindow(IImplicitCustomObject custom);
        bool TryGetTransformFrame(IImplicitCustomObject custom, out IFrame frame, out Transformations transformations);
        void BeginTransform(IImplicitCustomObject custom);
        void Transform(IImplicitCustomObject custom, Matrix trans, bool final);
        bool TryGetTransformPath(IImplicitCustomObject custom, out ITrimmedCurve trimmedCurve);
        bool TryGetTransformTargetPoint(IImplicitCustomObject custom, out Point3D point);
        bool TryGetDimensionReferences(IImplicitCustomObject custom, out ICollection<ITrimmedCurve> trimmedCurves);
        bool TryGetMeasurementReference(IImplicitCustomObject custom, out ITrimmedCurve trimmedCurve);
    }
}
