using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using OblaLio.Closures;
using OblaLio.Collections;
using OblaLio.Display;
using OblaLio.Geometry;
using OblaLio.Nominal;
using OblaLio.Scripting;
using OblaLio.Sketch;
using OblaLio.Serialization;
using IComponent = OblaLio.Nominal.IComponent;
namespace OblaLio
{
    /// <summary>
    /// Holds the definition of the contents of a custom object.
    /// </summary>
    [Serializable]
    public class CustomObjectDef : LayeredDefinitionWithUpdate, ICustomObjectDef, IHasVisibilityDef,
        IOverrideDefinitionSerialization, ISketchCurveContainerDef
    {
        /// <summary>
        /// Every definition of this type shares one update worker key, so updates are grouped with
        /// the default worker that has no post-update step.
        /// </summary>
        internal static readonly DefinitionUpdateWorkerKey DefinitionUpdateWorkerKey =
            DefaultDefinitionUpdateWorkerWithNoPostUpdate.StaticKey;

        /// <summary>
        /// Chooses which add-in handles the object; it is set when the object is built or loaded
        /// and is never changed by a setter.
        /// </summary>
        private string type; // set by constructor
        /// <summary>
        /// Null stands for "no fields". The Fields getter then returns a shared empty dictionary
        /// and never allocates.
        /// </summary>
        private KeyValuePair<string, object>[] fields;
        /// <summary>
        /// Derived values are kept as an array of pairs keyed by value name. SetValueFields keeps
        /// at most one entry per name.
        /// </summary>
        private KeyValuePair<string, CustomDerivedValue>[] derivedValues;
        private IUpdateState state;
        private SceneGraph sceneGraph;
        private int visibleImage;
        private int hiddenImage;

        private ExtensibleEnum<CustomObjectSelectionOrder> selectionOrder;

        /// <summary>
        /// Defaults to true, so deserialized instances are serialized unless the constructor says
        /// otherwise; copies keep the source's value.
        /// </summary>
        private bool isSerialized = true;
        #region constructors
        /// <summary>
        /// Constructs the definition of a custom object.
        /// </summary>
        /// <param name="parent">Containing object.</param>
        /// <param name="type">Custom type string, used to decide which add-in gets involved.</param>
        /// <param name="isSerialized">
        /// Determines whether this object is serialized as part of a consuming entity.
        /// GUI-free use, such as using this custom object as a representation, is suggested to set this to <c>false</c>.
        /// </param>
        /// <remarks>
        /// This is safe to call from external code, such as the Scripting API.
        /// </remarks>
        public CustomObjectDef(IDefinition parent, string type, bool isSerialized) : base(parent)
        {
            this.type = type;
            // When this is false, IOverrideDefinitionSerialization reports the object as not
            // serialized with its consuming entity.
            this.isSerialized = isSerialized;
        }
        #endregion

        #region cloning
        /// <summary>
        /// Constructs a copy of an entity.
        /// </summary>
        /// <param name="other">The definition to copy.</param>
        protected CustomObjectDef(CustomObjectDef other) : base(other)
        {
            // The copy shares the arrays, scene graph and state with the source. This holds
            // because the setters here replace the arrays whole and never edit them in place.
            type = other.type;
            fields = other.fields;
            derivedValues = other.derivedValues;
            state = other.state;
            sceneGraph = other.sceneGraph;
            visibleImage = other.visibleImage;
            hiddenImage = other.hiddenImage;
            selectionOrder = other.selectionOrder;
            isSerialized = other.isSerialized;
        }

        #endregion

        #region evaluations
        /// <summary>
        /// Gets the evaluation of this definition in a particular context.
        /// </summary>
        /// <param name="context">An evaluation context.  The context connects an
        /// entity from the definition tree to the evaluation tree.</param>
        /// <returns>An evaluation of this definition.  Null if the evaluation
        /// is not valid for the definition or evaluationContext.</returns>
        public new ICustomObject GetEvaluation(IEvalContext context) { return (ICustomObject) base.GetEvaluation(context); }
        
        /// <summary>
        /// Creates a new evaluation for this definition.
        /// </summary>
        /// <param name="context">An evaluation context.  The context connects an
        /// entity from the definition tree to the evaluation tree.</param>
        /// <returns>An evaluation of this definition.  Null if the evaluation
        /// is not valid for the definition or evaluationContext.</returns>
        public sealed override IEvaluation CreateEvaluation(IEvalContext context) { return new CustomObject(context, this); }
        #endregion

        #region cloning
        /// <summary>
        /// Constructs a copy of this CustomObjectDef.
        /// </summary>
        public sealed override IDefinition Clone() { return new CustomObjectDef(this); }
        #endregion

        /// <summary>
        /// Exposed only through the interface, so the serialization override reads it without it
        /// being part of the public surface.
        /// </summary>
        bool IOverrideDefinitionSerialization.IsSerialized => isSerialized;

        #region serialization
        /// <summary>
        /// Constructs a CustomObjectDef from a deserialization proxy.
        /// </summary>
        /// <param name="proxy">The proxy to get properties from.</param>
        protected internal CustomObjectDef(IDeserializationProxy proxy) : base(proxy)
        {
        }

        /// <inheritdoc/>
        public new void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // These key names and the proxy type set below have to match what CustomObjectDef_v1
            // reads back, or loading drops the values.
            info.AddValue("type", type);
            info.AddValue("fields", fields);
            info.AddValue("derivedValues", derivedValues);
            info.AddValue("sceneGraph", sceneGraph);
            info.AddValue("state", state);
            info.AddValue("visibleImage", visibleImage);
            info.AddValue("hiddenImage", hiddenImage);
            info.AddValue("selectionOrder", selectionOrder);
            // Records CustomObjectDef_v1 as the type to rebuild from the stream. That proxy then
            // hands its data to SetObjectData.
            DeserializationProxy.SetType(info, typeof (CustomObjectDef_v1));
        }
        #endregion

