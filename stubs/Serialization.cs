// Stand-in for the CAD host: saving and loading definitions through proxies, only as far as src/
// uses them. Not the real host.
using System;
using System.Runtime.Serialization;

namespace OblaLio.Serialization
{
    public interface IDeserializationProxy
    {
        void Deserialize(SerializationInfo info, StreamingContext context);
        void SetObjectData(object obj);
        object GetRealObject();
    }

    public abstract class DeserializationProxy
    {
        // Records the proxy type that loading creates.
        public static void SetType(SerializationInfo info, Type type) { info.SetType(type); }

        // The named value, or the default when it was not saved.
        protected static void GetValue<T>(SerializationInfo info, string name, out T value)
        {
            value = default(T);
            foreach (SerializationEntry entry in info)
                if (entry.Name == name && entry.Value is T found)
                    value = found;
        }
    }

    // Saves a definition into a SerializationInfo and loads it back through the recorded proxy.
    public static class Persistence
    {
        public static SerializationInfo Save(IDefinition definition)
        {
            var info = new SerializationInfo(definition.GetType(), new FormatterConverter());
            definition.GetObjectData(info, new StreamingContext(StreamingContextStates.Persistence));
            return info;
        }

        public static IDefinition Load(SerializationInfo info)
        {
            var proxy = (IDeserializationProxy)Activator.CreateInstance(info.ObjectType, true);
            proxy.Deserialize(info, new StreamingContext(StreamingContextStates.Persistence));
            var definition = proxy.GetRealObject();
            proxy.SetObjectData(definition);
            return (IDefinition)definition;
        }
    }
}
