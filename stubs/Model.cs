// Stand-in for the CAD host: documents, parts, definitions, evaluations, evaluation contexts and
// update states, only as far as src/ uses them. Not the real host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using OblaLio.Serialization;

namespace OblaLio
{
    public interface IDocument { }

    public interface IEvaluation : IHasMoniker<IEvaluation>
    {
        IEvalContext Context { get; }
        IDefinition Definition { get; }
        IUpdateState UpdateState { get; }
        bool IsDeleted { get; }
        void RecordUpdateState(IUpdateState state);
        IOccurrence CreateOccurrence(IInstance instance);
    }

    public interface IDefinition : ISerializable
    {
        Document Document { get; }
        IUpdateState UpdateState { get; }
        IEvaluation GetEvaluation(IEvalContext context);
    }

    public interface IAnalysisMeshAspect : IEvaluation { }

    public interface IPart : IEvaluation { }

    public interface IPartDef : IDefinition { }

    public interface IEvalContext
    {
        Document Document { get; }
        IUpdateState GetUpdateState(IEvaluation eval);
    }

    public interface IUpdateState
    {
        IUpdateState SubjectState { get; }
        void AddState(IUpdateState state);
        void CopyStates(IUpdateState state);
        bool Equals(IUpdateState other, bool deep);
    }

    // A definition stamp (no subject; equal only to itself) or a context state: the stamp of its
    // subject definition plus the states added by the evaluation.
    public class UpdateState : IUpdateState
    {
        private readonly List<IUpdateState> states = new List<IUpdateState>();

        public UpdateState() { }

        public UpdateState(IUpdateState subject) { SubjectState = subject; }

        public IUpdateState SubjectState { get; }

        public void AddState(IUpdateState state) { states.Add(state); }

        public void CopyStates(IUpdateState state)
        {
            if (state is UpdateState other)
                states.AddRange(other.states);
        }

        public bool Equals(IUpdateState other, bool deep)
        {
            var o = other as UpdateState;
            if (ReferenceEquals(this, o))
                return true;
            if (o == null || SubjectState == null || !Equals(SubjectState, o.SubjectState))
                return false;
            return !deep || states.Count == o.states.Count &&
                states.Zip(o.states, (a, b) => a == b || a != null && a.Equals(b, true)).All(same => same);
        }
    }

    public class EvalContextUpdatedEventArgs : EventArgs
    {
        public EvalContextUpdatedEventArgs(IEvalContext subject, bool isUpdateWorld)
        {
            Subject = subject;
            IsUpdateWorld = isUpdateWorld;
        }

        public IEvalContext Subject { get; }
        public bool IsUpdateWorld { get; }
    }

    // One evaluation per definition, made on first request.
    public class EvalContext : IEvalContext
    {
        public static event EventHandler<EvalContextUpdatedEventArgs> Updated;

        private readonly Dictionary<IDefinition, IEvaluation> evaluations = new Dictionary<IDefinition, IEvaluation>();

        public EvalContext(Document document) { Document = document; }

        public Document Document { get; }

        public IUpdateState GetUpdateState(IEvaluation eval)
        {
            var state = new UpdateState(eval.Definition?.UpdateState);
            eval.RecordUpdateState(state);
            return state;
        }

        internal IEvaluation GetEvaluation(IDefinition definition, Func<IEvalContext, IEvaluation> create)
        {
            lock (evaluations)
            {
                IEvaluation eval;
                if (!evaluations.TryGetValue(definition, out eval))
                    evaluations[definition] = eval = create(this);
                return eval;
            }
        }

        internal void RaiseUpdated(bool isUpdateWorld)
        {
            Updated?.Invoke(this, new EvalContextUpdatedEventArgs(this, isUpdateWorld));
        }
    }

    public class DocManager
    {
        public static readonly DocManager Instance = new DocManager();

        private readonly Dictionary<Document, EvalContext> contexts = new Dictionary<Document, EvalContext>();

        public EvalContext GetContext(Document document)
        {
            lock (contexts)
            {
                EvalContext context;
                if (!contexts.TryGetValue(document, out context))
                    contexts[document] = context = new EvalContext(document);
                return context;
            }
        }
    }

    public class Modeler
    {
        public static readonly Modeler DefaultModeler = new Modeler();

        public event EventHandler StateChanging;
    }

    // A document with one part, its layers, its presentation and its definitions.
    public class Document : IDocument
    {
        public static event EventHandler DocumentStateChanging;

        private readonly List<LayeredDefinitionWithUpdate> definitions = new List<LayeredDefinitionWithUpdate>();
        private readonly List<Layer> layers = new List<Layer>();

        public Document()
        {
            MainPart = new PartDef(this);
            DefaultLayer = CreateLayer("Default");
        }

        public PartDef MainPart { get; }
        public Layer DefaultLayer { get; }
        public Presentation Presentation { get; } = new Presentation();
        public EvalContext Context => DocManager.Instance.GetContext(this);

        public Layer CreateLayer(string name)
        {
            var layer = new Layer(name);
            layers.Add(layer);
            return layer;
        }

        public ILayer GetLayer(ObjectId id)
        {
            return layers.FirstOrDefault(layer => layer.Id.Equals(id)) ?? DefaultLayer;
        }

        public IEnumerable<LayeredDefinitionWithUpdate> WalkDefinitionsWithUpdate(DefinitionUpdateWorkerKey key)
        {
            lock (definitions)
                return definitions.Where(def => def.UpdateWorkerKey == key).ToList();
        }

        internal void Add(LayeredDefinitionWithUpdate definition)
        {
            lock (definitions)
                definitions.Add(definition);
        }

