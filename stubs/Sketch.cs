// Stand-in for the CAD host: sketch curves and their containers, only as far as src/ uses them.
// Not the real host.
using System.Collections.Generic;
using System.Linq;
using OblaLio.Geometry;

namespace OblaLio.Sketch
{
    public interface ISketchCurve : IEvaluation
    {
        ITrimmedCurve TrimmedCurve { get; }
    }

    public interface ISketchCurveContainer : IEvaluation
    {
        new ISketchCurveContainerDef Definition { get; }
        IList<ISketchCurve> SketchCurves { get; }
    }

    public interface ISketchCurveContainerDef : IDefinition
    {
        new ISketchCurveContainer GetEvaluation(IEvalContext context);
    }

    public enum SketchCurveContainerType { CustomObject }

    public interface IDCMProviderProxy { }

    public static class SketchHelper
    {
        // The box of the container's curve ends under the transform.
        public static Box GetBoundingBox(ISketchCurveContainer container, Matrix transform)
        {
            return Box.Create(container.SketchCurves
                .SelectMany(curve => new[] { curve.TrimmedCurve.Start, curve.TrimmedCurve.End })
                .Select(point => transform * point).ToList());
        }
    }

    public abstract class ImplicitSketchCurveBase : ImplicitEvaluation<ISketchCurve>, ISketchCurve
    {
        protected ImplicitSketchCurveBase(IEvaluation parent) : base(parent) { }

        public abstract ITrimmedCurve TrimmedCurve { get; set; }

        public virtual bool IsGeneratedCurve => false;
    }

    // An occurrence of a sketch curve: the original's curve mapped through the instance.
    public abstract class SketchCurveOccBase : Occurrence, ISketchCurve
    {
        protected SketchCurveOccBase(ITransformInstance instance, ISketchCurve original) : base(instance, original) { }

        public ITrimmedCurve TrimmedCurve =>
            Geometry.TrimmedCurve.Create(((ISketchCurve)Original).TrimmedCurve, ((ITransformInstance)Instance).Transform);

        public new ISketchCurveContainer Parent
        {
            get { return (ISketchCurveContainer)base.Parent; }
            set { base.Parent = value; }
        }
    }
}
