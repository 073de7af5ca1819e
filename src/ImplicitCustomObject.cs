using System;
using System.Collections.Generic;
using System.Linq;
using OblaLio.Closures;
using OblaLio.Collections;
using OblaLio.Geometry;
using OblaLio.Nominal;
using OblaLio.Nominal.Scripting;
using OblaLio.Display;
using OblaLio.Scripting;

namespace OblaLio
{
    /// <summary>
    /// Provides implicit custom object behavior.
    /// </summary>
    public class ImplicitCustomObjectForwarder : IImplicitCustomObjectForwarder
    {
        /// <summary>
        /// The default implicit custom object forwarder.
        /// </summary>
        public static readonly IImplicitCustomObjectForwarder Default = new ImplicitCustomObjectForwarder();

        #region ImplicitEvaluation members


        /// <summary>
        /// Determines whether the notified object is to allow transform
        /// to align to the main window camera (i.e. if the object is large
        /// enough and present enough to be aligned to; for example a Spreadsheet
        /// would qualify, but a compass wouldn't).
        /// </summary>
        /// <param name="custom">Object to check for alignability to camera.</param>
        /// <returns><c>true</c> if align to window is allowed.</returns>
        public virtual bool AdjustTransformToWindow(IImplicitCustomObject custom)
        {
            // By default, aligning the transform to the window is allowed.
            return true;
        }
        #endregion

        #region CustomObject members

        /// <summary>
        /// Gets the frame and/or transform to apply on the custom object.
        /// </summary>
        /// <param name="custom">Object to consider.</param>
        /// <param name="frame">The frame to use.</param>
        /// <param name="transformations">Any transformation applied.</param>
        public virtual bool TryGetTransformFrame(IImplicitCustomObject custom, out IFrame frame,
            out Transformations transformations)
        {
            return TryGetHelper.Failed(out frame, out transformations);
        }

        /// <summary>
        /// Indicates to the notified object that the UI transformation
        /// is about to commence.  This may not be invoked for objects
        /// residing in a window that only allows editing of individual
        /// components (i.e. planes and axes).
        /// </summary>
        /// <param name="custom">Object to be transformed.</param>
        public virtual void BeginTransform(IImplicitCustomObject custom)
        { }

        /// <summary>
        /// Indicates that the object is to be transformed.
        /// </summary>
        /// <param name="custom">Object to transform.</param>
        /// <param name="trans">Transform to apply.</param>
        /// <param name="final"><c>true</c> if the transform is ending.</param>
        public virtual void Transform(IImplicitCustomObject custom, Matrix trans, bool final)
        { }

        /// <summary>
        /// Gets the path used for dragging the custom object.
        /// </summary>
        /// <param name="custom">Object to consider.</param>
        /// <param name="trimmedCurve">The path used for dragging.</param>
        public virtual bool TryGetTransformPath(IImplicitCustomObject custom, out ITrimmedCurve trimmedCurve)
        {
            return TryGetHelper.Failed(out trimmedCurve);
        }

        /// <summary>
        /// Gets the position of the point used for dragging the custom object.
        /// </summary>
        /// <param name="custom">Object to consider.</param>
        /// <param name="point">The position of the point used for dragging when the drag started.</param>
        public virtual bool TryGetTransformTargetPoint(IImplicitCustomObject custom, out Point3D point)
        {
            return TryGetHelper.Failed(out point);
        }

        /// <summary>
        /// Returns references for dimensions added to a window.  This may not
        /// be invoked for objects residing in a window that only allows editing
        /// of individual components (i.e. planes and axes).
        /// </summary>
        /// <param name="custom">Object to consider.</param>
        /// <param name="trimmedCurves">Collection to return references in.</param>
        public virtual bool TryGetDimensionReferences(IImplicitCustomObject custom,
            out ICollection<ITrimmedCurve> trimmedCurves)
        {
            return TryGetHelper.Failed(out trimmedCurves);
        }

        /// <summary>
        /// Gets the dimension to be inferred from the custom.
        /// </summary>
        /// <param name="custom">Object to consider.</param>
        /// <param name="trimmedCurve">The trimmed curve to use.</param>
        public virtual bool TryGetMeasurementReference(IImplicitCustomObject custom, out ITrimmedCurve trimmedCurve)
        {
            return TryGetHelper.Failed(out trimmedCurve);
        }
        #endregion
    }

    /// <summary>
    /// ImplicitCustomObject - a locally created object type which implements
    /// custom behavior, but is not persisted to disk.
    /// </summary>
    public class ImplicitCustomObject : ImplicitEvaluation<IImplicitCustomObject>, IImplicitCustomObject
    {
        /// <summary>
        /// Shared by all implicit custom objects. Initialize replaces it for all of them at once.
        /// </summary>
        internal static IImplicitCustomObjectForwarder Forwarder = ImplicitCustomObjectForwarder.Default;

