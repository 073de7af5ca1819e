/*
 * Occurrence of a CustomObjectSketchCurve seen through a transform instance. Original and Master
 * cast the base occurrence values, and the explicit IOccurrence members return those same typed
 * properties. The implicit evaluation index comes unchanged from the master, so every occurrence
 * of one curve reports the same pair.
 */
using System;
using OblaLio;
using OblaLio.Collections;
using OblaLio.Geometry;
using OblaLio.Serialization;
using OblaLio.Sketch;

namespace OblaLio
{
    internal class CustomObjectSketchCurveOcc : SketchCurveOccBase, ICustomObjectSketchCurveOcc
    {
        public CustomObjectSketchCurveOcc(ITransformInstance instance, ICustomObjectSketchCurve original)
            : base(instance, original)
        {
        }

        public override IOccurrence CreateOccurrence(IInstance instance)
        {
            // Passes this occurrence as the original, so a nested instance wraps this occurrence.
            return new CustomObjectSketchCurveOcc((ITransformInstance)instance, this);
        }

        public IMoniker<ICustomObjectSketchCurve> Moniker
        {
            get { return GetMoniker<ICustomObjectSketchCurve>(Context); }
        }

        public IMoniker<ICustomObjectSketchCurve> GetTargetMoniker(IEvalContext sourceContext)
        {
            return GetMoniker<ICustomObjectSketchCurve>(sourceContext);
        }

        ICustomObjectSketchCurve IOccurrence<ICustomObjectSketchCurve>.Original
        {
            get { return Original; }
        }

        public new ICustomObjectSketchCurve Master
        {
            get { return (ICustomObjectSketchCurve)base.Master; }
        }

        public new ICustomObjectSketchCurve Original
        {
            get { return (ICustomObjectSketchCurve)base.Original; }
        }

        ICustomObjectSketchCurve IOccurrence<ICustomObjectSketchCurve>.Master
        {
            get { return Master; }
        }

        public Pair<bool, int> ImplicitEvalIndex
        {
            get
            {
                // The cast throws InvalidCastException if the master lacks
                // IHasImplicitEvalIndex<Pair<bool, int>>.
                return ((IHasImplicitEvalIndex<Pair<bool, int>>)Master).ImplicitEvalIndex;
            }
        }

        public new IEvaluation Parent
        {
            get
            {
                return base.Parent;
            }
            set
            {
                // Any IEvaluation is accepted but is cast to ISketchCurveContainer, so a
                // non-container throws, while null passes through.
                base.Parent = (ISketchCurveContainer)value;
            }
        }

        IComparable IHasImplicitEvalIndex.ImplicitEvalIndex
        {
            // The non-generic view returns the same pair, typed as IComparable.
            get { return ImplicitEvalIndex; }
        }
    }
}
