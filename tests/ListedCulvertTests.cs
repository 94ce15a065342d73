/*
 * Builds two manual box culverts, C1 at x = 0 and C2 at x = 30, in a fresh drawing, then works on
 * them through the window: loading and rebuilding one from the list, deleting checked ones,
 * dropping one whose solid is erased, placing the output table, reading data back from an entity,
 * and handling an unknown name and a cancelled pick. All of it runs on Host's UI thread, with
 * prompts answered from Host's queue.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CulvertBuilder.Tests
{
    /// <summary>Editing, deleting, tabulating and reading back culverts made in the window.</summary>
    public class ListedCulvertTests
    {
        /// <summary>
        /// Returns the open window; the drawing comes back through the out parameter.
        /// </summary>
        private static GUI TwoCulverts(out Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            doc = Host.NewDrawing();
            var gui = Host.CulvertWindow();
            Host.BoxCulvert(gui, doc, "C1", 0);
            Host.BoxCulvert(gui, doc, "C2", 30);
            return gui;
        }

        [Fact]
        public void SelectedCulvertLoadsAndChangeParametersRebuildsItUnderItsName()
        {
            Host.Run(() =>
            {
                var gui = TwoCulverts(out var doc);
                // Leaving out layer 0, where the centre lines lie, keeps the two culverts' solids,
                // arrows and leaders: 2 × (1 + 3 + 1) = 10 handles.
                var oldHandles = Host.Entities(doc).Where(e => e.Layer != "0").Select(e => e.Handle.ToString()).ToList();
                // The lock box is checked before C1 is selected.
                Host.Field<CheckBox>(gui, "lockCheck").Checked = true;
                gui.CreatedCulvertsList.SelectedItem = "C1";

                Assert.Equal("C1", Host.Field<TextBox>(gui, "nameBox").Text);
                Assert.Equal("2", Host.Field<TextBox>(gui, "cellCountBox").Text);
                // Loaded values come back formatted to three decimals.
                Assert.Equal("20.000", Host.Field<TextBox>(gui, "lengthBox").Text);
                Assert.Equal("99.000", Host.Field<TextBox>(gui, "dsInvertBox").Text);
                // The label text is compared exactly as it stands.
                Assert.Equal("325715530325715568", Host.Field<Label>(gui, "centerLineStatusLabel").Text);

                Host.Type(gui, "cellCountBox", "3");
                Host.Click(gui, "changeParametersButton");

                var entities = Host.Entities(doc);
                // C1 keeps its name and its place before C2 after the rebuild.
                Assert.Equal(new object[] { "C1", "C2" }, gui.CreatedCulvertsList.Items.Cast<object>());
                Assert.Equal(2, entities.OfType<Solid3d>().Count());
                Assert.Equal(2, entities.OfType<MLeader>().Count());
                // Span 3 and rise 1.5 show in millimetres, now with three cells.
                Assert.Contains(entities.OfType<MLeader>(), l => l.MText.Text.Contains("size: 3 x 3000 x 1500"));
                // C1's old solid, arrows and leader are gone; C2's stay.
                Assert.Equal(5, oldHandles.Intersect(entities.Select(e => e.Handle.ToString())).Count());
            });
        }

        [Fact]
        public void CheckedCulvertsAreDeletedWithEverythingTheyDrew()
        {
            Host.Run(() =>
            {
                var gui = TwoCulverts(out var doc);
                Host.Click(gui, "checkAllButton");
                // Check All first, so that Delete Checked takes both culverts.
                Host.Click(gui, "deleteCheckedButton");

                Assert.Empty(gui.CreatedCulvertsList.Items);
                // Only the two picked centre lines are left in model space.
                Assert.Equal(new[] { "Line", "Line" }, Host.Entities(doc).Select(e => e.GetType().Name));
            });
        }

        [Fact]
        public void ErasingACulvertsSolidDropsItFromTheListAfterTheRefresh()
        {
            Host.Run(() =>
            {
                var gui = TwoCulverts(out var doc);
                Solid3d solid = Host.Entities(doc).OfType<Solid3d>().First();
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Erased through a transaction outside the window, so the window learns of it
                    // only on its refresh.
                    tr.GetObject(solid.ObjectId, OpenMode.ForWrite).Erase(true);
                    tr.Commit();
                }
                // Pumping lets the refresh run; C1's solid, drawn first, is the one erased.
                Host.Pump(600);

                Assert.Equal(new object[] { "C2" }, gui.CreatedCulvertsList.Items.Cast<object>());
            });
        }

        [Fact]
        public void OutputTableListsTheCulvertsWithTheDefaultColumnsAtThePickedPoint()
        {
            Host.Run(() =>
            {
                var gui = TwoCulverts(out var doc);
                // The point is queued as the answer to the table's insertion prompt.
                Host.Answer("100,50");
                Host.Click(gui, "tableButton");

                Table table = Host.Entities(doc).OfType<Table>().Single();
                Assert.Equal(new Autodesk.AutoCAD.Geometry.Point3d(100, 50, 0).ToString(), table.Position.ToString());
                // A header row plus one row per culvert.
                Assert.Equal(3, table.NumRows);
                Assert.Equal(new[] { "name", "size", "width", "height", "length" },
                    Enumerable.Range(0, 5).Select(c => table.Cells[0, c].TextString));
                // Width 3000 and height 1500 come from span 3 and rise 1.5; length 20 is shown
                // without decimals.
                Assert.Equal(new[] { "C1", "2 x 3000 x 1500", "3000", "1500", "20" },
                    Enumerable.Range(0, 5).Select(c => table.Cells[1, c].TextString));
                // 6.8 m wide and 2.1 m high, less two 3 x 1.5 cells with 0.15 x 0.15 chamfers.
                int area = Enumerable.Range(0, table.NumColumns).Single(c => table.Cells[0, c].TextString == "concretearea");
                // 6.8 × 2.1 = 14.28, less the cells' 2 × 4.5 = 9 gives 5.28; eight chamfer
                // triangles of 0.5 × 0.15 × 0.15 = 0.01125, four per cell, add 0.09, giving 5.37.
                Assert.Equal("5.37", table.Cells[1, area].TextString);
            });
        }

        [Fact]
        public void ReadCulvertXDataPrintsTheCulvertsDataOrSaysItIsNone()
        {
            Host.Run(() =>
            {
                var gui = TwoCulverts(out var doc);
                // The window is closed, so the read command works on the drawing alone.
                gui.Close();
                // The first polyline in model space is one of C1's arrows.
                var arrow = Host.Entities(doc).OfType<Polyline>().First();
                var line = Host.Entities(doc).OfType<Line>().First();
                Host.Answer(arrow.Handle.ToString());
                Execute.Cmd_ReadCulvertXData();
                Assert.Contains("\nCulvert Name=C1\n", Host.Output.ToString());
                Assert.Contains("\nCells=2\n", Host.Output.ToString());

                Host.Answer(line.Handle.ToString());
                Execute.Cmd_ReadCulvertXData();
                // A plain centre line carries no culvert data.
                Assert.Contains("not a culvert", Host.Output.ToString());
            });
        }

        [Fact]
        public void DeletedCulvertsNameAndCancelledPickLeaveTheWindowAsItWas()
        {
            Host.Run(() =>
            {
                var gui = TwoCulverts(out var doc);
                // C9 was never built, so loading it must find no saved data and say so.
                Host.Call(gui, "LoadCulvertIntoGui", "C9", true);
                Host.Pump(300);
                Assert.Contains("No saved data was found for C9.", Host.Messages);

                Host.Answer(Host.Line(doc, 50, 0, 0, 50, 40, 0));
                Host.Click(gui, "pickCenterLineButton");
                // The line from the first, answered pick.
                var picked = Host.Field<Culvert>(gui, "culvert").Entities.CulvertCenterLine;
                // An empty answer ends the second pick without a line.
                Host.Answer("");
                Host.Click(gui, "pickCenterLineButton");
                Host.Pump(300);
                Assert.Contains("325715891", Host.Messages);
                // The window must keep the first picked line after the cancelled pick.
                Assert.Same(picked, Host.Field<Culvert>(gui, "culvert").Entities.CulvertCenterLine);
            });
        }
    }
}