        /// <summary>
        /// Called with the CustomObjectDef_v1 proxy built on load, to copy the stored values into
        /// this definition.
        /// </summary>
        internal void SetObjectData(CustomObjectDef_v1 data)
        {
            this.type = data.type;
            this.fields = data.fields;
            this.derivedValues = data.derivedValues;
            this.sceneGraph = data.sceneGraph;
            this.state = data.state;
            this.visibleImage = data.visibleImage;
            this.hiddenImage = data.hiddenImage;
            this.selectionOrder = data.selectionOrder;
        }

        #region Update

        /// <inheritdoc />
        public override DefinitionUpdateWorker CreateDefinitionUpdateWorker() =>
            DefaultDefinitionUpdateWorkerWithNoPostUpdate.CreateWorker();

        /// <inheritdoc />
        public override DefinitionUpdateWorkerKey UpdateWorkerKey => DefinitionUpdateWorkerKey;

        /// <inheritdoc/>
        public override bool Update()
        {
            // A definition marked to ignore updates reports success without running the base
            // update or asking the forwarder.
            if (IgnoreUpdate)
                return true;
            // The base update runs first. The forwarder is asked whether the object is still alive
            // only when that update succeeds, and a false answer fails the update.
            return base.Update() && CustomObject.Forwarder.IsAlive(this);
        }
        #endregion

        #region IRefreshIgnoreDefinition implementation

        /// <inheritdoc cref="IRefreshIgnoreDefinition.IgnoreUpdate"/>
        public bool IgnoreUpdate { get; set; }
        #endregion

        #region ICustomObjectDef Members

        /// <inheritdoc/>
        public string Type { get { return type; } }

        /// <summary>
        /// Gets or sets the strongly typed fields for this custom object.
        /// </summary>
        public IDictionary<string, object> Fields
        {
            // Returns a fresh dictionary on each call, so callers can change it without touching
            // the stored fields.
            get {
                if (fields == null)
                    return EmptyDictionary<string, object>.Default;
                Dictionary<string, object> result = null;
                fields.CopyDictionaryOnto(ref result);
                return result;
            }
            set
            {
                // Setting null when nothing is stored is a no-op, so no undo backup is taken.
                if (value == null && fields == null)
                    return;
                // Backs up before the change, so the previous fields can be restored.
                Backup();
                // Both null and an empty dictionary are stored as null. For example, assigning a
                // dictionary with 0 entries makes the getter return the shared empty one.
                fields = value == null || value.Count == 0 ? null : value.ToArray();
            }
        }

