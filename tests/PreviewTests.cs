/*
 * Checks the culvert window's preview panel. The model button widens the client area to 1410 and
 * narrows it back to 1020. The sketch redraws when the cell count or the culvert type changes.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace CulvertBuilder.Tests
{
    public class PreviewTests
    {
        /// <summary>
        /// Counts non-white pixels on every second column and row of the rendered picture, a
        /// quarter sample that is enough to tell two sketches apart.
        /// </summary>
        private static int Drawn(PictureBox picture)
        {
            using (var bitmap = new Bitmap(picture.Width, picture.Height))
            {
                picture.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                int count = 0;
                for (int x = 0; x < bitmap.Width; x += 2)
                    for (int y = 0; y < bitmap.Height; y += 2)
                        if (bitmap.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) count++;
                return count;
            }
        }

        [Fact]
        public void ModelOpensThePanelWhoseSketchFollowsTheBoxes()
        {
            Host.Run(() =>
            {
                Host.NewDrawing();
                var gui = Host.CulvertWindow();
                var picture = Host.Field<PictureBox>(gui, "previewPicture");
                Host.Click(gui, "modelButton");
                Assert.Equal(1410, gui.ClientSize.Width);

                int box = Drawn(picture);
                Assert.True(box > 0);
                Host.Type(gui, "cellCountBox", "3");
                Assert.NotEqual(box, Drawn(picture));
                Host.Type(gui, "cellCountBox", "three");
                // "three" does not parse, so the sketch matches the one drawn before any cell
                // count was typed.
                Assert.Equal(box, Drawn(picture));
                Host.Field<RadioButton>(gui, "pipeRadio").Checked = true;
                // Switching to a pipe changes the sketch even with the box count unchanged.
                Assert.NotEqual(box, Drawn(picture));

                Host.Click(gui, "modelButton");
                Assert.Equal(1020, gui.ClientSize.Width);
            });
        }
    }
}
