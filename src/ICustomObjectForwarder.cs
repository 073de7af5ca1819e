/*
 * Declares the operations that outside code supplies for custom objects. One group reports on the
 * add-in and definition (whether it is loaded, alive, supports async update and appears in the
 * design tree). Another updates an object synchronously, or asynchronously with a
 * CancellationToken. The rest answer transform, validation, copy, decoration and pick box queries.
 * Several methods take the object first and have the same name as an ICustomObject member.
 */
using System.Collections.Generic;
using System.Threading;
using OblaLio.Geometry;
using OblaLio.Sketch;

namespace OblaLio
{
    public interface ICustomObjectForwarder
    {
        bool IsAddInLoaded(ICustomObjectDef customDef);
        bool IsAlive(ICustomObjectDef customDef);
        bool SupportsAsync(ICustomObjectDef customDef);
        bool ShowInDesignTree(ICustomObjectDef customDef);

        ICollection<IEvaluation> GetDeterminants(ICustomObject custom);
        /// <summary>
        /// Returns a flag, while UpdateAsync returns nothing and takes a token for cancellation.
        /// </summary>
        bool Update(ICustomObject custom);
        void UpdateAsync(ICustomObject custom, CancellationToken token);
        void UpdateWrapperData(ICustomObject custom);
        void Refresh();

        void OldUpdate(ICustomObject custom);
        bool TryGetTransformFrame(ICustomObject custom, out IFrame frame, out Transformations transformations);
        bool TryGetPositionOrigin(ICustomObject custom, out Point3D origin);
        void Transform(ICustomObject custom, Matrix trans, bool final);
        bool TryGetTransformPath(ICustomObject custom, out ITrimmedCurve trimmedCurve);
        bool TryGetDimensionReferences(ICustomObject custom, out ICollection<ITrimmedCurve> trimmedCurve);

        IDictionary<string, object> GetValidationData(ICustomObject custom);
        bool Validate(ICustomObject custom, string name, object value);
        ICustomObject Copy(ICustomObject custom);
        /// <summary>
        /// Keyed by the type string, not by an object.
        /// </summary>
        Decoration GetDecoration(string customType);

        int GetPickBoxFilter(ICustomObject custom);
    }
}