        /// <summary>
        /// Gets the strongly typed fields for computation of a derived value.
        /// </summary>
        /// <param name="valueName">The derived value name.</param>
        public IDictionary<string, object> GetValueFields(string valueName)
        {
            // Returns null both when no derived values exist and when the name is unknown. It
            // never returns an empty dictionary here.
            if (derivedValues == null)
                return null;
            var fields = derivedValues
                .Where(entry => entry.Key == valueName)
                .Select(entry => entry.Value.Fields)
                .FirstOrDefault();
            if (fields == null)
                return null;
            Dictionary<string, object> result = null;
            fields.CopyDictionaryOnto(ref result);
            return result;
        }

        /// <summary>
        /// Sets the strongly typed fields for computation of a derived value.
        /// </summary>
        /// <param name="valueName">The derived value name.</param>
        /// <param name="fields">The fields to set.</param>
        /// <param name="state">The record producer state that produced this data.</param>
        public void SetValueFields(string valueName, IDictionary<string, object> fields, IUpdateState state)
        {
            // Throws if fields is null, because ToArray is called on it directly.
            CustomDerivedValue value = new CustomDerivedValue
                {Fields = fields.ToArray(), State = state};
            KeyValuePair<string, CustomDerivedValue> item = new KeyValuePair<string, CustomDerivedValue>(valueName, value);
            // Replacing drops any entry with the same name and appends the new one at the end. For
            // example, with [a, b], setting a gives [b, a].
            if (derivedValues == null)
                derivedValues = new[] {item};
            else
                derivedValues =
                    derivedValues
                    .Where(entry => entry.Key != valueName)
                    .Concat(Walk.Over(item))
                    .ToArray();
        }

        /// <summary>
        /// Gets the produced state for the computation of a derived value.
        /// </summary>
        /// <param name="valueName">The derived value name.</param>
        public IUpdateState GetValueState(string valueName)
        {
            // Returns null for an unknown name or when nothing is stored.
            if(derivedValues != null)
                return derivedValues
                .Where(entry => entry.Key == valueName)
                .Select(entry => entry.Value.State)
                .FirstOrDefault();
            return null;
        }

        /// <summary>
        /// Gets or sets the update state of this object.
        /// </summary>
        public IUpdateState State
        {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// Gets or sets the render geometry for this object.
        /// </summary>
        public SceneGraph Rendering
        {
            get { return sceneGraph; }
            set
            {
                sceneGraph = value;
            }
        }
        /// <summary>
        /// Image used when this object is visible.
        /// </summary>
        public int ImageWhenVisible
        {
            get { return visibleImage; }
            set
            {
                // Assigning the current value leaves the definition untouched.
                if (value == visibleImage)
                    return;
                visibleImage = value;
            }
        }
        /// <summary>
        /// Image used when this object is hidden.
        /// </summary>
        public int ImageWhenHidden
        {
            get { return hiddenImage; }
            set
            {
                if (value == hiddenImage)
                    return;
                hiddenImage = value;
            }
        }

        /// <summary>
        /// Describes how a custom object participates in the selection algorithm.
        /// </summary>
        public CustomObjectSelectionOrder SelectionOrder
        {
            get { return selectionOrder; }
            set
            {
                if (value == selectionOrder)
                    return;
                selectionOrder = value;
            }
        }

        #endregion

        #region ISketchCurveContainerDef Members

        ISketchCurveContainer ISketchCurveContainerDef.GetEvaluation(IEvalContext context)
        {
            return GetEvaluation(context);
        }

        #endregion

        #region IHasLayerDef Members

        /// <summary>
        /// Custom objects have no lock state, line style or line weight of their own. Reads return
        /// null or None, and writes are ignored.
        /// </summary>
        bool? IHasLayerDef.IsLocked
        {
            get { return null; }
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
            // Only the layer is real, and it is passed through to the base definition.
            get { return base.LayerId; }
            set { base.LayerId = value; }
        }

        #endregion

    }

