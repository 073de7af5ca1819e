// Stand-in for the CAD host: monikers and occurrences, only as far as src/ uses them.
// Not the real host.
using System;
using System.Collections.Generic;
using System.Linq;
using OblaLio.Geometry;

namespace OblaLio
{
    public interface IHasMoniker<T> where T : class, IEvaluation
    {
        IMoniker<T> Moniker { get; }
        IMoniker<T> GetTargetMoniker(IEvalContext sourceContext);
    }

    public interface IMoniker<T> where T : class, IEvaluation
    {
        T Resolve(IEvalContext context);
        bool IsResolvable(IDocument doc, IDefinition def);
        IMoniker<TOther> ConvertToTypedMoniker<TOther>() where TOther : class, IEvaluation;
        bool IsCanonical { get; }
        bool HasInterDocRelationship => false;
        InterDocRelationship InterDocRelationship => null;
    }

    public class InterDocRelationship { }

    [Serializable]
    public abstract class Moniker<T> : IMoniker<T> where T : class, IEvaluation
    {
        public abstract IEvaluation Resolve(IEvalContext context);
        public abstract bool ResolvesTo(IEvaluation eval);
        public abstract ICollection<IEvaluation> ResolveSurvivors(IEvalContext context);
        public abstract bool IsDirectlyResolvable(IDocument doc, IDefinition def);
        protected abstract bool HasInterDocRelationshipCore { get; }
        public abstract InterDocRelationship InterDocRelationship { get; }
        public abstract IMoniker<TOther> ConvertToTypedMoniker<TOther>() where TOther : class, IEvaluation;
        public abstract bool IsCanonical { get; }

        public bool HasInterDocRelationship => HasInterDocRelationshipCore;

        T IMoniker<T>.Resolve(IEvalContext context) { return Resolve(context) as T; }

        public bool IsResolvable(IDocument doc, IDefinition def) { return IsDirectlyResolvable(doc, def); }
    }

    // Resolves a definition in a context, or, with an instance, the occurrence of what the inner
    // moniker resolves to.
    [Serializable]
    internal class HostMoniker<T> : Moniker<T> where T : class, IEvaluation
    {
        private readonly IDefinition definition;
        private readonly IInstance instance;
        private readonly IMoniker<IEvaluation> original;

        public HostMoniker(IDefinition definition, IInstance instance, IMoniker<IEvaluation> original)
        {
            this.definition = definition;
            this.instance = instance;
            this.original = original;
        }

        public override IEvaluation Resolve(IEvalContext context)
        {
            if (original != null)
                return original.Resolve(context)?.CreateOccurrence(instance);
            return definition.GetEvaluation(context);
        }

        public override bool ResolvesTo(IEvaluation eval) { return Equals(eval.Moniker); }

        public override ICollection<IEvaluation> ResolveSurvivors(IEvalContext context)
        {
            return new[] { Resolve(context) }.Where(eval => eval != null).ToList();
        }

        public override bool IsDirectlyResolvable(IDocument doc, IDefinition def)
        {
            return original != null ? original.IsResolvable(doc, def) : definition.Document == doc;
        }

        protected override bool HasInterDocRelationshipCore => false;
        public override InterDocRelationship InterDocRelationship => null;
        public override bool IsCanonical => true;

        public override IMoniker<TOther> ConvertToTypedMoniker<TOther>()
        {
            return new HostMoniker<TOther>(definition, instance, original);
        }

        public override bool Equals(object obj)
        {
            var other = obj as HostMoniker<T>;
            return other != null && other.definition == definition && other.instance == instance && Equals(other.original, original);
        }

        public override int GetHashCode() { return (definition?.GetHashCode() ?? 0) ^ (instance?.GetHashCode() ?? 0) ^ (original?.GetHashCode() ?? 0); }
    }

    public interface IInstance { }

    public interface ITransformInstance : IInstance
    {
        Matrix Transform { get; }
    }

