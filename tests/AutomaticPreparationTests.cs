using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Xunit;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace CulvertBuilder.Tests
{
    /// <summary>
    /// Behind the Advanced check: the window's automatic path, called as the window calls it, on a
    /// road whose answer is worked out by hand. The alignment runs along X; the road edges lie at
    /// y = ±5 (elevation 105), the daylight lines at y = 15 (100) and y = −15 (99). The centre line
    /// runs from (−10,−30) to (10,30), so it meets the alignment at the origin, station 100, and
    /// leans atan(10/30) from the alignment's normal.
    /// </summary>
    public class AutomaticPreparationTests
    {
        internal static Culvert RoadCulvert(Document doc, double x1, double y1, double x2, double y2)
        {
            Entity Open(string handle)
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    return (Entity)tr.GetObject(doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0), OpenMode.ForRead);
            }
            var culvert = new Culvert { Name = "Auto" };
            culvert.Geometry.Cells = 1;
            culvert.Entities.Alignment = (Alignment)Open(Host.Alignment(doc, -100, 0, 100, 0));
            culvert.Entities.RoadEdge1 = Open(Host.Line(doc, -100, 5, 105, 100, 5, 105));
            culvert.Entities.RoadEdge2 = Open(Host.Line(doc, -100, -5, 105, 100, -5, 105));
            culvert.Entities.Daylight1 = Open(Host.Line(doc, -100, 15, 100, 100, 15, 100));
            culvert.Entities.Daylight2 = Open(Host.Line(doc, -100, -15, 99, 100, -15, 99));
            culvert.Entities.CulvertCenterLine = Open(Host.Line(doc, x1, y1, 0, x2, y2, 0));
            return culvert;
        }

        [Fact]
        public void RoadLinesGiveStationInvertsCoversLengthsAndSkew()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                Culvert culvert = RoadCulvert(doc, -10, -30, 10, 30);
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    Culvert.CreateAutomaticFinalizedCulvert(culvert, tr, doc.Editor);

                Assert.Equal("0+100.000", culvert.Station);
                Assert.Equal(100, culvert.Elevation.USIL, 6);
                Assert.Equal(99, culvert.Elevation.DSIL, 6);
                // Cover: road edge 105 less invert, rise 1 and top slab 0.3.
                Assert.Equal(3.7, culvert.Elevation.Cover_US, 6);
                Assert.Equal(4.7, culvert.Elevation.Cover_DS, 6);
                Assert.Equal(4.2, culvert.Elevation.Cover_Av, 6);
                // Each end: plan distance to the daylight crossing (5√10) less the run that the
                // embankment needs to climb 1.3 over its slope (plan distance (10/3)√10 for a fall
                // of 5 upstream and 6 downstream).
                double root10 = Math.Sqrt(10);
                Assert.Equal(root10 * (5 - 1.3 * (10.0 / 3) / 5), culvert.Geometry.US_Length, 6);
                Assert.Equal(root10 * (5 - 1.3 * (10.0 / 3) / 6), culvert.Geometry.DS_Length, 6);
                Assert.Equal(culvert.Geometry.US_Length + culvert.Geometry.DS_Length, culvert.Geometry.TotalLength, 9);
                Assert.Equal(Math.Atan(1.0 / 3) * 180 / Math.PI, culvert.Geometry.Skew, 6);
                Assert.Equal(4, culvert.Components.FinalCulvert.Count);
            });
        }
    }
}