    /// <summary>
    /// Provides default behavior for custom object evaluations.
    /// </summary>
    public class CustomObjectForwarder : ICustomObjectForwarder
    {
        /// <summary>
        /// Default instance of the custom object forwarder.
        /// </summary>
        public static readonly ICustomObjectForwarder Default = new CustomObjectForwarder();

        /// <summary>Verifies that the add-in associated with the custom object
        /// is loaded (rather than unselected via the add-in manager).</summary>
        /// <param name="customDef">CustomObjectDef to check.</param>
        /// <returns><c>true</c> if the custom object's associated add-in is loaded; otherwise <c>false</c>.
        /// By default, returns <c>false</c>.
        /// </returns>
        public virtual bool IsAddInLoaded(ICustomObjectDef customDef)
        {
            // The base forwarder treats every add-in as not loaded until an implementation is set.
            return false;
        }

        /// <summary>
        /// Returns whether the party is still alive.  Called during Update.
        /// </summary>
        /// <param name="customDef">The definition to consider.</param>
        /// <returns>True to continue to consider the custom object, false otherwise.</returns>
        public virtual bool IsAlive(ICustomObjectDef customDef)
        {
            // Returning false here makes CustomObjectDef.Update fail, so the default keeps every
            // object alive.
            return true;
        }

        /// <summary>
        /// Returns whether the custom object definition supports asynchronous update.
        /// </summary>
        /// <param name="customDef">The definition to consider.</param>
        /// <returns>True if asynchronous update is supported, false otherwise.</returns>
        public virtual bool SupportsAsync(ICustomObjectDef customDef)
        {
            return false;
        }

        /// <summary>
        /// Returns whether the custom object definition should be shown in the design tree.
        /// </summary>
        /// <param name="customDef">The definition to consider.</param>
        /// <returns>True if the object should be shown, false otherwise.</returns>
        public virtual bool ShowInDesignTree(ICustomObjectDef customDef)
        {
            return true;
        }

        /// <summary>
        /// Returns the objects that this custom object is related to.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <returns>A collection of objects related to the given custom object.</returns>
        public virtual ICollection<IEvaluation> GetDeterminants(ICustomObject custom)
        {
            return EmptyCollection<IEvaluation>.Default;
        }

        /// <summary>
        /// Create or compute the data stored with the master part.  For example,
        /// perform the regeneration.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <returns>True if Update was successful, false otherwise.</returns>
        public virtual bool Update(ICustomObject custom)
        {
            return true;
        }

        /// <summary>
        /// Create Async or compute the data stored with the master part.  For example,
        /// perform the regeneration.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <param name="token">A token used for cancellation.</param>
        public virtual void UpdateAsync(ICustomObject custom, CancellationToken token)
        {
        }

        /// <summary>
        /// Updates the underlying value (if it can be reconstituted).
        /// </summary>
        /// <param name="custom">Custom object to be updated.</param>
        public virtual void UpdateWrapperData(ICustomObject custom)
        {
        }

        /// <summary>
        /// Refresh the custom object factories.
        /// </summary>
        public virtual void Refresh() { }

        #region Void API

        /// <summary>
        /// Update the graphical representation, if you want something more complicated than a simple custom object.
        /// </summary>
        /// <param name="custom">Custom object to be updated.</param>
        public virtual void OldUpdate(ICustomObject custom) { }

        #endregion

        #region ICustomObjectForwarder Members

        /// <summary>
        /// Gets the frame and/or transform to apply on the custom object.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <param name="frame">The frame to use.</param>
        /// <param name="transformations">Any transformation applied.</param>
        public virtual bool TryGetTransformFrame(ICustomObject custom, out IFrame frame,
            out Transformations transformations)
        {
            // The default has no frame. The out values are set to their failed defaults and false
            // is returned.
            return TryGetHelper.Failed(out frame, out transformations);
        }

        /// <summary>
        /// Gets the position origin.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <param name="origin">The origin.</param>
        public virtual bool TryGetPositionOrigin(ICustomObject custom, out Point3D origin)
        {
            return TryGetHelper.Failed(out origin);
        }

