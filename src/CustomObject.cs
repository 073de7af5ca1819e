using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaLio;
using OblaLio.Collections;
using OblaLio.Display;
using OblaLio.Geometry;
using OblaLio.Sketch;

namespace OblaLio
{
    /// <summary>
    /// An object derived from this class can store user-specified fields as well as evaluation results.
    /// </summary>
    /// <remarks>
    /// <para>CustomObjects are defined by a Type, a dictionary of Fields, and a Fields dictionary per value.</para>
    /// </remarks>
    public class CustomObject : Evaluation, ICustomObject, IEvaluation, IDeleteStateProvider, IHasMoniker<IEvaluation>, IHasMoniker<ICustomObject>, IHasLayer, IHasVisibility, IHasOccurrenceVisibility, IUsesVisualOverrides, ITransformable, ISketchCurveContainer, IHasMoniker<ISketchCurveContainer>, IBounded
    {
        /// <summary>
        /// Replaced by Initialize; every static and instance call goes through whichever forwarder
        /// is current.
        /// </summary>
        internal static ICustomObjectForwarder Forwarder = CustomObjectForwarder.Default;
        private ILayer cachedLayer;

        #region static members
        /// <summary>
        /// Creates a new custom object.
        /// </summary>
        /// <param name="parent">The parent object that will host the custom object.  Either a definition or occurrence.</param>
        /// <param name="type">The string type of the custom object.</param>
        /// <param name="isSerialized">Answers if the custom object exists on the evaluation context or is strictly a script side object.</param>
        public static ICustomObject Create(IEvaluation parent, string type, bool isSerialized = true)
        {
            // An occurrence parent is swapped for its master so the definition is created on the
            // master's definition, then mapped back to the equivalent occurrence below.
            Argument.IsNotNull("parent", parent);

            var parentOcc = parent as IEvaluationOcc;
            if (parentOcc != null)
                parent = parentOcc.Master;

            var def = new CustomObjectDef(parent.Definition, type, isSerialized);
            var custom = def.GetEvaluation(parent.Context);
            if (parentOcc != null)
                custom = parentOcc.GetEquivalentOccurrence(custom);

            return custom;
        }

        /// <summary>
        /// Returns the cached decoration for this object's type, asking the forwarder again when
        /// none is cached or the cached one is dirty.
        /// </summary>
        public static Decoration GetDecoration(ICustomObject custom)
        {
            var decorations = Presentation.GetPresentation(custom).DecorationTable;
            string type = custom.Type;

            Decoration decoration;
            // If the forwarder has nothing, a dirty entry is kept and marked clean, and a missing
            // one is filled with an empty decoration, so later calls for this type hit the cache.
            if (!decorations.TryGetValue(type, out decoration) || decoration.IsDirty)
            {
                Decoration result = Forwarder.GetDecoration(type);
                if (result != null)
                {
                    decorations[type] = decoration = result;
                }
                else
                    if (decoration != null)
                        decoration.ClearDirty();
                    else
                        decorations[type] = decoration = new Decoration(string.Empty, string.Empty, EmptyArray<Image>.Default);
            }
            return decoration;
        }

        /// <summary>
        /// Initializes the <see cref="CustomObject"/> class.
        /// </summary>
        /// <param name="forwarder">The forwarder.</param>
        public static void Initialize(ICustomObjectForwarder forwarder)
        {
            // Subscribes once, however often it is called, so ContextUpdated runs once per update.
            Forwarder = forwarder;
            EvalContext.Updated -= ContextUpdated;
            EvalContext.Updated += ContextUpdated;
        }

