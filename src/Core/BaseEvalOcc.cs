/*
 * BaseEvalOcc is the occurrence of a BaseEval seen through a transform instance. It exposes
 * Original and Master as IBaseEval and returns the same objects through the explicit
 * IExtensionObject views, so every view agrees. Definition, parent and monikers come from the base
 * occurrence, rendering is taken from the master, and the parent can't be reassigned.
 */
using OblaLio;
using OblaLio.Display;

namespace OblaLio.Core
{
    public class BaseEvalOcc : LayeredTransformOcc, IBaseEvalOcc
    {
        protected internal BaseEvalOcc(ITransformInstance instance, IBaseEval original) : base(instance, original)
        {
        }

        IExtensionObject IExtensionObjectOcc.Original
        {
            get
            {
                // Both explicit interfaces return the typed properties below instead of reading
                // the base a second time.
                return Original;
            }
        }
        IExtensionObject IExtensionObjectOcc.Master
        {
            get
            {
                return Master;
            }
        }

        IExtensionObject IOccurrence<IExtensionObject>.Original
        {
            get
            {
                return Original;
            }
        }
        IExtensionObject IOccurrence<IExtensionObject>.Master
        {
            get
            {
                return Master;
            }
        }

        public new IBaseEval Original
        {
            // The cast throws InvalidCastException if the base original is not an IBaseEval.
            get { return (IBaseEval)base.Original; }
        }

        public new IBaseEval Master
        {
            get { return (IBaseEval)base.Master; }
        }

        public IMoniker<IBaseEval> GetTargetMoniker(IEvalContext sourceContext)
        {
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
                // Parent is read-only on an occurrence; assigning it always throws.
                throw Occurrence.ErrorNotSupported;
            }
        }

        public override IOccurrence CreateOccurrence(IInstance instance)
        {
            // Passes this occurrence as the original, so a nested instance wraps this occurrence
            // rather than the master evaluation.
            return new BaseEvalOcc((ITransformInstance)instance, this);
        }

        public virtual OblaLio.Display.SceneGraph Rendering
        {
            get
            {
                // Rendering is not computed per occurrence; BaseEval returns null unless a
                // subclass overrides it.
                return Master.Rendering;
            }
        }
    }
}
