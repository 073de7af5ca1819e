/*
 * Represents one generated sketch curve owned by a parent evaluation. The constructor applies the
 * transform to the given trimmed curve once and keeps the result. The curve can't be edited,
 * reassigned or deleted. Its moniker is built from the parent's moniker, the stored curve and the
 * index, and the same index is reported as the implicit evaluation index. Update state is read
 * from the parent, and occurrences are CustomObjectSketchCurveOcc.
 */
using System;
using OblaLio;
using OblaLio.Collections;
using OblaLio.Geometry;
using OblaLio.Serialization;
using OblaLio.Sketch;

namespace OblaLio
{
    public class CustomObjectSketchCurve : ImplicitSketchCurveBase, ICustomObjectSketchCurve
    {
        private readonly IEvaluation parent;
        private readonly ITrimmedCurve transformedTrimmedCurve;
        /// <summary>
        /// Ordinal supplied by the creator; both the moniker and ImplicitEvalIndex use it.
        /// </summary>
        private readonly int index;

        public CustomObjectSketchCurve(IEvaluation parent, ITrimmedCurve trimmedCurve, Matrix transform, int index)
            : base(parent)
        {
            this.parent = parent;
            this.index = index;
            // The transform is applied only here, and TrimmedCurve always returns this stored
            // result.
            this.transformedTrimmedCurve = Geometry.TrimmedCurve.Create(trimmedCurve, transform);
        }

        /// <summary>
        /// sourceContext is ignored, so the moniker is the same from every context for a given
        /// parent, curve and index.
        /// </summary>
        protected override IMoniker<TEvaluation> GetMoniker<TEvaluation>(IEvalContext sourceContext)
        {
            return new CustomObjectSketchCurveMoniker<TEvaluation>(parent.Moniker, transformedTrimmedCurve, index);
        }

        public override IOccurrence CreateOccurrence(IInstance instance)
        {
            return new CustomObjectSketchCurveOcc((ITransformInstance)instance, this);
        }

        public override ITrimmedCurve TrimmedCurve
        {
            get
            {
                return transformedTrimmedCurve;
            }
            set
            {
                // Always throws Error.ReadOnly.
                throw Error.ReadOnly;
            }
        }

        public override bool IsGeneratedCurve
        {
            get { return true; }
        }

        public IMoniker<ICustomObjectSketchCurve> Moniker
        {
            get { return GetMoniker<ICustomObjectSketchCurve>(Context); }
        }

        public IMoniker<ICustomObjectSketchCurve> GetTargetMoniker(IEvalContext sourceContext)
        {
            return GetMoniker<ICustomObjectSketchCurve>(sourceContext);
        }

        public IEvaluation Parent
        {
            get { return parent; }
            // Drops the value, so the parent stays the one given to the constructor.
            set {  }
        }

        public override bool IsDeleted
        {
            get { return false; }
        }

        public Pair<bool, int> ImplicitEvalIndex
        {
            get
            {
                // The flag is always false and the number is the constructor's index; for example,
                // index 2 gives (false, 2). The occurrence class reads this pair from its master.
                return new Pair<bool, int>(false, index);
            }
        }

        public IUpdateState UpdateState
        {
            // The curve reports its parent's update state rather than keeping one of its own.
            get { return Parent.UpdateState; }
        }

        IComparable IHasImplicitEvalIndex.ImplicitEvalIndex
        {
            get { return ImplicitEvalIndex; }
        }
    }
}
