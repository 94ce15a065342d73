/*
 * Stand-in for the host's API: Autodesk.AutoCAD.Geometry. Plain vector and matrix arithmetic for
 * the points, vectors, planes and transforms that Culvert Builder uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d point) => (point - this).Length;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => Length < 1e-10;
        public Vector3d GetNormal() => IsZeroLength() ? this : this / Length;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) =>
            new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) =>
            Math.Acos(Math.Max(-1, Math.Min(1, GetNormal().DotProduct(v.GetNormal()))));
        public Vector3d RotateBy(double angle, Vector3d axis) =>
            TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);

        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(double s, Vector3d v) => new Vector3d(s * v.X, s * v.Y, s * v.Z);
        public static Vector3d operator *(Vector3d v, double s) => s * v;
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    /// <summary>Affine transform: a 3x3 linear part and a translation.</summary>
    public struct Matrix3d
    {
        private readonly double[] m; // row-major 3x4

        private Matrix3d(double[] values) { m = values; }

        private double[] Values => m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });

        /// <summary>Right-handed rotation by angle (radians) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[]
            {
                t * u.X * u.X + c,       t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c,       t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c,       0
            };
            var rotation = new Matrix3d(r);
            Point3d moved = rotation.Apply(center);
            return Displacement(center - moved) * rotation;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.Values, y = b.Values, r = new double[12];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double sum = j == 3 ? x[i * 4 + 3] : 0;
                    for (int k = 0; k < 3; k++) sum += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = sum;
                }
            }
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            double[] v = Values;
            return new Point3d(
                v[0] * p.X + v[1] * p.Y + v[2] * p.Z + v[3],
                v[4] * p.X + v[5] * p.Y + v[6] * p.Z + v[7],
                v[8] * p.X + v[9] * p.Y + v[10] * p.Z + v[11]);
        }

        internal Vector3d Apply(Vector3d p)
        {
            double[] v = Values;
            return new Vector3d(
                v[0] * p.X + v[1] * p.Y + v[2] * p.Z,
                v[4] * p.X + v[5] * p.Y + v[6] * p.Z,
                v[8] * p.X + v[9] * p.Y + v[10] * p.Z);
        }
    }

    public class Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
        }

        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }

        internal double SignedDistance(Point3d p) => (p - PointOnPlane).DotProduct(Normal);

        /// <summary>Two unit vectors across the plane, square to each other and to the normal.</summary>
        internal (Vector3d U, Vector3d V) Axes()
        {
            Vector3d u = (Math.Abs(Normal.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis).CrossProduct(Normal).GetNormal();
            return (u, Normal.CrossProduct(u));
        }
    }

    public class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> items = new List<Point3d>();

        public int Count => items.Count;
        /// <summary>
        /// The indexer here only reads and the collection has only Add. AutoCAD's Point3dCollection
        /// also lets an index be assigned and has members to insert, remove and clear points.
        /// </summary>
        public Point3d this[int index] => items[index];
        public int Add(Point3d value) { items.Add(value); return items.Count - 1; }

        public IEnumerator<Point3d> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
