/*
 * The culvert window's remaining parts: loading a saved culvert into the boxes and labels,
 * rebuilding it under its name, checking list items by click, and the preview panel that sketches
 * the culvert in the boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace CulvertBuilder
{
    public partial class GUI : Form
    {
        /// <summary>
        /// Fills a new culvert and the controls from the named culvert's saved metadata, with its
        /// picked entities resolved from their handles. Automatic preparation is kept only when
        /// the licence allows it. A missing record is reported only when the user asked for it.
        /// </summary>
        private void LoadCulvertIntoGui(string culvertName, bool userInitiated)
        {
            Culvert loaded;
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                Dictionary<string, string> metadata = LoadandSave.GetEntitiesWithXRecord(culvertName, tr).Select(e => e.Data).FirstOrDefault();
                if (metadata == null)
                {
                    if (userInitiated)
                        MessageBox.Show("No saved data was found for " + culvertName + ".", "Culvert Builder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                loaded = CulvertHelpers.CreateCulvertFromMetadata(metadata);
                Entity Picked(string key) => OpenEntityOrNull(ParseObjectId(GetStringOrDefault(metadata, key, null), database), tr, key);
                loaded.Entities.Alignment = OpenAlignmentOrNull(ParseObjectId(GetStringOrDefault(metadata, "Alignment", null), database), tr, "Alignment");
                loaded.Entities.CulvertCenterLine = Picked("CenterLine");
                loaded.Entities.RoadEdge1 = Picked("EdgeLine_Right");
                loaded.Entities.RoadEdge2 = Picked("EdgeLine_Left");
                loaded.Entities.Daylight1 = Picked("Daylight_Right");
                loaded.Entities.Daylight2 = Picked("Daylight_Left");
                tr.Commit();
            }

            bool wasInitialized = isInitialized;
            isInitialized = true;
            try
            {
                culvert = loaded;
                bool box = loaded.Type == Culvert.CulvertType.Box;
                boxRadio.Checked = box;
                pipeRadio.Checked = !box;
                advancedPrepRadio.Checked = loaded.PrepMode == Culvert.PreparationMode.Automatic && advancedPrepRadio.Enabled;
                basicPrepRadio.Checked = !advancedPrepRadio.Checked;
                upstreamCheck.Checked = loaded.US_Connection;
                downstreamCheck.Checked = loaded.DS_Connection;
                chamfersCheck.Checked = box && loaded.Chamfers;
                continuousCheck.Checked = loaded.Continous;
                nameBox.Text = loaded.Name;
                commentBox.Text = loaded.Comment;

                cellCountBox.Text = loaded.Geometry.Cells.ToString(CultureInfo.InvariantCulture);
                spanBox.Text = box ? FormatInvariant(loaded.Geometry.Width) : string.Empty;
                riseBox.Text = box ? FormatInvariant(loaded.Geometry.Rise) : string.Empty;
                diameterBox.Text = box ? string.Empty : FormatInvariant(loaded.Geometry.Diameter * 1000.0);
                var boxValues = new (TextBox Box, double Value)[]
                {
                    (sideWallBox, loaded.Thickness.Tw_ext), (cellGapBox, loaded.Thickness.Tw_int),
                    (topSlabBox, loaded.Thickness.Ts_top), (bottomSlabBox, loaded.Thickness.Ts_bottom),
                    (pipeWallBox, loaded.Thickness.Ts_pipe), (pipeGapBox, loaded.Thickness.Gap_int),
                    (dsRightWallAngleBox, loaded.Wall.DSRightWallAngle), (dsLeftWallAngleBox, loaded.Wall.DSLeftWallAngle),
                    (usRightWallAngleBox, loaded.Wall.USRightWallAngle), (usLeftWallAngleBox, loaded.Wall.USLeftWallAngle),
                    (dsRightWallLengthBox, loaded.Wall.DSRightWallLength), (dsLeftWallLengthBox, loaded.Wall.DSLeftWallLength),
                    (usRightWallLengthBox, loaded.Wall.USRightWallLength), (usLeftWallLengthBox, loaded.Wall.USLeftWallLength),
                    (headwallThicknessBox, loaded.Thickness.Ts_head), (headwallHeightBox, loaded.Thickness.H_head),
                    (keyDepthBox, loaded.Thickness.KeyDepth), (floorThicknessBox, loaded.Thickness.Ts_floor),
                    (wingWallThicknessBox, loaded.Thickness.Tw_wall), (outerGapBox, loaded.Thickness.Gap_ext),
                    (lengthBox, loaded.Geometry.TotalLength), (dsInvertBox, loaded.Elevation.DSIL),
                    (usInvertBox, loaded.Elevation.USIL), (skewBox, loaded.Geometry.Skew)
                };
                foreach (var (input, value) in boxValues)
                    input.Text = FormatInvariant(value);
            }
            finally
            {
                isInitialized = wasInitialized;
            }
            RefreshStatusLabels();
        }

        /// <summary>
        /// Change Parameters: rebuilds the culvert selected in edit mode from the boxes, under its
        /// listed name, through the create path, which replaces a listed culvert of that name.
        /// </summary>
        private void SaveSelectedCulvert(object sender, EventArgs e)
        {
            string name = CreatedCulvertsList.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(name)) return;
            nameBox.Text = name;
            CreateCulvertClicked(sender, e);
        }

        /// <summary>
        /// Outside edit mode the list selects nothing, so a click checks or unchecks the item
        /// under the mouse.
        /// </summary>
        private void ToggleClickedItem(object sender, MouseEventArgs e)
        {
            if (lockCheck.Checked) return;
            int index = CreatedCulvertsList.IndexFromPoint(e.Location);
            if (index >= 0)
                CreatedCulvertsList.SetItemChecked(index, !CreatedCulvertsList.GetItemChecked(index));
        }

        /// <summary>
        /// The preview draws from the boxes and redraws as they change; the Model button opens
        /// and closes its panel.
        /// </summary>
        private void WireUpEvents()
        {
            previewPicture.Paint += OnPreviewPaint;
            foreach (TextBox box in EnumerateTextBoxes(this))
                box.TextChanged += (sender, e) => previewPicture.Invalidate();
            boxRadio.CheckedChanged += (sender, e) => previewPicture.Invalidate();
            modelButton.Click += OnModelButtonClick;
        }

        /// <summary>
        /// The picture is split into equal bands: the pipes' cross-section (pipes only), the long
        /// section and the plan.
        /// </summary>
        private void OnPreviewPaint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var dimensionFont = new Font("Calibri", 7.5f))
            using (var labelFont = new Font("Calibri", 7f))
            {
                var sketches = new List<Action<RectangleF>>();
                if (pipeRadio.Checked)
                    sketches.Add(band => DrawCircularCulverts(e.Graphics, band, dimensionFont));
                sketches.Add(band => DrawLongSection(e.Graphics, band, dimensionFont, labelFont));
                sketches.Add(band => DrawCulvertPlan(e.Graphics, band, dimensionFont, labelFont));
                float height = previewPicture.ClientSize.Height / (float)sketches.Count;
                for (int i = 0; i < sketches.Count; i++)
                    sketches[i](new RectangleF(0, i * height, previewPicture.ClientSize.Width, height));
            }
        }

        /// <summary>
        /// The details panel lies right of the window's designed width; showing it widens the
        /// window to take it in.
        /// </summary>
        private void ToggleDetailsPanel()
        {
            hasPreview = !hasPreview;
            ClientSize = new Size(hasPreview ? detailsGroup.Right + 10 : detailsGroup.Left - 10, ClientSize.Height);
            previewPicture.Invalidate();
        }

        /// <summary>The box as a number (invariant, else current culture), or the fallback.</summary>
        private static double ReadDouble(TextBox box, double fallback)
        {
            string text = box?.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return fallback;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return value;
            return fallback;
        }
    }
}