    // Places a part elsewhere: its part occurrence is mapped by the transform.
    public class Component : ITransformInstance
    {
        public Component(IPart template, Matrix transform)
        {
            Template = template;
            Transform = transform;
        }

        public IPart Template { get; }
        public Matrix Transform { get; }
        public IEvaluationOcc Content => (IEvaluationOcc)Template.CreateOccurrence(this);
    }

    public interface IOccurrence : IEvaluation
    {
        IEvaluation Original { get; }
        IEvaluation Master { get; }
    }

    public interface IOccurrence<T> : IOccurrence
    {
        new T Original { get; }
        new T Master { get; }
    }

    public interface IEvaluationOcc : IOccurrence
    {
        T GetEquivalentOccurrence<T>(T eval) where T : class, IEvaluation;
    }

    public interface ITransformOcc : IOccurrence { }

    public abstract class Occurrence : IEvaluationOcc
    {
        private IEvaluation parent;

        protected Occurrence(IInstance instance, IEvaluation original)
        {
            Instance = instance;
            Original = original;
        }

        public static Exception ErrorNotSupported => new NotSupportedException();

        public IInstance Instance { get; }
        public IEvaluation Original { get; }
        public IEvaluation Master => (Original as IOccurrence)?.Master ?? Original;

        // The instance transforms, innermost first.
        public Matrix TransformFromMaster
        {
            get
            {
                var own = ((ITransformInstance)Instance).Transform;
                var inner = Original as Occurrence;
                return inner == null ? own : own * inner.TransformFromMaster;
            }
        }

        public Matrix TransformToMaster => TransformFromMaster.Inverse;

        public IEvalContext Context => Original.Context;
        public IDefinition Definition => Original.Definition;
        public IUpdateState UpdateState => Original.UpdateState;
        public bool IsDeleted => Original.IsDeleted;

        public IEvaluation Parent
        {
            get { return parent ?? (Original as Evaluation)?.Parent ?? (Original as Occurrence)?.Parent; }
            set { parent = value; }
        }

        public void RecordUpdateState(IUpdateState state) { Original.RecordUpdateState(state); }

        public abstract IOccurrence CreateOccurrence(IInstance instance);

        // The occurrence of eval seen through the same chain of instances as this one.
        public T GetEquivalentOccurrence<T>(T eval) where T : class, IEvaluation
        {
            if (eval == null)
                return null;
            var inner = Original as Occurrence;
            var mapped = inner == null ? eval : inner.GetEquivalentOccurrence(eval);
            return (T)mapped.CreateOccurrence(Instance);
        }

        protected IList<T> GetOccurrences<T>(IList<T> evals) where T : class, IEvaluation
        {
            return evals.Select(eval => (T)eval.CreateOccurrence(Instance)).ToList();
        }

        protected virtual IMoniker<T> GetMoniker<T>(IEvalContext context) where T : class, IEvaluation
        {
            return new HostMoniker<T>(null, Instance, Original.GetTargetMoniker(context));
        }

        IMoniker<IEvaluation> IHasMoniker<IEvaluation>.Moniker => GetMoniker<IEvaluation>(Context);

        IMoniker<IEvaluation> IHasMoniker<IEvaluation>.GetTargetMoniker(IEvalContext sourceContext)
        {
            return GetMoniker<IEvaluation>(sourceContext);
        }
    }

    public abstract class LayeredTransformOcc : Occurrence, IHasLayer
    {
        protected LayeredTransformOcc(ITransformInstance instance, IEvaluation original) : base(instance, original) { }

        private IHasLayer OriginalLayer => (IHasLayer)Original;

        public bool IsLocked
        {
            get { return OriginalLayer.IsLocked; }
            set { OriginalLayer.IsLocked = value; }
        }

        public ILineStyle LineStyle
        {
            get { return OriginalLayer.LineStyle; }
            set { OriginalLayer.LineStyle = value; }
        }

        public LineWeight LineWeight
        {
            get { return OriginalLayer.LineWeight; }
            set { OriginalLayer.LineWeight = value; }
        }
    }
}
