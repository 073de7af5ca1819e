using OblaLio.Geometry;

namespace OblaLio.Core
{
    #region Base Evaluation Occurrence
    /// <summary>
    /// Represents an occurrence of a body/CAD/surfaces/curves.
    /// </summary>
    public interface IBaseEvalOcc : IBaseEval, IOccurrence<IBaseEval>, IEvaluationOcc, ITransformOcc, IExtensionObjectOcc
    {
        /// <summary>
        /// Gets the underlying body or object that this occurrence is an occurrence of.
        /// </summary>
        IBaseEval Original { get; }

        /// <summary>
        /// Gets the underlying body or object that this occurrence is an occurrence of.
        /// </summary>
        /// <seealso cref="Original" />
        /// <seealso cref="OblaLio.Core.IEvaluationOcc.Original" />
        IBaseEval Master { get; }
    }
    #endregion
}
