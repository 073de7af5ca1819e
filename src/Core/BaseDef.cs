/*
 * BaseDef is a serializable layered definition that builds BaseEval evaluations and clones itself
 * through a copy constructor. Its update worker and worker key both come from
 * DefaultDefinitionUpdateWorkerWithNoPostUpdate. The IHasLayerDef members are implemented
 * explicitly: lock, line style and line weight report no value and drop writes, while the layer id
 * passes through to the base class. When saved, GetObjectData writes the base data and then
 * records BaseDef_v1 as the type to rebuild, and BaseDef_v1 later calls the internal proxy
 * constructor and SetObjectData.
 */
using System;
using System.Security.Cryptography;
using OblaLio;
using OblaLio.Collections;
using OblaLio.Geometry;
using OblaLio.Display;
using OblaLio.Serialization;

namespace OblaLio.Core
{
    [Serializable]
    public class BaseDef : LayeredDefinitionWithUpdate, IBaseDef, IHasLayerDef
    {
        /// <summary>
        /// Created once for the type, so every instance returns this same key from UpdateWorkerKey.
        /// </summary>
        private static readonly DefinitionUpdateWorkerKey definitionUpdateWorkerKey = DefaultDefinitionUpdateWorkerWithNoPostUpdate.StaticKey;

        /// <summary>
        /// Hides the base method with a typed one; the cast throws InvalidCastException if the base
        /// hands back an evaluation that is not an IBaseEval.
        /// </summary>
        public new IBaseEval GetEvaluation(IEvalContext context)
        {
            return (IBaseEval)base.GetEvaluation(context);
        }

        public override IEvaluation CreateEvaluation(IEvalContext context)
        {
            return new BaseEval(context, this);
        }

        public override IDefinition Clone()
        {
            return new BaseDef(this);
        }

        public override DefinitionUpdateWorker CreateDefinitionUpdateWorker()
        {
            return DefaultDefinitionUpdateWorkerWithNoPostUpdate.CreateWorker();
        }

        public override DefinitionUpdateWorkerKey UpdateWorkerKey
        {
            get { return definitionUpdateWorkerKey; }
        }

        public override bool Update()
        {
            // A failed base update returns false at once, so the document context is fetched only
            // after a successful base update.
            if (!base.Update())
                return false;

            DocManager.Instance.GetContext(Document);
            return true;
        }

        /// <summary>
        /// The getter is always null because the setter discards its value, so BaseEval's
        /// IHasLayer.IsLocked falls back to the layer's own lock.
        /// </summary>
        bool? IHasLayerDef.IsLocked
        {
            get
            {
                return null;
            }
            set { }
        }

        LineStyleId IHasLayerDef.LineStyleId
        {
            get { return null; }
            set { }
        }

        LineWeight IHasLayerDef.LineWeight
        {
            get { return LineWeight.None; }
            set { }
        }

        ObjectId IHasLayerDef.LayerId
        {
            get
            {
                return base.LayerId;
            }
            set
            {
                base.LayerId = value;
            }
        }

        protected BaseDef(IPartDef parent) : base(parent)
        {
        }

        /// <summary>
        /// Copy constructor that Clone uses.
        /// </summary>
        protected BaseDef(BaseDef other) : base(other)
        {
        }

        /// <summary>
        /// Called by BaseDef_v1.GetRealObject when a saved definition is loaded.
        /// </summary>
        protected internal BaseDef(IDeserializationProxy proxy) : base(proxy)
        {
        }

        /// <summary>
        /// SetType runs after the base writes its data, so the stored type names BaseDef_v1 as the
        /// proxy that rebuilds this object.
        /// </summary>
        public new void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            DeserializationProxy.SetType(info, typeof(BaseDef_v1));
        }

        /// <summary>
        /// Empty because BaseDef_v1 reads no data of its own.
        /// </summary>
        internal void SetObjectData(BaseDef_v1 data)
        {
        }
    }
}
