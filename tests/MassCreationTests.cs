/*
 * Drives the mass culvert form through the test host. A trial drawing gets only the Enterprise
 * message from the ribbon handler and no form. A form created directly takes three size boxes,
 * road lines and four centre lines, then builds one solid for each centre line that crosses the
 * road and lists the centre line that misses it. Each batch of Host.Answer replies is given before
 * the click that prompts for it.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CulvertBuilder.Tests
{
    /// <summary>
    /// Behind the Enterprise check the mass creation form is created directly, as its ribbon
    /// handler does once the check has passed. The road is the one of AutomaticPreparationTests.
    /// </summary>
    public class MassCreationTests
    {
        [Fact]
        public void TrialIsToldThatMassCreationNeedsEnterprise()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                // With a fresh drawing in the trial state, the handler shows a message and leaves
                // no MultiGUI open.
                new MultiRelayCommandHandler().Execute(null);
                // Pump gives the UI loop time, so the message reaches Host.Messages before the
                // asserts run.
                Host.Pump(300);
                Assert.Contains(Host.Messages, m => m.StartsWith("Mass Culvert Creation requires an Enterprise license."));
                Assert.Null(Host.Open<MultiGUI>());
            });
        }

        [Fact]
        public void OneCulvertPerCentreLineAndAMissedRoadIsReported()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                // The road is an alignment along y = 0 from x = -100 to 100, with edge lines at y
                // = ±5 and ±15 at slightly different elevations.
                Host.Answer(Host.Alignment(doc, -100, 0, 100, 0), Host.Line(doc, -100, 5, 105, 100, 5, 105), Host.Line(doc, -100, -5, 105, 100, -5, 105),
                    Host.Line(doc, -100, 15, 100, 100, 15, 100), Host.Line(doc, -100, -15, 99, 100, -15, 99));
                var form = new MultiGUI();
                form.Show();
                // Every box lies uncovered: the control at its centre is the box itself.
                foreach (var box in Host.Controls<TextBox>(form))
                    Assert.Same(box, form.GetChildAtPoint(new System.Drawing.Point(box.Left + box.Width / 2, box.Top + box.Height / 2)));
                Host.Type(form, "cellsBox", "2");
                Host.Type(form, "spanBox", "2.5");
                Host.Type(form, "riseBox", "1.8");
                Host.Controls<Button>(form).Single(b => b.Text == "Pick road lines").PerformClick();
                // Centre lines cross the road from y = -30 to 30 at x = -40, 0, 200 and 40. The
                // one at x = 200 lies past the road's ends at x = ±100, so it takes the third
                // result row, and x = 40 becomes Culvert_03.
                Host.Answer(Host.Line(doc, -40, -30, 0, -40, 30, 0), Host.Line(doc, 0, -30, 0, 0, 30, 0),
                    Host.Line(doc, 200, -30, 0, 200, 30, 0), Host.Line(doc, 40, -30, 0, 40, 30, 0), "");
                Host.Controls<Button>(form).Single(b => b.Text == "Add centre lines").PerformClick();
                Host.Controls<Button>(form).Single(b => b.Text == "Create").PerformClick();

                var results = Host.Controls<ListBox>(form).Single().Items.Cast<string>().ToList();
                Assert.Equal(new[] { "Culvert_01", "Culvert_02" }, results.Take(2));
                Assert.StartsWith("Centre line", results[2]);
                Assert.Equal("Culvert_03", results[3]);
                // Three solids, one per crossing; the missed centre line adds none.
                Assert.Equal(3, Host.Entities(doc).OfType<Solid3d>().Count());
                form.Close();

                // Cmd_ReadCulvertXData is answered with the first solid's handle, and its dump
                // must hold each typed size on a line of its own.
                Host.Answer(Host.Entities(doc).OfType<Solid3d>().First().Handle.ToString());
                Execute.Cmd_ReadCulvertXData();
                foreach (string saved in new[] { "Cells=2", "Width=2.5", "Rise=1.8" })
                    Assert.Contains("\n" + saved + "\n", Host.Output.ToString());

                // Culverts made in bulk also appear in the single culvert window's created list.
                Assert.Equal(new object[] { "Culvert_01", "Culvert_02", "Culvert_03" }, Host.CulvertWindow().CreatedCulvertsList.Items.Cast<object>());
            });
        }
    }
}
