using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CulvertBuilder.Tests
{
    public class CulvertWindowTests
    {
        private const string CulvertLayer = "325717152";

        [Fact]
        public void ManualBoxCulvertIsDrawnLabelledSavedAndListed()
        {
            Host.Run(() =>
            {
                var doc = Host.NewDrawing();
                string centreLine = Host.Line(doc, 0, 0, 0, 0, 40, 0);
                new Execute().CulvertCreation();
                var gui = Host.Open<GUI>();
                Host.Answer(centreLine);
                Host.Click(gui, "pickButton1");
                Host.Type(gui, "nameBox", "C1");
                Host.Type(gui, "cellCountBox", "2");
                Host.Type(gui, "boxHeightText", "3");
                Host.Type(gui, "boxWidthBox", "1.5");
                Host.Type(gui, "bevelText", "20");
                Host.Type(gui, "bottomLevelBox", "99");
                Host.Type(gui, "sideSlopeText", "100");
                Host.Click(gui, "createButton");

                Assert.Equal(new object[] { "C1" }, gui.CreatedCulvertsList.Items.Cast<object>());
                var drawn = Host.Entities(doc).Where(e => e.Layer == CulvertLayer).ToList();
                Assert.Single(drawn.OfType<Solid3d>());
                Assert.Equal(3, drawn.OfType<Polyline>().Count());
                Assert.Single(drawn.OfType<MLeader>());
                gui.Close();
            });
        }
    }
}