        /// <summary>
        /// Refreshes custom objects whose definitions need updating. Definitions whose add-in is
        /// not loaded are skipped. Non-async objects update synchronously through GetUpdateState;
        /// async-capable ones are gathered for the steps below.
        /// </summary>
        private static void ContextUpdated(object e, EvalContextUpdatedEventArgs args)
        {
            var context = args.Subject;
            var doc = context.Document;
            var list = new List<ICustomObject>();
            foreach (var def in doc.WalkDefinitionsWithUpdate(CustomObjectDef.DefinitionUpdateWorkerKey))
            {
                var customDef = def as CustomObjectDef;
                if (customDef != null && Forwarder.IsAddInLoaded(customDef))
                {
                    ICustomObject custom = customDef.GetEvaluation(context);
                    if (Forwarder.SupportsAsync(customDef))
                        list.Add(custom);
                    else
                        context.GetUpdateState(custom);
                }
            }

            // Outside a world update, async objects only get their wrapper data refreshed.
            if (!args.IsUpdateWorld)
            {
                foreach (ICustomObject customObject in list)
                    Forwarder.UpdateWrapperData(customObject);
                return;
            }

            // Keeps only objects whose stored state is missing or differs from the freshly
            // computed state.
            var customsToCheck = list.Select(custom => new { custom, oldState = custom.State, newState = context.GetUpdateState(custom) })
                .Where(data => data.oldState == null || !data.oldState.Equals(data.newState, true)).ToArray();

            if (customsToCheck.Length == 0)
                return;

            // Each object is first given a synchronous Update. If that declines and the stored
            // state is missing or no longer matches the definition's update state, UpdateAsync
            // runs inline with no cancellation. Only objects whose stored state still matches go
            // on to the background pass. The state is recorded once handled.
            var customsToUpdateAsync = customsToCheck.Where(data =>
                {
                    var custom = data.custom;
                    if (Forwarder.Update(custom))
                    {
                        custom.State = data.newState;
                        return false;
                    }

                    if (custom.State == null || custom.Definition.UpdateState.Equals(custom.State.SubjectState) == false)
                    {
                        Forwarder.UpdateAsync(custom, CancellationToken.None);
                        custom.State = data.newState;
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }).ToArray();

            if (customsToUpdateAsync.Any() == false)
                return;

            // The session token cancels the background work. The task itself starts without it, so
            // its finally block always runs and disposes the session.
            var sessionState = new SessionState();
            CancellationToken token = sessionState.Token;
            //update asynchronously and when done mark either custom as 'UpToDate' on the main thread
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var options = new ParallelOptions { CancellationToken = token };
                    Parallel.ForEach(customsToUpdateAsync, options, data =>
                    {
                        using (new CancellationBlock(token))
                            Forwarder.UpdateAsync(data.custom, token);

                        //Since after we are done updating we will have data.newState, 
                        //topological rebuild would ordinarily call UpdateState with that state
                        //OnUpdate will get called next time in Evaluation and will cause a refresh.
                        //To avoid this we explictly set it here. The add-in may no longer update its state
                        //at this point, it is set to round out the information about what the add-in did.
                        data.custom.State = data.newState;
                    });
                }
                catch (AggregateException exception)
                {
                    // Cancellations inside the parallel loop are swallowed; any other inner
                    // exception is rethrown from the background task.
                    exception.Handle(inner => inner is OperationCanceledException);
                }
                catch (OperationCanceledException)
                {
                    // this exception is thrown when Forwarder.UpdateAsync encounters a problem updating, 
                    // so we should stop processing because the system is likely in a catastrophic state
                }
                finally
                {
                    // Refresh is skipped once cancelled. The session is disposed whatever the
                    // outcome.
                    if (!token.IsCancellationRequested)
                        Forwarder.Refresh();

                    sessionState.Dispose();
                }
            });
        }
        #endregion

        protected internal CustomObject(IEvalContext context, ICustomObjectDef def)
            : base(context, def)
        { }

        #region ICustomObject Members
        public IMoniker<ICustomObject> GetTargetMoniker(IEvalContext sourceContext)
        {
            return GetMoniker<ICustomObject>(sourceContext);
        }

        public IMoniker<ICustomObject> Moniker
        {
            get { return GetMoniker<ICustomObject>(Context); }
        }

        public new ICustomObjectDef Definition
        {
            get { return (ICustomObjectDef)base.Definition; }
        }

        public sealed override IOccurrence CreateOccurrence(IInstance instance)
        {
            return new CustomObjectOcc((ITransformInstance)instance, this);
        }

        /// <summary>
        /// Gets whether the layer assigned to this <see cref="IHasLayer" /> is read-only.
        /// </summary>
        public bool IsLayerReadOnly
        {
            get { return false; }
        }

        public ILayer Layer
        {
            get
            {
                cachedLayer = LayerHelper.GetUpdatedLayer(cachedLayer, this);
                return cachedLayer;
            }
            set
            {
                // Reassigning the current layer is skipped, but only when a layer id is already
                // stored; otherwise the assignment always goes through.
                if (!Definition.LayerId.IsEmpty && Layer == value)
                    return;
                cachedLayer = LayerHelper.AssignLayer(value, this);
            }
        }
        bool IHasLayer.IsLocked
        {
            get
            {
                // An explicit lock on the definition overrides the layer's lock state; null defers
                // to the layer.
                return Definition.IsLocked ?? Layer.IsLocked;
            }
            set
            {
                Definition.IsLocked = value;
            }
        }
        ILineStyle IHasLayer.LineStyle { get { return null; } set { } }
        LineWeight IHasLayer.LineWeight { get { return LineWeight.None; } set { } }

        /// <summary>
        /// Async-capable types record each non-null determinant's state so a change in any of them
        /// marks this object out of date. Older types run their update here and copy the resulting
        /// state.
        /// </summary>
        public void RecordUpdateState(IUpdateState state)
        {
            base.RecordUpdateState(state);
            if (Forwarder.SupportsAsync(this.Definition))
            {
                foreach (IEvaluation data in Forwarder.GetDeterminants(this))
                {
                    if (data != null)
                        state.AddState(data.UpdateState);
                }
            }
            else
            {
                //Old style update
                Forwarder.OldUpdate(this);
                state.CopyStates(this.State);
            }
        }

        /// <summary>
        /// Answers if this object should show up in the Design Tree
        /// </summary>
        public bool ShowInDesignTree(ICustomObjectDef customDef)
        {
            return Forwarder.ShowInDesignTree(Definition);
        }

        /// <summary>
        /// Gets the type defined by this custom object.
        /// </summary>
        /// <value>The type string that was passed in during creation.</value>
        public string Type
        {
            get { return Definition.Type; }
        }

        /// <summary>
        /// Gets or sets the fields that define this custom object.
        /// </summary>
        /// <value>String keys mapped to type-safe values.</value>
        public IDictionary<string, object> Fields
        {
            get { return Definition.Fields; }
            set { Definition.Fields = value; }
        }

        /// <summary>
        /// Gets the fields that are written at the end of a specific substep.
        /// </summary>
        /// <param name="valueName">Name of the state to inspect</param>
        /// <returns>A collection of FieldKeys that represent an object.</returns>
        public IDictionary<string, object> GetValueFields(string valueName)
        {
            return Definition.GetValueFields(valueName);
        }

        /// <summary>
        /// Stores the fields that are written at the end of a specific substep.
        /// </summary>
        /// <param name="valueName">Name we store the values under.</param>
        /// <param name="fields">Fields that need to be stored.</param>
        public void SetValueFields(string valueName, IDictionary<string, object> fields)
        {
            IUpdateState state = Context.GetUpdateState(this);
            Definition.SetValueFields(valueName, fields, state);
        }

        public bool ValueIsChanged(string valueName)
        {
            IUpdateState state = Context.GetUpdateState(this);
            IUpdateState oldState = Definition.GetValueState(valueName);
            // A value never stored counts as changed.
            return oldState == null || state.Equals(oldState, true) == false;
        }

        public SceneGraph Rendering
        {
            get { return Definition.Rendering; }
            set { Definition.Rendering = value; }
        }

        /// <summary>
        /// Gets the update state for this custom object.
        /// </summary>
        public IUpdateState State
        {
            get { return Definition.State; }
            set { Definition.State = value; }
        }

        /// <summary>
        /// Gets the frame where this object exists in world space.  GetPositionOrigin takes priority for this question.
        /// </summary>
        /// <param name="frame">Point of origin returned.</param>
        /// <param name="transformations">The transformations performed up until now.</param>
        /// <returns>True if a point of origin is found.</returns>
        public bool TryGetTransformFrame(out IFrame frame, out Transformations transformations)
        {
            return Forwarder.TryGetTransformFrame(this, out frame, out transformations);
        }
        /// <summary>
        /// Gets the position of this object in world space.  Takes priority over GetTransformFrame for this question.
        /// </summary>
        /// <param name="origin">Position of this object</param>
        /// <returns>Answers if this has a calculated position</returns>
        public bool TryGetPositionOrigin(out Point3D origin)
        {
            return Forwarder.TryGetPositionOrigin(this, out origin);
        }

        /// <summary>
        /// Transforms this object in space and if it calculates positon, performs the scaling transformation.
        /// </summary>
        /// <param name="transform">Space transformation.</param>
        /// <param name="final">Has the performing evaluation finished, or another transformation might be incoming.</param>
        public void Transform(Matrix transform, bool final)
        {
            // Both sketch-curve caches are built in the untransformed position, so they are
            // dropped before moving.
            cachedCustomObjectSketchCurves = null;
            cachedSketchCurves = null;
            Forwarder.Transform(this, transform, final);
        }

        /// <summary>
        /// Gets whether this object's position can be controlled with this path.  Top priority.  Used by EvalTransform mostly.
        /// </summary>
        /// <param name="trimmedCurve">The Curve this object can be controled with.</param>
        /// <returns>Answers if this object has a transform path.</returns>
        public bool TryGetTransformPath(out ITrimmedCurve trimmedCurve)
        {
            return Forwarder.TryGetTransformPath(this, out trimmedCurve);
        }

        /// <summary>
        /// Gets the curves that support this object
        /// </summary>
        /// <param name="trimmedCurves">Lines or points that support this object</param>
        /// <returns>Answers if this object has any supports.</returns>
        public bool TryGetDimensionReferences(out ICollection<ITrimmedCurve> trimmedCurves)
        {
            return Forwarder.TryGetDimensionReferences(this, out trimmedCurves);
        }
        
        /// <summary>
        /// Gets the validation fields that originate from Validate.
        /// </summary>
        /// <returns>type-safe values stored away in a dictionary.</returns>
        public IDictionary<string, object> ValidationData
        {
            get { return Forwarder.GetValidationData(this); }
        }

        /// <summary>
        /// Tests TestData for errors.
        /// </summary>
        /// <param name="name">Key under which the data is stored.</param>
        /// <param name="value">Type-safe data (not a string)</param>
        /// <returns>Answers if value is valid.</returns>
        public bool Validate(string name, object value)
        {
            return Forwarder.Validate(this, name, value);
        }

        public ICustomObject Copy()
        {
            return Forwarder.Copy(this);
        }

        public int ImageWhenVisible
        {
            get { return Definition.ImageWhenVisible; }
            set { Definition.ImageWhenVisible = value; }
        }

        public int ImageWhenHidden
        {
            get { return Definition.ImageWhenHidden; }
            set { Definition.ImageWhenHidden = value; }
        }

        public CustomObjectSelectionOrder SelectionOrder
        {
            get { return Definition.SelectionOrder; }
            set { Definition.SelectionOrder = value; }
        }

        public int PickboxFilter
        {
            get { return Forwarder.GetPickBoxFilter(this); }
        }

        #endregion

        #region ITransformable Members

        public void Transform(Matrix transform)
        {
            Transform(transform, true);
        }
        #endregion
        #region ISketchCurveContainer Members

        /// <summary>
        /// Answers if this is a drafting sketch
        /// </summary>
        public bool IsDraftingSketch { get { return false; } }
        /// <summary>
        /// Answers if this is a DCM sketch
        /// </summary>
        public bool IsDCubedSketch { get { return false; } }
        /// <summary>
        /// Identifies what container this is.
        /// </summary>
        public SketchCurveContainerType GetSketchType { get { return SketchCurveContainerType.CustomObject; } }
        /// <summary>
        /// do not contain pen strokes *or* picture shells....only sketch curves
        /// </summary>
        public bool CanOnlyHaveSketchCurves { get { return true; } }
        
        private List<ICustomObjectSketchCurve> cachedCustomObjectSketchCurves = null;
        /// <summary>
        /// Built once from the dimension references mapped into the transform frame, each with a
        /// sequential id from 0. If either query fails the cached list stays empty until the next
        /// Transform clears it.
        /// </summary>
        internal List<ICustomObjectSketchCurve> GetSketchCurves
        {
            get
            {
                if (cachedCustomObjectSketchCurves == null)
                {
                    cachedCustomObjectSketchCurves = new List<ICustomObjectSketchCurve>();
                    ICollection<ITrimmedCurve> collection;
                    IFrame frame;
                    Transformations transformations;
                    if (this.TryGetDimensionReferences(out collection) && this.TryGetTransformFrame(out frame, out transformations))
                    {
                        Matrix matrix = Matrix.CreateTransformToFrame(frame);
                        int id = 0;
                        foreach (ITrimmedCurve curve in collection)
                        {
                            cachedCustomObjectSketchCurves.Add(new CustomObjectSketchCurve(this, curve, matrix, id++));
                        }
                    }
                }
                return cachedCustomObjectSketchCurves;
            }
        }
        List<ISketchCurve> cachedSketchCurves = null;
        /// <summary>
        /// Gets a list of points and lines that are either on this object or reference this from outside
        /// </summary>
        public IList<ISketchCurve> SketchCurves
        {
            get
            {
                if (cachedSketchCurves == null)
                {
                    // A separate copy, since the list types differ; it is cleared together with
                    // the source cache.
                    cachedSketchCurves = new List<ISketchCurve>(GetSketchCurves);
                }

                return cachedSketchCurves;
            }
        }

        /// <summary>
        /// Determines whether this sketch can only be used to configure a profile.
        /// </summary>
        /// <returns>True if this can only configure a profile.</returns>
        public bool UsableForGeometry { get { return false; } }
        /// <summary>
        /// Determines whether any SketchCurves exist that are useful or necessary for an operation.
        /// </summary>
        /// <returns>True if this has sketch curves.</returns>
        public bool HasAnySketchCurves { get { return SketchCurves.Count > 0; } }
        /// <summary>
        /// Determines whether any PenStrokes exist that are useful or necessary for an operation.
        /// </summary>
        /// <returns>True if this has pen strokes.</returns>
        public bool HasAnyPenStrokes { get { return false; } }

        /// <summary>
        /// Gets the ICSProviderProxy for this SketchCurveContainer container.  This is needed for sketching on its curves.
        /// </summary>
        /// <returns>The CSProviderProxy for this container, or null if the underlying provider is not a ICSProvider.</returns>
        public IDCMProviderProxy DCMProviderProxy
        {
            get
            {
                return null;
            }
        }

        ISketchCurveContainerDef ISketchCurveContainer.Definition
        {
            get { return (ISketchCurveContainerDef)Definition; }
        }

        IMoniker<ISketchCurveContainer> IHasMoniker<ISketchCurveContainer>.Moniker
        {
            get { return GetMoniker<ISketchCurveContainer>(Context); }
        }

        IMoniker<ISketchCurveContainer> IHasMoniker<ISketchCurveContainer>.GetTargetMoniker(IEvalContext sourceContext)
        {
            return GetMoniker<ISketchCurveContainer>(sourceContext);
        }
        /// <summary>
        /// Get the bounding box for this element given the current transform
        /// </summary>
        /// <param name="transform">The pattern transfrom</param>
        public Box GetBoundingBox(Matrix transform)
        {
            return SketchHelper.GetBoundingBox(this, transform);
        }
        #endregion
        /// <summary>
        /// Returns null when there is no rendering, and otherwise a list that may be empty.
        /// </summary>
        public static ICollection<ITrimmedCurve> GetCurvesFromRendering(ICustomObject customObj)
        {
            if (customObj.Rendering == null)
                return null;

            return GetCurvesFromSceneGraph(customObj.Rendering);
        }

        public static ICollection<ITrimmedCurve> GetCurvesFromRendering(IImplicitCustomObject customObj)
        {
            if (customObj.Rendering == null)
                return null;

            return GetCurvesFromSceneGraph(customObj.Rendering);
        }

        private static ICollection<ITrimmedCurve> GetCurvesFromSceneGraph(SceneGraph sceneGraph)
        {
            var allTrimmedCurves = new List<ITrimmedCurve>();
            foreach (var subGraph in sceneGraph.Root.Graphics)
            {
                GetCurvesFromSceneGraphRecurse(subGraph, allTrimmedCurves);
            }
            return allTrimmedCurves;
        }

        /// <summary>
        /// Recurse over the Display (SceneGraph) containing the custom object and return all the trimmed curves in allTrimmedCurves
        /// </summary>
        private static void GetCurvesFromSceneGraphRecurse(Graphic graphic, List<ITrimmedCurve> allTrimmedCurves)
        {
            // Graphics that are not always visible are skipped along with all their children.
            if (graphic.Style.ShowWhen != ShowWhenCondition.AlwaysVisible)
                return;

            foreach (var primitive in graphic.Primitives)
            {
                var asCurvePrimitive = primitive as CurvePrimitive;
                if (asCurvePrimitive != null)
                {
                    allTrimmedCurves.Add(asCurvePrimitive.Curve);
                }
                else //If not a curve, could be a point or line list
                {
                    var asPointPrimitive = primitive as PointPrimitive;
                    if (asPointPrimitive != null)
                    {
                        allTrimmedCurves.Add(TrimmedCurve.Create(new PointGeometryCurve(asPointPrimitive.Position)));
                    }
                    else
                    {
                        var asLine = primitive as ILineList;
                        if (asLine != null)
                        {
                            // Zero-length segments become point curves instead of degenerate line
                            // segments.
                            var searchableCurves = asLine.Segments.Select(segment =>
                                segment.Start != segment.End ? (ITrimmedCurve)new LineSegment(segment.Start, segment.End) :
                                    TrimmedCurve.Create(new PointGeometryCurve(segment.Start)));

                            allTrimmedCurves.AddRange(searchableCurves);
                        }
                    }
                }
            }

            foreach (var subGraph in graphic.Graphics)
            {
                GetCurvesFromSceneGraphRecurse(subGraph, allTrimmedCurves);
            }
        }
    }
}
