/*
 * Stand-in for the host's API: Autodesk.Civil.DatabaseServices.Alignment, a plan curve through
 * its vertices (elevation 0) whose station is the distance along it from the start (station 0).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class Alignment : Curve
    {
        private Point3d[] points;

        /// <summary>Stand-in only: the host builds alignments from its own layout tools.</summary>
        public Alignment(IEnumerable<Point2d> vertices)
        {
            points = vertices.Select(p => new Point3d(p.X, p.Y, 0)).ToArray();
            if (points.Length < 2) throw new ArgumentException("An alignment needs two vertices.");
        }

        internal override IList<Point3d> Vertices => points;

        public override void TransformBy(Matrix3d transform) => points = Transform(points, transform);

        /// <summary>
        /// Station and offset of a plan point: the distance along the alignment to the nearest
        /// point, and the distance from it (positive to the right of the direction of travel).
        /// </summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            var point = new Point3d(easting, northing, 0);
            Point3d nearest = GetClosestPointTo(point, false);
            station = GetDistAtPoint(nearest);
            Vector3d tangent = GetFirstDerivative(nearest);
            Vector3d toPoint = point - nearest;
            double side = tangent.X * toPoint.Y - tangent.Y * toPoint.X;
            offset = side > 0 ? -toPoint.Length : toPoint.Length;
        }
    }
}