        /// <summary>
        /// Called at plug-in load-time to set up forwarding to an implementation.
        /// </summary>
        /// <param name="forwarder">Forwarder for implicit custom object behavior.</param>
        public static void Initialize(IImplicitCustomObjectForwarder forwarder)
        {
            // No null check is made, so passing null makes every forwarded call fail.
            Forwarder = forwarder;
        }

        private string type;
        private SceneGraph rendering;
        private int imageWhenHidden;
        private int imageWhenVisible;
        private KeyValuePair<string, object>[] fields;
        private KeyValuePair<string, CustomDerivedValue>[] derivedValues;
        /// <summary>
        /// The window that owns this object. It is used for scene invalidation, deletion and
        /// restore.
        /// </summary>
        private IImplicitCustomObjectContainer window;
        private bool isDeleted;
        /// <summary>
        /// Selection is by distance unless it is set otherwise.
        /// </summary>
        private CustomObjectSelectionOrder selectionOrder = CustomObjectSelectionOrder.ByDistance;
        /// <summary>
        /// No public constructor.
        /// </summary>
        /// <param name="window">The implicit window containing this object.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="type">The type.</param>
        private ImplicitCustomObject(IImplicitCustomObjectContainer window, IPart parent, string type) : base(parent)
        {
            this.window = window;
            this.type = type;
        }

        /// <summary>
        /// Creates an ImplicitCustomObject.
        /// </summary>
        /// <param name="window">The window containing the custom object.</param>
        /// <param name="parent">The parent part which provides the CoordinateSystem.</param>
        /// <param name="type">The custom object type.</param>
        /// <remarks>
        /// This is safe to call from external code, such as the Scripting API.
        /// </remarks>
        public static IImplicitCustomObject Create(IImplicitCustomObjectContainer window, IPart parent, string type)
        {
            // Only the parent is checked. A null window is accepted and treated as no window.
            Argument.IsNotNull("parent", parent);
            return new ImplicitCustomObject(window, parent, type);
        }

        #region IImplicitCustomObject members

        /// <summary>
        /// Gets the 'type' of custom object.
        /// </summary>
        public string Type
        {
            get { return type; }
        }

        /// <inheritdoc/>
        public IDictionary<string, object> Fields
        {
            get
            {
                if (fields == null)
                    return EmptyDictionary<string, object>.Default;
                Dictionary<string, object> result = null;
                fields.CopyDictionaryOnto(ref result);
                return result;
            }
            set
            {
                if (value == null && fields == null)
                    return;
                // Null and empty dictionaries are both stored as null. Unlike the persisted
                // definition, no backup is taken, because this object is not saved.
                fields = value == null || value.Count == 0 ? null : value.ToArray();
            }
        }

