using System;
using OblaLio;
using OblaLio.Geometry;
using OblaLio.Display;

namespace OblaLio.Core
{
    /// <summary>
    /// Definition of a layered extension object whose evaluations are IBaseEval.
    /// </summary>
    public interface IBaseDef : IDefinition, ICloneable, IHasLayerDef, IHasVisibilityDef
    {
        /// <summary>
        /// Returns an evaluation in the passed context.
        /// </summary>
        /// <param name="context">The Context from which to retrieve the Evaluation.</param>
        /// <returns>An Evaluation in the passed Context.</returns>
        new IBaseEval GetEvaluation(IEvalContext context);
    }
}
