/*
 * Small interfaces for extension objects: a base that exposes a scene graph rendering, its
 * occurrence form, and optional members for remapping references, giving labels and controlling
 * select-all. IBaseEval extends the base interface, and BaseEvalOcc implements the occurrence
 * members explicitly.
 */
using System;
using System.Collections.Generic;
using OblaLio.Display;
using OblaLio.Serialization;
using OblaLio.Xml.Serialization;

namespace OblaLio
{
    public interface IExtensionObject : IEvaluation, IHasMoniker<IEvaluation>
    {
        OblaLio.Display.SceneGraph Rendering { get; }
    }
}
namespace OblaLio
{
    public interface IExtensionObjectOcc : IExtensionObject, IOccurrence<IExtensionObject>, IEvaluationOcc, ITransformOcc
    {
        /// <summary>
        /// new retypes Original and Master as IExtensionObject.
        /// </summary>
        new IExtensionObject Original { get; }
        new IExtensionObject Master { get; }
    }
}
namespace OblaLio
{
    public interface IExtensionObjectUpdateReferences : IEvaluation, IHasMoniker<IEvaluation>
    {
        void UpdateReferences(IDictionary<IEvaluation, IEvaluation> map);
    }
}
namespace OblaLio
{
    public interface IExtensionObjectLabel
    {
        /// <summary>
        /// Returns whether labels were supplied, in singular and plural form.
        /// </summary>
        bool TryGetLabel(out string singular, out string plural);
    }
}
namespace OblaLio
{
    public interface IExtensionObjectSelection
    {
        ExtensionSelectAllBehavior SelectAllBehavior { get; }
        bool IsSibling(IEvaluation eval);
    }
    /// <summary>
    /// Each value is its own bit, so All | Siblings is 3 and None is 0.
    /// </summary>
    [Flags]
    public enum ExtensionSelectAllBehavior
    {
        None = 0,
        All = 1 << 0,
        Siblings = 1 << 1
    }
}