        /// <summary>
        /// Gets the fields that can be used within the same add-in to
        /// build a derived value.
        /// </summary>
        /// <param name="valueName">The derived value name.</param>
        public IDictionary<string, object> GetValueFields(string valueName)
        {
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
        public void SetValueFields(string valueName, IDictionary<string, object> fields)
        {
            // No update state is stored, unlike the persisted definition. Throws if fields is
            // null.
            CustomDerivedValue value = new CustomDerivedValue
                { Fields = fields.ToArray() };
            KeyValuePair<string, CustomDerivedValue> item = new KeyValuePair<string, CustomDerivedValue>(valueName, value);
            // Same replace rule as the definition: at most one entry per name, with the newest at
            // the end.
            if (derivedValues == null)
                derivedValues = new[] { item };
            else
                derivedValues =
                    derivedValues
                    .Where(entry => entry.Key != valueName)
                    .Concat(Walk.Over(item))
                    .ToArray();
        }

        /// <inheritdoc/>
        public SceneGraph Rendering
        {
            get { return rendering; }
            set
            {
                rendering = value;
                // The window's scene box depends on the rendering, so it has to be recomputed
                // after every change.
                window?.InvalidateSceneBox();
            }
        }

        /// <summary>
        /// Image used when this object is visible.
        /// </summary>
        public int ImageWhenVisible
        {
            get { return imageWhenVisible; }
            set { imageWhenVisible = value; }
        }
        /// <summary>
        /// Image used when this object is hidden.
        /// </summary>
        public int ImageWhenHidden
        {
            get { return imageWhenHidden; }
            set { imageWhenHidden = value; }
        }

        /// <inheritdoc />
        public void ForceDelete()
        {
            // The object is marked deleted only if it was actually removed from a live window. If
            // the window is gone, the flag is left as it is.
            if (window == null) return;
            if (window.IsDisposed) return;
            if (!window.ImplicitCustomObjects.Contains(this)) return;
            window.RemoveImplicitCustomObject(this);
            isDeleted = true;
        }

        /// <inheritdoc />
        public void Restore()
        {
            if (window == null) return;
            if (window.IsDisposed) return;
            // Skipped when the object is already in the window, so it is never added twice.
            if (window.ImplicitCustomObjects.Contains(this)) return;
            window.AddImplicitCustomObject(this);
            isDeleted = false;
        }

        /// <inheritdoc/>
        public bool AdjustTransformToWindow
        {
            get { return Forwarder.AdjustTransformToWindow(this); }
        }

        /// <inheritdoc/>
        public bool TryGetTransformFrame(out IFrame frame,
            out Transformations transformations)
        {
            return Forwarder.TryGetTransformFrame(this, out frame, out transformations);
        }

        /// <inheritdoc/>
        public void BeginTransform()
        {
            Forwarder.BeginTransform(this);
        }

        /// <inheritdoc/>
        public void Transform(Matrix transform, bool final)
        {
            Forwarder.Transform(this, transform, final);
        }

        /// <inheritdoc/>
        public bool TryGetTransformPath(out ITrimmedCurve trimmedCurve)
        {
            return Forwarder.TryGetTransformPath(this, out trimmedCurve);
        }

        /// <inheritdoc/>
        public bool TryGetTransformTargetPoint(out Point3D point)
        {
            return Forwarder.TryGetTransformTargetPoint(this, out point);
        }

        /// <inheritdoc/>
        public bool TryGetDimensionReferences(out ICollection<ITrimmedCurve> trimmedCurves)
        {
            return Forwarder.TryGetDimensionReferences(this, out trimmedCurves);
        }

        /// <inheritdoc/>
        public bool TryGetMeasurementReference(out ITrimmedCurve trimmedCurve)
        {
            return Forwarder.TryGetMeasurementReference(this, out trimmedCurve);
        }

        /// <summary>
        /// Describes how a custom object participates in the selection algorithm.
        /// </summary>
        public CustomObjectSelectionOrder SelectionOrder
        {
            get { return selectionOrder; }
            set { selectionOrder = value; }
        }

        /// <inheritdoc/>
        public IPart Parent { get { return (IPart)base.Parent; } }

        /// <inheritdoc/>
        public override void Delete()
        {
        }
        /// <inheritdoc/>
        public bool IsDeleted { get { return isDeleted || Parent.IsDeleted || window?.IsDisposed == true; } }
        #endregion

        #region IHasMoniker Members

        /// <inheritdoc/>
        protected override IMoniker<TEvaluation> GetMoniker<TEvaluation>(IEvalContext sourceContext)
        {
            // The moniker ignores the context and always resolves to null, so references to
            // implicit objects do not survive.
            return new ImplicitCustomObjectMoniker<TEvaluation>();
        }

        #endregion

        #region IAnalysisMeshAspect Members

        /// <summary>
        /// Gets a moniker for this object as an analysis mesh aspect.
        /// </summary>
        /// <param name="sourceContext">The source evaluation context.</param>
        public IMoniker<IAnalysisMeshAspect> GetTargetMoniker(IEvalContext sourceContext)
        {
            return GetMoniker<IAnalysisMeshAspect>(sourceContext);
        }

        #endregion
    }

    /// <summary>
    /// In-session moniker, used to hold onto a symbolic reference for an ImplicitCustomObject
    /// within the design.
    /// </summary>
    /// <typeparam name="TEvaluation">The type of objects to be returned.</typeparam>
    [Serializable]
    public class ImplicitCustomObjectMoniker<TEvaluation> : IMoniker<TEvaluation>
        where TEvaluation : class, IEvaluation
    {

        /// <inheritdoc/>
        public TEvaluation Resolve(IEvalContext context)
        {
            // Implicit objects are not persisted, so nothing can be found from a context.
            return null;
        }

        #region IMoniker Members

        /// <inheritdoc/>
        public bool IsResolvable(IDocument doc, IDefinition def)
        {
            return false;
        }

        #endregion

        #region IMoniker Members

        /// <inheritdoc/>
        public IMoniker<TOtherEvaluation> ConvertToTypedMoniker<TOtherEvaluation>()
            where TOtherEvaluation : class, IEvaluation
        {
            return new ImplicitCustomObjectMoniker<TOtherEvaluation>();
        }

        /// <inheritdoc />
        public bool IsCanonical {get { return true; }}

        #endregion
    }
}
