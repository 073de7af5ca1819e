using System;
using System.Collections.Generic;
using System.Linq;
using OblaLio;
using OblaLio.Display;
using OblaLio.Geometry;
using OblaLio.Sketch;

namespace OblaLio
{
    /// <summary>
    /// Occurrence of a custom object. Geometric queries go to the master and are mapped by
    /// TransformFromMaster; the stored data members are not available on an occurrence.
    /// </summary>
    public class CustomObjectOcc : LayeredTransformOcc, ICustomObjectOcc, ICustomObject, IEvaluation, IDeleteStateProvider, IHasMoniker<IEvaluation>, IHasMoniker<ICustomObject>, IHasLayer, IHasVisibility, IHasOccurrenceVisibility, IUsesVisualOverrides, ITransformable, ISketchCurveContainer, IHasMoniker<ISketchCurveContainer>, IBounded, IOccurrence<ISketchCurveContainer>
    {
        public CustomObjectOcc(ITransformInstance instance, ICustomObject original)
            : base(instance, original)
        { }

        public new ICustomObject Original
        {
            get { return (ICustomObject)base.Original; }
        }

        public new ICustomObject Master
        {
            get { return (ICustomObject)base.Master; }
        }
        ISketchCurveContainer IOccurrence<ISketchCurveContainer>.Master
        {
            get { return Master; }
        }
        ISketchCurveContainer IOccurrence<ISketchCurveContainer>.Original
        {
            get { return Original; }
        }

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

        /// <summary>
        /// Gets a list of points and lines that are either on this object or reference this from outside
        /// </summary>
        public IList<ISketchCurve> SketchCurves
        {
            // Mapped from the original, not the master, so nested occurrences chain their
            // transforms.
            get { return GetOccurrences(Original.SketchCurves); }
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
        /// <param name="transform">The transfrom to make</param>
        public Box GetBoundingBox(Matrix transform)
        {
            return SketchHelper.GetBoundingBox(this, transform);
        }

        public string Type
        {
            get { return Master.Type; }
        }

        public IDictionary<string, object> Fields
        {
            // Fields, value fields, rendering and state exist only on the master; every occurrence
            // accessor throws.
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IDictionary<string, object> GetValueFields(string valueName)
        {
            throw new NotSupportedException();
        }

        public void SetValueFields(string valueName, IDictionary<string, object> fields)
        {
            throw new NotSupportedException();
        }

        public bool ValueIsChanged(string valueName)
        {
            throw new NotSupportedException();
        }

        public SceneGraph Rendering
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IUpdateState State
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public bool TryGetTransformFrame(out IFrame frame, out Transformations transformations)
        {
            if (!Master.TryGetTransformFrame(out frame, out transformations))
                return false;

            // The master frame is in master space. It is mapped into this occurrence's space; on
            // failure the frame from the master is passed on unchanged.
            frame = frame.CreateTransformedCopy(TransformFromMaster);
            return true;
        }

        public bool TryGetPositionOrigin(out Point3D origin)
        {
            if (!Master.TryGetPositionOrigin(out origin))
                return false;

            origin = TransformFromMaster * origin;
            return true;
        }

        public void Transform(Matrix transform, bool final)
        {
            // The transform is given in this occurrence's space and is carried into master space
            // before it is applied to the master, so every occurrence of that master moves too.
            Master.Transform(TransformToMaster * transform * TransformFromMaster, final);
        }

        public bool TryGetTransformPath(out ITrimmedCurve trimmedCurve)
        {
            if (!Master.TryGetTransformPath(out trimmedCurve))
                return false;

            trimmedCurve = TrimmedCurve.Create(trimmedCurve, TransformFromMaster);
            return true;
        }

        public bool TryGetDimensionReferences(out ICollection<ITrimmedCurve> trimmedCurves)
        {
            ICollection<ITrimmedCurve> trimmedCurvesFromMaster;
            if (!Master.TryGetDimensionReferences(out trimmedCurvesFromMaster))
                return TryGetHelper.Failed(out trimmedCurves);

            // A new list is returned with each curve mapped into occurrence space; the master's
            // collection is left as is.
            trimmedCurves = trimmedCurvesFromMaster.Select(t => TrimmedCurve.Create(t, TransformFromMaster)).ToList();
            return true;
        }

        public IDictionary<string, object> ValidationData
        {
            get { return Master.ValidationData; }
        }

        public bool Validate(string name, object value)
        {
            return Master.Validate(name, value);
        }

        public ICustomObject Copy()
        {
            // The copy is made on the master, then mapped to the matching occurrence in this
            // context.
            return GetEquivalentOccurrence(Master.Copy());
        }

        public int ImageWhenVisible
        {
            get { return Master.ImageWhenVisible; }
            // Display settings write through to the master and are shared by all its occurrences.
            set { Master.ImageWhenVisible = value; }
        }

        public int ImageWhenHidden
        {
            get { return Master.ImageWhenHidden; }
            set { Master.ImageWhenHidden = value; }
        }

        public CustomObjectSelectionOrder SelectionOrder
        {
            get { return Master.SelectionOrder; }
            set { Master.SelectionOrder = value; }
        }

        public int PickboxFilter
        {
            get { return Master.PickboxFilter; }
        }

        #endregion

        #region ITransformable Members

        public void Transform(Matrix transform)
        {
            Transform(transform, true);
        }

        #endregion

        public bool ShowInDesignTree(ICustomObjectDef customDef)
        {
            return Master.ShowInDesignTree(customDef);
        }
    }
}
