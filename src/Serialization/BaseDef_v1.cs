/*
 * Loads BaseDef: Deserialize reads nothing, GetRealObject creates the BaseDef once and caches it,
 * and SetObjectData casts the given object to BaseDef, throwing on any other type.
 */
using System.Runtime.Serialization;

namespace OblaLio.Serialization
{
	internal class BaseDef_v1 : DeserializationProxy, IDeserializationProxy
	{
        OblaLio.Core.BaseDef def;

        public void Deserialize(SerializationInfo info, StreamingContext context)
		{
		}

        public void SetObjectData(object obj)
        {
            ((OblaLio.Core.BaseDef)obj).SetObjectData(this);
        }

        public object GetRealObject()
        {
            if (def == null)
                def = new Core.BaseDef(this);
            return def;
        }
    }
}
