// Stand-in for the CAD host: scene graphs and their primitives, only as far as src/ uses them.
// Not the real host.
using System;
using System.Collections.Generic;
using OblaLio.Geometry;

namespace OblaLio.Display
{
    [Serializable]
    public struct SceneGraphVersion { }

    [Serializable]
    public class SceneGraph
    {
        public SceneGraph(Graphic root, SceneGraphVersion version)
        {
            Root = root;
            Version = version;
        }

        public Graphic Root { get; }
        public SceneGraphVersion Version { get; }
    }

    public enum ShowWhenCondition { AlwaysVisible, WhenSelected }

    [Serializable]
    public class GraphicStyle
    {
        public ShowWhenCondition ShowWhen { get; set; }
    }

    [Serializable]
    public class Graphic
    {
        public GraphicStyle Style { get; } = new GraphicStyle();
        public IList<Primitive> Primitives { get; } = new List<Primitive>();
        public IList<Graphic> Graphics { get; } = new List<Graphic>();
    }

    [Serializable]
    public abstract class Primitive { }

    public class CurvePrimitive : Primitive
    {
        public CurvePrimitive(ITrimmedCurve curve) { Curve = curve; }

        public ITrimmedCurve Curve { get; }
    }

    public class PointPrimitive : Primitive
    {
        public PointPrimitive(Point3D position) { Position = position; }

        public Point3D Position { get; }
    }

    public interface ILineList
    {
        IList<LineSegment> Segments { get; }
    }

    public class LineListPrimitive : Primitive, ILineList
    {
        public IList<LineSegment> Segments { get; } = new List<LineSegment>();
    }
}
