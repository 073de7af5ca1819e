using OblaLio.Geometry;
using OblaLio.Display;

namespace OblaLio.Core
{
    /// <summary>
    /// Evaluation of a layered extension object that has a part as parent and a moniker typed as
    /// IBaseEval.
    /// </summary>
    public interface IBaseEval : IEvaluation, IExtensionObject, IHasLayer, IHasMoniker<IBaseEval>, IHasOccurrenceVisibility, IHasVisibility, IUsesVisualOverrides
    {
		/// <summary>
		/// Gets a Moniker to this Evaluation, relative to its Context, which can be stored indefinitely.
		/// </summary>
		IMoniker<IBaseEval> Moniker { get; }

        /// <summary>
		/// Returns a Moniker to this Evaluation, relative to a sourceContext.
		/// </summary>
		/// <param name="sourceContext"></param>
		/// <returns>A Moniker to this Evaluation.</returns>
		IMoniker<IBaseEval> GetTargetMoniker(IEvalContext sourceContext);
        IBaseDef Definition { get; }
        /// <summary>
        /// The parent is always a part, hiding the general evaluation parent.
        /// </summary>
        new IPart Parent { get; set; }
    }
}
