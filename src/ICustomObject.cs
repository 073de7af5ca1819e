/*
 * Declares the custom object contract: the evaluation ICustomObject, its definition
 * ICustomObjectDef, the occurrence ICustomObjectOcc, a selection order enum and a record that
 * pairs a state with fields. Objects carry a type string, a field dictionary, named sets of value
 * fields, a rendering, update state and image indices, plus members for transform, validation,
 * copying and design tree display. CustomObjectDef_v1 reads a saved definition, builds the
 * CustomObjectDef in GetRealObject and then passes itself back through SetObjectData, so
 * GetRealObject must run first.
 */
using System;
using System.Collections.Generic;
using OblaLio.Geometry;
using OblaLio.Sketch;
using Point3D = OblaLio.Geometry.Point3D;
using TrimmedCurve = OblaLio.Geometry.TrimmedCurve;
using Matrix = OblaLio.Geometry.Matrix;
using System.Linq;
using OblaLio.Display;
using System.Collections;
using OblaLio.Collections;
using OblaLio.Units;
using OblaLio.Serialization;
using System.Runtime.Serialization;
using OblaLio.Core;

namespace OblaLio
{
    public interface ICustomObject : IEvaluation, IHasMoniker<IEvaluation>, IHasMoniker<ICustomObject>, IHasLayer, IHasVisibility, IHasOccurrenceVisibility, IUsesVisualOverrides, ITransformable, ISketchCurveContainer, IHasMoniker<ISketchCurveContainer>, IBounded
    {
        IMoniker<ICustomObject> Moniker { get; }
        IMoniker<ICustomObject> GetTargetMoniker(IEvalContext sourceContext);

        ICustomObjectDef Definition { get; }
        string Type { get; }

        IDictionary<string, object> Fields { get; set; }

        /// <summary>
        /// Fields stored under a name, separate from the main Fields dictionary.
        /// </summary>
        IDictionary<string, object> GetValueFields(string valueName);

        void SetValueFields(string valueName, IDictionary<string, object> fields);

        bool ValueIsChanged(string valueName);

        Display.SceneGraph Rendering { get; set; }

        IUpdateState State { get; set; }

        bool TryGetTransformFrame(out IFrame frame, out Transformations transformations);
        /// <summary>
        /// Redeclared with new, so this member is the one called through ICustomObject.
        /// </summary>
        new bool TryGetPositionOrigin(out Point3D origin);
        void Transform(Matrix transform, bool final);
        bool TryGetTransformPath(out ITrimmedCurve trimmedCurve);
        /// <summary>
        /// The Try members return whether the object supplied the item.
        /// </summary>
        bool TryGetDimensionReferences(out ICollection<ITrimmedCurve> trimmedCurves);

        IDictionary<string, object> ValidationData { get; }
        bool Validate(string name, object value);

        ICustomObject Copy();

        int ImageWhenVisible { get; set; }
        int ImageWhenHidden { get; set; }

        CustomObjectSelectionOrder SelectionOrder { get; set; }

        int PickboxFilter { get; }

        bool ShowInDesignTree(ICustomObjectDef customDef);
    }

    public interface ICustomObjectDef : IDefinition, ICloneable, IHasLayerDef, IHasVisibilityDef
    {
        /// <summary>
        /// Returns an evaluation in the passed context.
        /// </summary>
        /// <param name="context">The Context from which to retrieve the Evaluation.</param>
        /// <returns>An Evaluation in the passed Context.</returns>
        new ICustomObject GetEvaluation(IEvalContext context);

        string Type { get; }

        IDictionary<string, object> Fields { get; set; }
        IDictionary<string, object> GetValueFields(string valueName);
        /// <summary>
        /// On the definition, each named value set is stored with an update state, which
        /// GetValueState returns.
        /// </summary>
        void SetValueFields(string valueName, IDictionary<string, object> fields, IUpdateState state);
        IUpdateState GetValueState(string valueName);

        Display.SceneGraph Rendering { get; set; }

        IUpdateState State { get; set; }

        int ImageWhenVisible { get; set; }
        int ImageWhenHidden { get; set; }

        CustomObjectSelectionOrder SelectionOrder { get; set; }
    }

    /// <summary>
    /// Pairs an update state with its fields held as an array of key-value pairs;
    /// CustomObjectDef_v1 keeps these by name in derivedValues.
    /// </summary>
    [Serializable]
    public struct CustomDerivedValue
    {
        public IUpdateState State;
        public KeyValuePair<string, object>[] Fields;
    }

    public interface ICustomObjectOcc : ICustomObject, IOccurrence<ICustomObject>, ITransformOcc
    {
        /// <summary>
        /// Redeclares Original and Master so that, on an occurrence, both are typed as
        /// ICustomObject.
        /// </summary>
        new ICustomObject Original { get; }
        new ICustomObject Master { get; }
    }

    public enum CustomObjectSelectionOrder
    {
        ForceTop,
        ByDistance
    }
}

namespace OblaLio.Serialization
{
    internal class CustomObjectDef_v1 : DeserializationProxy, IDeserializationProxy
    {
        /// <summary>
        /// Set on the first GetRealObject call and reused later, so each call returns the same
        /// definition.
        /// </summary>
        CustomObjectDef def;

        public string type;
        public KeyValuePair<string, object>[] fields;
        public KeyValuePair<string, CustomDerivedValue>[] derivedValues;
        public Display.SceneGraph sceneGraph;
        public Display.Graphic rendering;
        public OblaLio.IUpdateState state;
        public int visibleImage;
        public int hiddenImage;
        public ExtensibleEnum<CustomObjectSelectionOrder> selectionOrder;

        public void Deserialize(SerializationInfo info, StreamingContext context)
        {
            GetValue(info, "type", out type);
            GetValue(info, "fields", out fields);
            GetValue(info, "derivedValues", out derivedValues);
            GetValue(info, "state", out state);
            GetValue(info, "visibleImage", out visibleImage);
            GetValue(info, "hiddenImage", out hiddenImage);
            GetValue(info, "sceneGraph", out sceneGraph);
            // When no sceneGraph entry is read, the rendering graphic is read instead and wrapped
            // in a SceneGraph with a default version. If both are missing, sceneGraph stays null.
            if (sceneGraph == null)
            {
                GetValue(info, "rendering", out rendering);
                if (rendering != null)
                    sceneGraph = new SceneGraph(rendering, default(SceneGraphVersion));
            }
            GetValue(info, "selectionOrder", out selectionOrder);
        }

        public void SetObjectData(object obj)
        {
            // def is set only by GetRealObject; if that has not run, this call throws
            // NullReferenceException.
            def.SetObjectData(this);
        }

        public object GetRealObject()
        {
            if (def == null)
                def = new CustomObjectDef(this);
            return def;
        }
    }

}
