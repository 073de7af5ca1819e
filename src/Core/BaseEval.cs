/*
 * BaseEval is the evaluation that BaseDef creates for a context. It exposes its definition, parent
 * part and monikers as typed views over the Evaluation base, and it creates BaseEvalOcc
 * occurrences for transform instances. Layer access goes through LayerHelper, with a cached layer
 * that is refreshed on every read. The lock state comes from the definition when it has one and
 * otherwise from the layer, while line style and weight report no value and ignore writes.
 */
using OblaLio;
using OblaLio.Display;
using OblaLio.Geometry;
using OblaLio.Serialization;

namespace OblaLio.Core
{
    public class BaseEval : Evaluation, IBaseEval
    {
        /// <summary>
        /// CheckUpdate passes this evaluation to it.
        /// </summary>
        private CachedDataState cachedDataState;
		/// <summary>
		/// Holds the last layer returned by LayerHelper; every read of Layer replaces it.
		/// </summary>
		private ILayer cachedLayer;

        protected internal BaseEval(IEvalContext context, IBaseDef def) : base(context, def)
        {
        }

        public override IOccurrence CreateOccurrence(IInstance instance)
        {
            // The cast requires a transform instance, and any other IInstance throws
            // InvalidCastException.
            return new BaseEvalOcc((ITransformInstance)instance, this);
        }

        public void RecordUpdateState(IUpdateState state)
        {
            base.RecordUpdateState(state);
        }

        public IMoniker<IBaseEval> GetTargetMoniker(IEvalContext sourceContext)
        {
            // Moniker below always uses this evaluation's own Context, while this method lets the
            // caller choose the source context.
            return GetMoniker<IBaseEval>(sourceContext);
        }

        public IMoniker<IBaseEval> Moniker
        {
            get { return GetMoniker<IBaseEval>(Context); }
        }

        public IBaseDef Definition
        {
            get { return (IBaseDef)base.Definition; }
        }

        public IPart Parent
        {
            get
            {
                return (IPart)base.Parent;
            }
            set
            {
                base.Parent = value;
            }
        }

        protected void CheckUpdate()
        {
            cachedDataState.CheckUpdate(this);
        }

        public void Update()
        {
            base.Update();
        }

        public virtual OblaLio.Display.SceneGraph Rendering
        {
            get
            {
                return null;
            }
        }

        public bool IsLayerReadOnly
        {
            get
            {
                return false;
            }
        }

        public ILayer Layer
        {
            get
            {
                // The previous cache goes in and the result becomes the new cache, so two reads
                // can return different layer objects.
                cachedLayer = LayerHelper.GetUpdatedLayer(cachedLayer, this);
                return cachedLayer;
            }
            set
            {
                // The early return needs a non-empty definition layer id and the same layer
                // reference (== on an interface compares references). With an empty id the layer
                // is always assigned. Reading Layer here also refreshes the cache.
                if (!Definition.LayerId.IsEmpty)
                    if (Layer == value)
                        return;
                cachedLayer = LayerHelper.AssignLayer(value, this);
            }
        }

        bool IHasLayer.IsLocked
        {
            get
            {
                // A value set on the definition wins; when it is null, which BaseDef always
                // returns, the layer's lock is used.
                return Definition.IsLocked ?? Layer.IsLocked;
            }
            set
            {
                Definition.IsLocked = value;
            }
        }

        ILineStyle IHasLayer.LineStyle
        {
            get { return null; }
            set {  }
        }

        LineWeight IHasLayer.LineWeight
        {
            get { return LineWeight.None; }
            set {  }
        }
    }
}
