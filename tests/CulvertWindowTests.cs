/*
 * Drives the culvert window through Host on the shared UI thread. Each test opens a fresh drawing,
 * opens the window as the command does, fills its text boxes and clicks its buttons by field name,
 * then checks the list box, the entities in model space and the message box texts that Host
 * collected. Centre lines reach the pick button through queued prompt answers, so an answer must
 * be queued before each pick click. Tests that look for message boxes pump the loop for 300 ms
 * first, since Host reads open boxes only on its 100 ms timer tick.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CulvertBuilder.Tests
{
    /// <summary>The culvert window's create path, as the CulvertBuilder command opens it, under the Trial.</summary>
    public class CulvertWindowTests
    {
        /// <summary>
        /// Layer name the drawn culvert entities are filtered by, compared as it stands.
        /// </summary>
        private const string CulvertLayer = "325717152";

        [Fact]
        public void ManualBoxCulvertIsDrawnLabelledSavedAndListed()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var gui = Host.CulvertWindow();
                Host.BoxCulvert(gui, doc, "C1", 0);

                Assert.Equal(new object[] { "C1" }, gui.CreatedCulvertsList.Items.Cast<object>());
                var drawn = Host.Entities(doc).Where(e => e.Layer == CulvertLayer).ToList();
                Assert.Single(drawn.OfType<Solid3d>());
                Assert.Single(drawn.OfType<MLeader>());
                // The centre line runs along +Y through (0,20), the middle of its 40: the arrows
                // sit on it at 20 ± (length 20 / 2 + 10), pointing along +Y.
                var arrows = drawn.OfType<Polyline>().Select(a => a.GeometricExtents).OrderBy(e => e.MinPoint.Y).ToList();
                // The three minimum Y values are 0, 20 and 40, each less 0.75, so a third arrow
                // sits at the middle besides the two at 20 ± 20.
                Assert.Equal(new[] { -0.75, 19.25, 39.25 }, arrows.Select(e => e.MinPoint.Y).ToArray());
                // Every arrow's X centre must be 0, the centre line's X, to nine places.
                Assert.All(arrows, e => Assert.Equal(0, (e.MinPoint.X + e.MaxPoint.X) / 2, 9));
                // The barrel, headwalls and wing walls are symmetric about the culvert's centre.
                Extents3d body = drawn.OfType<Solid3d>().Single().GeometricExtents;
                // The solid's Y centre 20 is the midpoint of the centre line's 0 to 40.
                Assert.Equal(20, (body.MinPoint.Y + body.MaxPoint.Y) / 2, 9);
                Assert.Equal(0, (body.MinPoint.X + body.MaxPoint.X) / 2, 9);

                // The reopened window is a new form, so C1 must still be found after the first
                // form has closed.
                gui.Close();
                Assert.Equal(new object[] { "C1" }, Host.CulvertWindow().CreatedCulvertsList.Items.Cast<object>());
            });
        }

        [Fact]
        public void PipeCulvertTakesItsDiameterInMillimetres()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var gui = Host.CulvertWindow();
                Host.Answer(Host.Line(doc, 0, 0, 0, 0, 40, 0));
                Host.Click(gui, "pickCenterLineButton");
                // With the pipe option on, no span or rise is typed; only the diameter box gives
                // the size.
                Host.Field<System.Windows.Forms.RadioButton>(gui, "pipeRadio").Checked = true;
                Host.Type(gui, "nameBox", "P1");
                Host.Type(gui, "cellCountBox", "2");
                Host.Type(gui, "diameterBox", "1000");
                Host.Type(gui, "lengthBox", "20");
                Host.Type(gui, "dsInvertBox", "99");
                Host.Type(gui, "usInvertBox", "100");
                Host.Click(gui, "createButton");

                Assert.Equal(new object[] { "P1" }, gui.CreatedCulvertsList.Items.Cast<object>());
                var leader = Host.Entities(doc).OfType<MLeader>().Single();
                // The cell count 2 and the typed 1000 appear unscaled as "2 x D1000".
                Assert.Contains("size: 2 x D1000", leader.MText.Text);
                Assert.Contains("diameter: 1000", leader.MText.Text);
            });
        }

        [Fact]
        public void SecondRunBringsTheWindowForwardAndClosingTheDrawingClosesIt()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var gui = Host.CulvertWindow();
                // A second command run must return the same form, not open another.
                Assert.Same(gui, Host.CulvertWindow());
                doc.CloseAndDiscard();
                // Discarding the drawing must dispose the window, so Open finds no live GUI
                // afterwards.
                Assert.True(gui.IsDisposed);
                Assert.Null(Host.Open<GUI>());
            });
        }

        [Fact]
        public void FieldErrorsStopTheBuildWithTheirMessage()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var gui = Host.CulvertWindow();
                // The name box starts blank, and Build starts enabled.
                Host.Click(gui, "createButton");
                Host.Pump(300);
                // The message text is compared exactly as it stands.
                Assert.Contains("325724032: a value is required.", Host.Messages);

                // A non-numeric cell count must stop the build before anything is listed or drawn.
                Host.BoxCulvert(gui, doc, "C1", 0, cells: "abc");
                Host.Pump(300);
                Assert.Contains("325723945: \"abc\" is not a valid number.", Host.Messages);
                Assert.Empty(gui.CreatedCulvertsList.Items);
                Assert.Empty(Host.Entities(doc).OfType<Solid3d>());

                // After a build, a pipe with a blank name is refused as a box is.
                Host.BoxCulvert(gui, doc, "C1", 0);
                // Cleared so that the checks below see only the pipe attempt's messages.
                Host.Messages.Clear();
                // The new centre line is at x = 30, apart from C1's at x = 0.
                Host.Answer(Host.Line(doc, 30, 0, 0, 30, 40, 0));
                Host.Click(gui, "pickCenterLineButton");
                Host.Field<System.Windows.Forms.RadioButton>(gui, "pipeRadio").Checked = true;
                Host.Type(gui, "nameBox", "");
                Host.Click(gui, "createButton");
                Host.Pump(300);
                Assert.Contains("325724032: a value is required.", Host.Messages);
                // C1 alone is still listed and its one solid is the only one, so the refused pipe
                // added nothing.
                Assert.Equal(new object[] { "C1" }, gui.CreatedCulvertsList.Items.Cast<object>());
                Assert.Single(Host.Entities(doc).OfType<Solid3d>());
            });
        }

        [Fact]
        public void TrialRefusesAFourthCulvert()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                var gui = Host.CulvertWindow();
                // Four centre lines at x = 20, 40, 60 and 80, each queued before its own build.
                for (int i = 1; i <= 4; i++)
                    Host.BoxCulvert(gui, doc, "C" + i, 20 * i);
                Host.Pump(300);

                Assert.Equal(3, gui.CreatedCulvertsList.Items.Count);
                // The refusal text is compared exactly as it stands.
                Assert.Contains("3257152323325715307", Host.Messages);
                Assert.Equal(3, Host.Entities(doc).OfType<Solid3d>().Count());

                // Change Parameters on a listed culvert meets the same limit and changes nothing.
                Host.Messages.Clear();
                // Snapshot of every handle in model space, in order, before the refused rebuild.
                var handles = Host.Entities(doc).Select(e => e.Handle.ToString()).ToList();
                // The lock box is checked before C1 is selected, as in the other Change Parameters
                // test.
                Host.Field<System.Windows.Forms.CheckBox>(gui, "lockCheck").Checked = true;
                gui.CreatedCulvertsList.SelectedItem = "C1";
                Host.Type(gui, "cellCountBox", "3");
                Host.Click(gui, "changeParametersButton");
                Host.Pump(300);
                Assert.Contains("3257152323325715307", Host.Messages);
                // The same handles in the same order mean nothing was erased or added.
                Assert.Equal(handles, Host.Entities(doc).Select(e => e.Handle.ToString()));
            });
        }
    }
}
