/*
 * Stand-in for the host's API: the entities of Autodesk.AutoCAD.DatabaseServices. Curves (Line,
 * Polyline, Polyline3d and, in Civil, Alignment) are straight segments between their vertices and
 * carry real geometry: length, point at a distance, closest point, plan intersection. A Solid3d is
 * the convex hull of its points and a Region a planar loop; MLeader, MText and Table hold what
 * is set on them. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands }

    public enum Poly3dType { SimplePoly }

    public enum BooleanOperationType { BoolUnite, BoolIntersect, BoolSubtract }

    public enum ContentType { MTextContent }

    public enum AttachmentPoint
    {
        TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }

        internal static Extents3d Around(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new InvalidOperationException("eInvalidExtents");
            return new Extents3d(
                new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; }

        /// <summary>
        /// Leaves Layer and Color as they are in this stub, whereas AutoCAD sets them and the
        /// entity's other properties from the database's current settings.
        /// </summary>
        public void SetDatabaseDefaults() { }

        public virtual Extents3d GeometricExtents => throw new InvalidOperationException("eInvalidExtents");

        public abstract void TransformBy(Matrix3d transform);

        /// <summary>
        /// Any entity without an override throws here, including Polyline, which AutoCAD explodes
        /// into lines and arcs.
        /// </summary>
        public virtual void Explode(DBObjectCollection entitySet) =>
            throw new NotSupportedException("eCannotExplodeEntity");

        public virtual Plane GetPlane() => throw new InvalidOperationException("eNotPlanar");

        /// <summary>
        /// Crossings of two curves seen along the plane's normal; the points lie on this curve.
        /// </summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane,
            Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            if (!(this is Curve a) || !(entityPointer is Curve b)) return;
            var (u, v) = projectionPlane.Axes();
            IList<Point3d> pa = a.Vertices, pb = b.Vertices;
            for (int i = 0; i + 1 < pa.Count; i++)
            {
                for (int j = 0; j + 1 < pb.Count; j++)
                {
                    Vector3d r = pa[i + 1] - pa[i], s = pb[j + 1] - pb[j], q = pb[j] - pa[i];
                    double rx = r.DotProduct(u), ry = r.DotProduct(v), sx = s.DotProduct(u), sy = s.DotProduct(v);
                    double qx = q.DotProduct(u), qy = q.DotProduct(v);
                    double den = rx * sy - ry * sx;
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = (qx * sy - qy * sx) / den, w = (qx * ry - qy * rx) / den;
                    if (t < -1e-9 || t > 1 + 1e-9 || w < -1e-9 || w > 1 + 1e-9) continue;
                    Point3d hit = pa[i] + t * r;
                    if (!points.Any(p => p.DistanceTo(hit) < 1e-9)) points.Add(hit);
                }
            }
        }
    }

    /// <summary>A chain of straight segments through Vertices (the closing segment included).</summary>
    public abstract class Curve : Entity
    {
        internal abstract IList<Point3d> Vertices { get; }

        public Point3d StartPoint => Vertices[0];
        public Point3d EndPoint => Vertices[Vertices.Count - 1];

        public override Extents3d GeometricExtents => Extents3d.Around(Vertices);

        public double GetDistAtPoint(Point3d point)
        {
            // A point off the curve is snapped to its nearest point here, while AutoCAD throws
            // when the point does not lie on the curve.
            var (segment, t) = Closest(point, null);
            double distance = 0;
            for (int i = 0; i < segment; i++) distance += Vertices[i].DistanceTo(Vertices[i + 1]);
            return distance + t * Vertices[segment].DistanceTo(Vertices[segment + 1]);
        }

        public Point3d GetPointAtDist(double distance)
        {
            if (distance < -1e-9) throw new ArgumentOutOfRangeException(nameof(distance));
            for (int i = 0; i + 1 < Vertices.Count; i++)
            {
                double length = Vertices[i].DistanceTo(Vertices[i + 1]);
                if (distance <= length + 1e-9 && length > 0)
                    return Vertices[i] + Math.Min(distance, length) / length * (Vertices[i + 1] - Vertices[i]);
                distance -= length;
            }
            // A distance beyond the curve's length throws ArgumentOutOfRangeException here, where
            // AutoCAD throws its own runtime exception.
            throw new ArgumentOutOfRangeException(nameof(distance));
        }

        /// <summary>The direction of the segment at the point nearest to the given one.</summary>
        public Vector3d GetFirstDerivative(Point3d point)
        {
            int segment = Closest(point, null).Segment;
            return Vertices[segment + 1] - Vertices[segment];
        }

        /// <summary>
        /// The extend flag is ignored in both overloads, whereas AutoCAD extends the curve past its
        /// ends when the flag is true.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => PointOn(Closest(givenPoint, null));

        /// <summary>The curve point nearest to the given one when both are seen along direction.</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend) =>
            PointOn(Closest(givenPoint, direction.GetNormal()));

        private Point3d PointOn((int Segment, double T) at) =>
            Vertices[at.Segment] + at.T * (Vertices[at.Segment + 1] - Vertices[at.Segment]);

        private (int Segment, double T) Closest(Point3d point, Vector3d? along)
        {
            Vector3d Flat(Vector3d x) => along is Vector3d d ? x - x.DotProduct(d) * d : x;
            int best = 0;
            double bestT = 0, bestDistance = double.MaxValue;
            for (int i = 0; i + 1 < Vertices.Count; i++)
            {
                Vector3d ab = Flat(Vertices[i + 1] - Vertices[i]), ap = Flat(point - Vertices[i]);
                double len2 = ab.DotProduct(ab);
                double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ap.DotProduct(ab) / len2));
                double distance = (ap - t * ab).Length;
                if (distance < bestDistance - 1e-12) { best = i; bestT = t; bestDistance = distance; }
            }
            return (best, bestT);
        }

        internal static Point3d[] Transform(IEnumerable<Point3d> points, Matrix3d m) =>
            points.Select(p => p.TransformBy(m)).ToArray();
    }

    public class Line : Curve
    {
        private Point3d[] points;

        public Line(Point3d pointer1, Point3d pointer2) { points = new[] { pointer1, pointer2 }; }

        internal override IList<Point3d> Vertices => points;

        public override void TransformBy(Matrix3d transform) => points = Transform(points, transform);
    }

    /// <summary>Lightweight polyline in a horizontal plane at Elevation; bulges are kept but drawn straight.</summary>
    public class Polyline : Curve
    {
        private List<Point2d> points = new List<Point2d>();

        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool Closed { get; set; }
        public double ConstantWidth { get; set; }

        /// <summary>
        /// The bulge, start width and end width are dropped, so only the position is stored;
        /// AutoCAD keeps all three for each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            points.Insert(index, pt);

        internal override IList<Point3d> Vertices
        {
            get
            {
                var list = points.Select(p => new Point3d(p.X, p.Y, Elevation)).ToList();
                if (Closed && list.Count > 1) list.Add(list[0]);
                return list;
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Point3d[] moved = Transform(points.Select(p => new Point3d(p.X, p.Y, Elevation)), transform);
            points = moved.Select(p => new Point2d(p.X, p.Y)).ToList();
            if (moved.Length > 0) Elevation = moved[0].Z;
            Normal = Normal.TransformBy(transform).GetNormal();
        }

        public override object Clone()
        {
            var copy = (Polyline)base.Clone();
            copy.points = new List<Point2d>(points);
            return copy;
        }
    }

    public class Polyline3d : Curve
    {
        private Point3d[] points;
        private readonly bool closed;

        public Polyline3d(Poly3dType polyType, Point3dCollection vertices, bool closed)
        {
            points = vertices.ToArray();
            this.closed = closed;
        }

        internal override IList<Point3d> Vertices =>
            closed && points.Length > 1 ? points.Concat(new[] { points[0] }).ToList() : points.ToList();

        public override void TransformBy(Matrix3d transform) => points = Transform(points, transform);

        /// <summary>One Line per segment, in vertex order.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            IList<Point3d> v = Vertices;
            for (int i = 0; i + 1 < v.Count; i++) entitySet.Add(new Line(v[i], v[i + 1]));
        }
    }

    /// <summary>A closed planar loop.</summary>
    public class Region : Entity
    {
        private Point3d[] loop = new Point3d[0];

        internal Point3d[] Loop => loop;

        /// <summary>Chains the curves end to start into one closed loop.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var loop = curveSegments.OfType<Curve>().Select(c => c.StartPoint).ToArray();
            if (loop.Length < 3) throw new InvalidOperationException("eInvalidInput");
            var result = new DBObjectCollection();
            result.Add(new Region { loop = loop });
            return result;
        }

        /// <summary>
        /// The right-hand (Newell) normal of the loop; a horizontal loop always faces +Z, as
        /// regions made from lines in the world plane do.
        /// </summary>
        public override Plane GetPlane()
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                Point3d a = loop[i], b = loop[(i + 1) % loop.Length];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            var normal = new Vector3d(x, y, z);
            if (Math.Abs(Math.Abs(normal.Z) - normal.Length) < 1e-9 * Math.Max(1, normal.Length)) normal = Vector3d.ZAxis;
            return new Plane(loop[0], normal);
        }

        public override Extents3d GeometricExtents => Extents3d.Around(loop);

        public override void TransformBy(Matrix3d transform) => loop = Curve.Transform(loop, transform);
    }

    public class LoftOptions { }

    public struct Solid3dMassProperties
    {
        internal Solid3dMassProperties(double volume) { Volume = volume; }
        public double Volume { get; }
    }

    /// <summary>
    /// A plain stand-in, not a modelling kernel: the solid is the convex hull of its points (none
    /// when empty), so it has no holes and a union is the hull of both. Transforms and slices are
    /// exact on the hull; an intersection clips this hull to the other's extents; a subtraction
    /// empties this solid when the other's hull holds all of it, and otherwise leaves it as it is.
    /// </summary>
    public class Solid3d : Entity
    {
        private List<Point3d> points = new List<Point3d>();

        private void Fit(IEnumerable<Point3d> newPoints)
        {
            points = new List<Point3d>();
            foreach (Point3d p in newPoints)
                if (!points.Any(q => q.DistanceTo(p) < 1e-9)) points.Add(p);
        }

        /// <summary>
        /// The guide curves, the path curve and the options are ignored; only the vertices of the
        /// cross sections give the hull.
        /// </summary>
        public void CreateLoftedSolid(Entity[] crossSections, Entity[] guideCurves, Entity pathCurve, LoftOptions options) =>
            Fit(crossSections.OfType<Curve>().SelectMany(c => c.Vertices));

        /// <summary>A frustum along Z about the origin, kept as its bounding box.</summary>
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            double r = Math.Max(Math.Max(xRadius, yRadius), topXRadius);
            Fit(new[] { -r, r }.SelectMany(x => new[] { -r, r }.SelectMany(y => new[] { -height / 2, height / 2 }.Select(z => new Point3d(x, y, z)))));
        }

        /// <summary>
        /// The taper angle is ignored here, whereas AutoCAD tapers the sides of the extrusion by
        /// that angle.
        /// </summary>
        public void Extrude(Region region, double height, double taperAngle)
        {
            Vector3d offset = height * region.GetPlane().Normal;
            Fit(region.Loop.Concat(region.Loop.Select(p => p + offset)));
        }

        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
            switch (operation)
            {
                case BooleanOperationType.BoolUnite:
                    Fit(points.Concat(solid.points));
                    break;
                case BooleanOperationType.BoolIntersect:
                    if (solid.points.Count == 0) { points.Clear(); break; }
                    Extents3d e = solid.GeometricExtents;
                    foreach (var plane in new[]
                    {
                        new Plane(e.MinPoint, Vector3d.XAxis), new Plane(e.MinPoint, Vector3d.YAxis), new Plane(e.MinPoint, Vector3d.ZAxis),
                        new Plane(e.MaxPoint, -Vector3d.XAxis), new Plane(e.MaxPoint, -Vector3d.YAxis), new Plane(e.MaxPoint, -Vector3d.ZAxis)
                    })
                        Clip(plane);
                    break;
                case BooleanOperationType.BoolSubtract:
                    var hull = solid.HullPlanes();
                    if (points.Count > 0 && hull.Count > 0 && points.All(p => hull.All(h => h.SignedDistance(p) >= -1e-9)))
                        points.Clear();
                    break;
            }
        }

        /// <summary>Keeps the part on the side the plane's normal points to.</summary>
        public Solid3d Slice(Plane plane, bool getNegHalfToo)
        {
            Clip(plane);
            return null;
        }

        /// <summary>
        /// The kept corners and the corners of the cut face: the crossings of the hull with the
        /// plane, of which only those on their own convex outline are kept.
        /// </summary>
        private void Clip(Plane plane)
        {
            var kept = points.Where(p => plane.SignedDistance(p) >= -1e-9).ToList();
            var crossings = new List<Point3d>();
            foreach (Point3d a in points)
            {
                foreach (Point3d b in points)
                {
                    double da = plane.SignedDistance(a), db = plane.SignedDistance(b);
                    if (da > 1e-9 && db < -1e-9) crossings.Add(a + da / (da - db) * (b - a));
                }
            }
            var (u, v) = plane.Axes();
            Fit(kept.Concat(Outline(crossings, p => (p - Point3d.Origin).DotProduct(u), p => (p - Point3d.Origin).DotProduct(v))));
        }

        /// <summary>The corners of the convex outline of coplanar points (monotone chain).</summary>
        private static IEnumerable<Point3d> Outline(List<Point3d> coplanar, Func<Point3d, double> x, Func<Point3d, double> y)
        {
            var sorted = coplanar.OrderBy(x).ThenBy(y).ToList();
            if (sorted.Count < 3) return sorted;
            double Turn(Point3d o, Point3d a, Point3d b) => (x(a) - x(o)) * (y(b) - y(o)) - (y(a) - y(o)) * (x(b) - x(o));
            var hull = new List<Point3d>();
            foreach (var pass in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
            {
                int start = hull.Count;
                foreach (Point3d p in pass)
                {
                    while (hull.Count >= start + 2 && Turn(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 1e-12) hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        /// <summary>The planes of the hull's faces, facing inward (none for a flat or empty hull).</summary>
        private List<Plane> HullPlanes()
        {
            var planes = new List<Plane>();
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                    for (int k = j + 1; k < points.Count; k++)
                    {
                        Vector3d n = (points[j] - points[i]).CrossProduct(points[k] - points[i]);
                        if (n.Length < 1e-9) continue;
                        var plane = new Plane(points[i], n);
                        if (points.All(p => plane.SignedDistance(p) >= -1e-7)) planes.Add(plane);
                        else if (points.All(p => plane.SignedDistance(p) <= 1e-7)) planes.Add(new Plane(points[i], -n));
                    }
            return planes.Count >= 4 ? planes : new List<Plane>();
        }

        /// <summary>The volume of the hull's extents (0 when empty).</summary>
        public Solid3dMassProperties MassProperties
        {
            get
            {
                if (points.Count == 0) return new Solid3dMassProperties(0);
                Extents3d e = GeometricExtents;
                return new Solid3dMassProperties((e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y) * (e.MaxPoint.Z - e.MinPoint.Z));
            }
        }

        public Solid3d[] SeparateBody() => new[] { (Solid3d)Clone() };

        public override Extents3d GeometricExtents => Extents3d.Around(points);

        public override void TransformBy(Matrix3d transform) => points = points.Select(p => p.TransformBy(transform)).ToList();

        public override object Clone()
        {
            var copy = (Solid3d)base.Clone();
            copy.points = new List<Point3d>(points);
            return copy;
        }
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = string.Empty;
        public ObjectId TextStyleId { get; set; }
        public double TextHeight { get; set; }
        public AttachmentPoint Attachment { get; set; }
        public Point3d Location { get; set; }

        /// <summary>The contents without formatting codes: \P is a line break, \{ \} \\ are literals.</summary>
        public string Text => Contents.Replace("\\P", "\n").Replace("\\{", "{").Replace("\\}", "}").Replace("\\\\", "\\");

        /// <summary>
        /// The extents shrink to the insertion point here, whereas AutoCAD's extents surround the
        /// text.
        /// </summary>
        public override Extents3d GeometricExtents => new Extents3d(Location, Location);
        public override void TransformBy(Matrix3d transform) => Location = Location.TransformBy(transform);
    }

    public class MLeader : Entity
    {
        private List<Point3d> leaderPoints = new List<Point3d>();

        public ContentType ContentType { get; set; }
        public MText MText { get; set; }
        public ObjectId TextStyleId { get; set; }
        public double TextHeight { get; set; }
        public bool EnableFrameText { get; set; }
        public double ArrowSize { get; set; }
        public double DoglegLength { get; set; }
        public double LandingGap { get; set; }
        public Point3d TextLocation { get; set; }

        /// <summary>Adds a leader line whose arrow points at point; returns its index.</summary>
        public int AddLeaderLine(Point3d point)
        {
            leaderPoints.Add(point);
            return leaderPoints.Count - 1;
        }

        /// <summary>The arrow point of a leader line.</summary>
        public Point3d GetFirstVertex(int leaderLineIndex) => leaderPoints[leaderLineIndex];

        public override Extents3d GeometricExtents => Extents3d.Around(leaderPoints.Concat(new[] { TextLocation }));

        public override void TransformBy(Matrix3d transform)
        {
            leaderPoints = leaderPoints.Select(p => p.TransformBy(transform)).ToList();
            TextLocation = TextLocation.TransformBy(transform);
        }

        public override object Clone()
        {
            var copy = (MLeader)base.Clone();
            copy.leaderPoints = new List<Point3d>(leaderPoints);
            return copy;
        }
    }

    public class Cell
    {
        public string TextString { get; set; } = string.Empty;
    }

    public class CellRange
    {
        private readonly Table table;
        internal CellRange(Table table) { this.table = table; }
        public Cell this[int row, int column] => table.CellAt(row, column);
    }

    public class Table : Entity
    {
        private Cell[,] cells = new Cell[0, 0];

        public Point3d Position { get; set; }
        public int NumRows => cells.GetLength(0);
        public int NumColumns => cells.GetLength(1);
        public CellRange Cells => new CellRange(this);

        public void SetSize(int rows, int columns)
        {
            cells = new Cell[rows, columns];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    cells[r, c] = new Cell();
        }

        internal Cell CellAt(int row, int column) => cells[row, column];

        /// <summary>
        /// Does nothing here; in AutoCAD it recomputes the table's layout after cells change.
        /// </summary>
        public void GenerateLayout() { }

        /// <summary>
        /// Like MText, the extents are just the insertion point, not the box that the table covers.
        /// </summary>
        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci = 195 }

    public class Color
    {
        private Color(short index) { ColorIndex = index; }
        public short ColorIndex { get; }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(colorIndex);
    }
}