        // Runs each definition's update through its worker, then tells listeners the context updated.
        public void Update(bool isUpdateWorld)
        {
            List<LayeredDefinitionWithUpdate> all;
            lock (definitions)
                all = definitions.ToList();
            foreach (var def in all)
                def.CreateDefinitionUpdateWorker().Update(def);
            Context.RaiseUpdated(isUpdateWorld);
        }

        internal static void RaiseStateChanging(object sender)
        {
            DocumentStateChanging?.Invoke(sender, EventArgs.Empty);
        }
    }

    public class PartDef : IPartDef
    {
        public PartDef(Document document) { Document = document; }

        public Document Document { get; }
        public IUpdateState UpdateState { get; } = new UpdateState();

        public IEvaluation GetEvaluation(IEvalContext context)
        {
            return ((EvalContext)context).GetEvaluation(this, c => new Part(c, this));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            throw new NotSupportedException();
        }
    }

    public class Part : Evaluation, IPart
    {
        public Part(IEvalContext context, IPartDef definition) : base(context, definition) { }

        public override IOccurrence CreateOccurrence(IInstance instance)
        {
            return new PartOcc((ITransformInstance)instance, this);
        }
    }

    public class PartOcc : Occurrence
    {
        public PartOcc(ITransformInstance instance, IEvaluation original) : base(instance, original) { }

        public override IOccurrence CreateOccurrence(IInstance instance)
        {
            return new PartOcc((ITransformInstance)instance, this);
        }
    }

    public abstract class Evaluation : IEvaluation
    {
        private IEvaluation parent;
        private bool isDeleted;

        protected Evaluation(IEvalContext context, IDefinition definition)
        {
            Context = context;
            Definition = definition;
        }

        public IEvalContext Context { get; }
        public IDefinition Definition { get; }
        public IUpdateState UpdateState { get; private set; }

        // The evaluation of the parent definition, unless one was set.
        public IEvaluation Parent
        {
            get { return parent ?? (Definition as LayeredDefinitionWithUpdate)?.Parent?.GetEvaluation(Context); }
            set { parent = value; }
        }

        public virtual bool IsDeleted => isDeleted;

        public virtual void Delete() { isDeleted = true; }

        public void RecordUpdateState(IUpdateState state) { UpdateState = state; }

        public void Update() { Context.GetUpdateState(this); }

        public abstract IOccurrence CreateOccurrence(IInstance instance);

        protected virtual IMoniker<T> GetMoniker<T>(IEvalContext context) where T : class, IEvaluation
        {
            return new HostMoniker<T>(Definition, null, null);
        }

        IMoniker<IEvaluation> IHasMoniker<IEvaluation>.Moniker => GetMoniker<IEvaluation>(Context);

        IMoniker<IEvaluation> IHasMoniker<IEvaluation>.GetTargetMoniker(IEvalContext sourceContext)
        {
            return GetMoniker<IEvaluation>(sourceContext);
        }
    }

    // An evaluation with no definition, living in its parent's context.
    public abstract class ImplicitEvaluation<T> : Evaluation where T : class, IEvaluation
    {
        protected ImplicitEvaluation(IEvaluation parent) : base(parent?.Context, null)
        {
            Parent = parent;
        }

        public override IOccurrence CreateOccurrence(IInstance instance)
        {
            throw Occurrence.ErrorNotSupported;
        }
    }

    public class DefinitionUpdateWorkerKey { }

    public class DefinitionUpdateWorker
    {
        public virtual bool Update(LayeredDefinitionWithUpdate definition) { return definition.Update(); }
    }

    public class DefaultDefinitionUpdateWorkerWithNoPostUpdate : DefinitionUpdateWorker
    {
        public static readonly DefinitionUpdateWorkerKey StaticKey = new DefinitionUpdateWorkerKey();

        public static DefinitionUpdateWorker CreateWorker() { return new DefaultDefinitionUpdateWorkerWithNoPostUpdate(); }
    }

    [Serializable]
    public abstract class LayeredDefinitionWithUpdate : IDefinition, ICloneable
    {
        protected LayeredDefinitionWithUpdate(IDefinition parent)
        {
            Parent = parent;
            Document = parent.Document;
            Document.Add(this);
        }

        protected LayeredDefinitionWithUpdate(LayeredDefinitionWithUpdate other)
        {
            Parent = other.Parent;
            Document = other.Document;
            LayerId = other.LayerId;
        }

        protected LayeredDefinitionWithUpdate(IDeserializationProxy proxy) { }

        public IDefinition Parent { get; }
        public Document Document { get; }
        public ObjectId LayerId { get; set; }
        public IUpdateState UpdateState { get; private set; } = new UpdateState();

        public IEvaluation GetEvaluation(IEvalContext context)
        {
            return ((EvalContext)context).GetEvaluation(this, CreateEvaluation);
        }

        public abstract IEvaluation CreateEvaluation(IEvalContext context);
        public abstract IDefinition Clone();
        public abstract DefinitionUpdateWorker CreateDefinitionUpdateWorker();
        public abstract DefinitionUpdateWorkerKey UpdateWorkerKey { get; }

        object ICloneable.Clone() { return Clone(); }

        public virtual bool Update() { return true; }

        // Undo point: the definition gets a new stamp and the document is about to change.
        protected void Backup()
        {
            UpdateState = new UpdateState();
            Document.RaiseStateChanging(this);
        }

        // The stand-in's base definition saves nothing of its own.
        public void GetObjectData(SerializationInfo info, StreamingContext context) { }
    }
}

namespace OblaLio.Units { }
namespace OblaLio.Scripting { }
namespace OblaLio.Nominal.Scripting { }
namespace OblaLio.Xml.Serialization { }

namespace OblaLio.Nominal
{
    public interface IComponent { }
}