        /// <summary>
        /// Transform the specified custom object.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <param name="trans">The transform</param>
        /// <param name="final">If <c>true</c> then the transform is final, otherwise previews are being applied.</param>
        public virtual void Transform(ICustomObject custom, Matrix trans, bool final) { }

        /// <summary>
        /// Gets the transform path.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <param name="trimmedCurve">The trimmed curve.</param>
        public virtual bool TryGetTransformPath(ICustomObject custom, out ITrimmedCurve trimmedCurve)
        {
            return TryGetHelper.Failed(out trimmedCurve);
        }

        /// <summary>
        /// Gets the dimension references.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <param name="trimmedCurves">The trimmed curves.</param>
        public virtual bool TryGetDimensionReferences(ICustomObject custom, out ICollection<ITrimmedCurve> trimmedCurves)
        {
            return TryGetHelper.Failed(out trimmedCurves);
        }

        /// <summary>
        /// Gets the validation data used to create UI representations.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <returns>Data defining the ranges and values of parameters.</returns>
        public virtual IDictionary<string, object> GetValidationData(ICustomObject custom)
        {
            return EmptyDictionary<string, object>.Default;
        }

        /// <summary>
        /// Validates a field's value.  This is particularly useful for values within a custom object.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <param name="name">The name of the field.</param>
        /// <param name="value">The value to validate.</param>
        public virtual bool Validate(ICustomObject custom, string name, object value)
        {
            // By default no value passes validation.
            return false;
        }

        /// <summary>
        /// Copies the specified custom object.
        /// </summary>
        /// <param name="custom">The custom object to copy.</param>
        /// <returns>A custom object produced from copying <paramref name="custom"/>.</returns>
        public virtual ICustomObject Copy(ICustomObject custom)
        {
            // Null means the default cannot copy.
            return null;
        }
        #endregion

        #region ICustomObjectForwarder Members

        /// <summary>
        /// Gets the decoration for a custom object type.
        /// </summary>
        /// <param name="customType">The type of custom.</param>
        /// <returns>The decoration for the type, or null to use the default decoration.</returns>
        public virtual Decoration GetDecoration(string customType)
        {
            return null;
        }

        /// <summary>
        /// Gets a custom pick box filter that determines which sketch curves can be picked for the given custom object.
        /// </summary>
        /// <param name="custom">The custom object to consider.</param>
        /// <returns>Returns a filter. If no filter should be specified for a specific custom, returns -1.</returns>
        public virtual int GetPickBoxFilter(ICustomObject custom)
        {
            // -1 means no pick box filter is given for this object.
            return -1;
        }
        #endregion
    }

    /// <summary>
    /// Gives background work a token that is cancelled the first time the document or the default
    /// modeler starts changing state.
    /// </summary>
    internal class SessionState : Disposable
    {
        /// <summary>
        /// Tracks whether the handlers are attached, so they are never attached twice or removed
        /// when absent.
        /// </summary>
        private bool handlersEnabled;

        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

        public SessionState()
        {
            // Subscribes at once, so any state change after construction cancels the token.
            SetHandlers(true);
        }

        public CancellationToken Token => tokenSource.Token;

        private void SetHandlers(bool add)
        {
            // Calling this again with the current state does nothing.
            if (add == handlersEnabled)
                return;
            if (add)
                Document.DocumentStateChanging += HandleChange;
            else
                Document.DocumentStateChanging -= HandleChange;
            if (add)
                Modeler.DefaultModeler.StateChanging += HandleChange;
            else
                Modeler.DefaultModeler.StateChanging -= HandleChange;
            handlersEnabled = add;
        }

        private void HandleChange(object sender, EventArgs e)
        {
            // Shares a lock with Dispose, so the token source is not cancelled while it is being
            // disposed, or the other way round.
            lock (tokenSource)
            {
                // A change event arriving after disposal is ignored, because the token source may
                // already be disposed.
                if (!IsDisposed)
                {
                    // Cancelling happens only once: the handlers are detached before the cancel,
                    // so later changes do not fire again.
                    SetHandlers(false);
                    tokenSource.Cancel();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (tokenSource)
            {
                // The base dispose runs even if detaching or disposing the token source throws.
                try
                {
                    SetHandlers(false);
                    tokenSource.Dispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
    }
}
