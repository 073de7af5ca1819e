// Stand-in for the CAD host: points, matrices, frames, curves and boxes, only as far as src/ uses
// them. Not the real host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLio.Geometry
{
    public struct Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3D Origin => new Point3D(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static bool operator ==(Point3D a, Point3D b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(Point3D a, Point3D b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Point3D p && p == this; }
        public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }
        public override string ToString() { return $"({X}, {Y}, {Z})"; }

        public static Point3D GetCentroid(params Point3D[] points)
        {
            return new Point3D(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
        }
    }

    // A 4x4 affine matrix, row-major, acting on column points.
    public class Matrix
    {
        private readonly double[,] m = new double[4, 4];

        public static Matrix Identity => CreateTranslation(0, 0, 0);

        public static Matrix CreateTranslation(double x, double y, double z)
        {
            var r = new Matrix();
            for (int i = 0; i < 4; i++)
                r.m[i, i] = 1;
            r.m[0, 3] = x;
            r.m[1, 3] = y;
            r.m[2, 3] = z;
            return r;
        }

        // Maps frame-local coordinates into the space the frame is placed in.
        public static Matrix CreateTransformToFrame(IFrame frame) { return ((Frame)frame).Placement; }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            var r = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r.m[i, j] += a.m[i, k] * b.m[k, j];
            return r;
        }

        // Gauss-Jordan elimination with partial pivoting on [this | I].
        public Matrix Inverse
        {
            get
            {
                var a = (double[,])m.Clone();
                var r = Identity;
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++)
                        if (Math.Abs(a[i, c]) > Math.Abs(a[p, c]))
                            p = i;
                    if (a[p, c] == 0)
                        throw new InvalidOperationException("The matrix is singular.");
                    for (int j = 0; j < 4; j++)
                    {
                        (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                        (r.m[c, j], r.m[p, j]) = (r.m[p, j], r.m[c, j]);
                    }
                    double d = a[c, c];
                    for (int j = 0; j < 4; j++)
                    {
                        a[c, j] /= d;
                        r.m[c, j] /= d;
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        double f = a[i, c];
                        if (i == c || f == 0)
                            continue;
                        for (int j = 0; j < 4; j++)
                        {
                            a[i, j] -= f * a[c, j];
                            r.m[i, j] -= f * r.m[c, j];
                        }
                    }
                }
                return r;
            }
        }

        public static Point3D operator *(Matrix a, Point3D p)
        {
            double[] v = { p.X, p.Y, p.Z, 1 };
            var r = new double[3];
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 4; k++)
                    r[i] += a.m[i, k] * v[k];
            return new Point3D(r[0], r[1], r[2]);
        }
    }

    public interface IFrame
    {
        Point3D Origin { get; }
        IFrame CreateTransformedCopy(Matrix transform);
    }

    // A frame given by its placement matrix.
    public class Frame : IFrame
    {
        public Frame(Matrix placement) { Placement = placement; }

        public Matrix Placement { get; }
        public Point3D Origin => Placement * Point3D.Origin;

        public IFrame CreateTransformedCopy(Matrix transform) { return new Frame(transform * Placement); }
    }

    public enum Transformations { None }

    public interface ICurve
    {
        Point3D Start { get; }
        Point3D End { get; }
        ICurve CreateTransformedCopy(Matrix transform);
    }

    public interface ITrimmedCurve
    {
        Point3D Start { get; }
        Point3D End { get; }
        ITrimmedCurve CreateTransformedCopy(Matrix transform);
    }

    public class TrimmedCurve : ITrimmedCurve
    {
        private TrimmedCurve(ICurve geometry) { Geometry = geometry; }

        public ICurve Geometry { get; }
        public Point3D Start => Geometry.Start;
        public Point3D End => Geometry.End;

        public static ITrimmedCurve Create(ICurve geometry) { return new TrimmedCurve(geometry); }

        public static ITrimmedCurve Create(ITrimmedCurve curve, Matrix transform) { return curve.CreateTransformedCopy(transform); }

        public ITrimmedCurve CreateTransformedCopy(Matrix transform) { return new TrimmedCurve(Geometry.CreateTransformedCopy(transform)); }
    }

    public class LineSegment : ITrimmedCurve
    {
        public LineSegment(Point3D start, Point3D end)
        {
            Start = start;
            End = end;
        }

        public Point3D Start { get; }
        public Point3D End { get; }

        public ITrimmedCurve CreateTransformedCopy(Matrix transform) { return new LineSegment(transform * Start, transform * End); }
    }

    public class PointGeometryCurve : ICurve
    {
        public PointGeometryCurve(Point3D position) { Position = position; }

        public Point3D Position { get; }
        public Point3D Start => Position;
        public Point3D End => Position;

        public ICurve CreateTransformedCopy(Matrix transform) { return new PointGeometryCurve(transform * Position); }
    }

    public class Box
    {
        private Box(Point3D min, Point3D max)
        {
            Min = min;
            Max = max;
        }

        public static readonly Box Empty = new Box(Point3D.Origin, Point3D.Origin) { IsEmpty = true };

        public Point3D Min { get; }
        public Point3D Max { get; }
        public bool IsEmpty { get; private set; }

        public static Box Create(ICollection<Point3D> points)
        {
            if (points.Count == 0)
                return Empty;
            return new Box(new Point3D(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                new Point3D(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }
    }

    public interface ITransformable
    {
        void Transform(Matrix transform);
    }

    public interface IBounded
    {
        Box GetBoundingBox(Matrix transform);
    }
}
