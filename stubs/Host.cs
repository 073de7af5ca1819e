// Stand-in for the CAD host: layers, markers, decorations, presentation, small helpers and a
// window for implicit objects, only as far as src/ uses them. Not the real host.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace OblaLio
{
    public interface IHasLayer
    {
        bool IsLocked { get; set; }
        ILineStyle LineStyle { get; set; }
        LineWeight LineWeight { get; set; }
    }

    public interface IHasLayerDef
    {
        bool? IsLocked { get; set; }
        LineStyleId LineStyleId { get; set; }
        LineWeight LineWeight { get; set; }
        ObjectId LayerId { get; set; }
    }

    public interface ILayer
    {
        ObjectId Id { get; }
        bool IsLocked { get; set; }
    }

    public class Layer : ILayer
    {
        public Layer(string name)
        {
            Name = name;
            Id = ObjectId.Create();
        }

        public string Name { get; }
        public ObjectId Id { get; }
        public bool IsLocked { get; set; }
    }

    public interface ILineStyle { }

    public class LineStyleId { }

    public enum LineWeight { None }

    public struct ObjectId
    {
        private static int last;
        private int value;

        public static ObjectId Create() { return new ObjectId { value = Interlocked.Increment(ref last) }; }

        public bool IsEmpty => value == 0;
    }

    // Layers of an evaluation's definition, looked up in its document.
    public static class LayerHelper
    {
        public static ILayer GetUpdatedLayer(ILayer cached, IEvaluation eval)
        {
            var id = ((IHasLayerDef)eval.Definition).LayerId;
            if (cached != null && cached.Id.Equals(id))
                return cached;
            return eval.Definition.Document.GetLayer(id);
        }

        public static ILayer AssignLayer(ILayer layer, IEvaluation eval)
        {
            ((IHasLayerDef)eval.Definition).LayerId = layer.Id;
            return layer;
        }
    }

    public interface IHasVisibility { }
    public interface IHasVisibilityDef { }
    public interface IHasOccurrenceVisibility { }
    public interface IUsesVisualOverrides { }
    public interface IDeleteStateProvider { }

    public interface IOverrideDefinitionSerialization
    {
        bool IsSerialized { get; }
    }

    public interface IHasImplicitEvalIndex
    {
        IComparable ImplicitEvalIndex { get; }
    }

    public interface IHasImplicitEvalIndex<T> : IHasImplicitEvalIndex
    {
        new T ImplicitEvalIndex { get; }
    }

    public interface INotifyDisposed
    {
        bool IsDisposed { get; }
    }

    // Converts to and from its enum, so a stored value reads back as the enum.
    [Serializable]
    public struct ExtensibleEnum<T> where T : struct
    {
        private T value;

        public static implicit operator T(ExtensibleEnum<T> e) { return e.value; }
        public static implicit operator ExtensibleEnum<T>(T value) { return new ExtensibleEnum<T> { value = value }; }
    }

    public class Decoration
    {
        public Decoration(string name, string description, Image[] images)
        {
            Name = name;
            Description = description;
            Images = images;
        }

        public string Name { get; }
        public string Description { get; }
        public Image[] Images { get; }
        public bool IsDirty { get; set; }

        public void ClearDirty() { IsDirty = false; }
    }

    public class Presentation
    {
        public IDictionary<string, Decoration> DecorationTable { get; } = new Dictionary<string, Decoration>();

        public static Presentation GetPresentation(IEvaluation eval) { return eval.Context.Document.Presentation; }
    }

    public abstract class Disposable : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { IsDisposed = true; }
    }

    // Work inside the block is refused once the token is cancelled.
    public sealed class CancellationBlock : IDisposable
    {
        public CancellationBlock(CancellationToken token) { token.ThrowIfCancellationRequested(); }

        public void Dispose() { }
    }

    public static class Argument
    {
        public static void IsNotNull(string name, object value)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }
    }

    public static class Error
    {
        public static Exception ReadOnly => new InvalidOperationException("The value is read-only.");
    }

    public static class TryGetHelper
    {
        public static bool Failed<T>(out T value)
        {
            value = default(T);
            return false;
        }

        public static bool Failed<T1, T2>(out T1 value1, out T2 value2)
        {
            value1 = default(T1);
            value2 = default(T2);
            return false;
        }
    }

    // Remembers the update state last seen; CheckUpdate tells whether it changed since.
    public struct CachedDataState
    {
        private IUpdateState state;

        public bool CheckUpdate(IEvaluation eval)
        {
            if (state != null && state.Equals(eval.UpdateState, true))
                return false;
            state = eval.UpdateState;
            return true;
        }
    }

    // A window holding implicit custom objects.
    public class Window : Disposable, IImplicitCustomObjectContainer
    {
        private readonly List<IImplicitCustomObject> objects = new List<IImplicitCustomObject>();

        public ICollection<IImplicitCustomObject> ImplicitCustomObjects => objects.AsReadOnly();
        public int SceneBoxInvalidations { get; private set; }

        public void AddImplicitCustomObject(IImplicitCustomObject obj) { objects.Add(obj); }
        public void RemoveImplicitCustomObject(IImplicitCustomObject obj) { objects.Remove(obj); }
        public void InvalidateSceneBox() { SceneBoxInvalidations++; }
    }
}
