using System;
using System.Collections.Generic;
using OblaLio.Collections;
using OblaLio.Geometry;
using OblaLio.Scripting;
using OblaLio.Sketch;
namespace OblaLio
{
    /// <summary>
    /// Custom object specific moniker for ISketchCurve evaluations.
    /// </summary>
    /// <typeparam name="TEvaluation">The type of objects to be resolved.</typeparam>
    [Serializable]
    [System.Xml.Serialization.XmlType("CustomObjectSketchCurveMoniker")]
    internal class CustomObjectSketchCurveMoniker<TEvaluation> : Moniker<TEvaluation>
        where TEvaluation : class, IEvaluation
    {
        private readonly IMoniker<IEvaluation> customObjectMoniker;
        private readonly ITrimmedCurve trimmedCurve;
        /// <summary>
        /// Position in the custom object's sketch curve list. -1 means none.
        /// </summary>
        private readonly int index;

        private CustomObjectSketchCurveMoniker()
        {
        }

        /// <summary>
        /// Creates a CustomObjectSketchCurveMoniker for the specified key.
        /// </summary>
        /// <param name="customObjectMoniker">The customObjectMoniker to resolve relative to.</param>
        /// <param name="trimmedCurve">The trimmed curve to use if the custom object is not found.</param>
        /// <param name="index">The index of the sketch curve that the custom object will resolve to. -1 if none.</param>
        public CustomObjectSketchCurveMoniker(IMoniker<IEvaluation> customObjectMoniker,
            ITrimmedCurve trimmedCurve, int index)
        {
            // The inner moniker has to be present. Equality, hashing and resolution all go through
            // it.
            Argument.IsNotNull("customObjectMoniker", customObjectMoniker);
            this.customObjectMoniker = customObjectMoniker;
            this.trimmedCurve = trimmedCurve;
            this.index = index;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            var moniker = obj as CustomObjectSketchCurveMoniker<TEvaluation>;
            if (moniker == null)
                return false;
            // The custom object moniker and the index are compared; the trimmed curve does not
            // affect equality. Equal monikers still hash alike.
            return moniker.index == index && moniker.customObjectMoniker.Equals(customObjectMoniker);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return customObjectMoniker.GetHashCode();
        }

        /// <inheritdoc/>
        public override IEvaluation Resolve(IEvalContext context)
        {
            ICustomObjectSketchCurve result = null;
            IEvaluation eval = customObjectMoniker.Resolve(context);
            // When the inner moniker resolves to a custom object, the stored index picks its
            // sketch curve.
            if (eval is CustomObject co)
            {
                result = co.GetSketchCurves[index];
            }
            else
            {
                // Otherwise a curve is built from the stored trimmed curve with the identity
                // matrix, so the reference can still be used without the custom object.
                result = new CustomObjectSketchCurve(eval, trimmedCurve, Matrix.Identity, 0);
            }

            return result;
        }

        /// <inheritdoc/>
        public override bool ResolvesTo(IEvaluation eval)
        {
            // Throws if the evaluation does not carry a moniker of this kind.
            return Equals(((IHasMoniker<IEvaluation>)eval).Moniker);
        }

        /// <inheritdoc/>
        public override ICollection<IEvaluation> ResolveSurvivors(IEvalContext context)
        {
            return EmptyCollection<IEvaluation>.Default;
        }

        /// <inheritdoc/>
        public override bool IsDirectlyResolvable(IDocument doc, IDefinition def)
        {
            return customObjectMoniker.IsResolvable(doc, def);
        }

        /// <inheritdoc/>
        protected sealed override bool HasInterDocRelationshipCore
        {
            get { return customObjectMoniker != null && customObjectMoniker.HasInterDocRelationship; }
        }

        /// <inheritdoc/>
        public sealed override InterDocRelationship InterDocRelationship
        {
            get { return customObjectMoniker.InterDocRelationship; }
        }

        /// <inheritdoc/>
        public override IMoniker<TOtherEvaluation> ConvertToTypedMoniker<TOtherEvaluation>()
        {
            // The conversion keeps all three values, so the converted moniker resolves to the same
            // curve.
            return new CustomObjectSketchCurveMoniker<TOtherEvaluation>(customObjectMoniker, trimmedCurve, index);
        }

        /// <inheritdoc />
        public sealed override bool IsCanonical { get { return true; } }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"CustomObjectSketchCurveMoniker: customObjectMoniker {{{customObjectMoniker}}}";
        }
    }
}
