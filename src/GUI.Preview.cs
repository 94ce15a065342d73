/*
 * Renders culvert sketches into a supplied rectangle with GDI+: pipes in cross-section, the barrel
 * in long section with headwalls and levels, and the barrel in plan with four wing walls. Each
 * drawing method reads its dimensions from the form's input controls through ReadDouble. It then
 * fits the model extent into the rectangle with one scale, fills and outlines the shapes in grey,
 * and labels them through DrawDimensionLine. The long section keeps its mapping in a ScaleContext
 * and the plan in a CanvasContext, each passed by reference to the coordinate helpers. Each method
 * returns without drawing when a size or scale comes out zero or negative.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CulvertBuilder;

public partial class GUI : Form {
    // Dispose the designer components collection
    protected override void Dispose(bool disposing) {
        // The components are released only on the managed path (disposing true) and only if the
        // designer created any; the base call runs in both cases.
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Draws count pipes side by side in cross-section, each as a grey ring of the given wall
    /// thickness around a white bore. It adds an overall width dimension below, a bore dimension to
    /// the left of the first pipe and a wall label to its right.
    /// </summary>
    private void DrawCircularCulverts(Graphics g, RectangleF bounds, Font font) {
        int count = Math.Max(1, (int)ReadDouble(cellCountBox, 1));
        // The diameter is entered in millimetres and converted to metres, so 1000 becomes 1.0;
        // wall and gap are used directly in metres.
        var diameter = ReadDouble(diameterBox, 1000) / 1000.0;
        double wall = ReadDouble(pipeWallBox, 0.1);
        double gap = ReadDouble(pipeGapBox, 0.3);
        if (diameter <= 0)
            return;

        var outerRadius = diameter / 2.0 + wall;
        var outerDiameter = 2.0 * outerRadius;
        // With two pipes of 1.0 m bore, a 0.1 m wall and a 0.3 m gap: outerRadius 0.6,
        // outerDiameter 1.2, totalWidth 2 × 1.2 + 0.3 = 2.7 m.
        var totalWidth = count * outerDiameter + Math.Max(0, count - 1) * gap;
        var totalHeight = outerDiameter;
        if (totalWidth <= 0.0)
            return;

        // A 14 px margin on each side leaves width − 28 and height − 28. The smaller of the two
        // fits keeps circles round: a 300 × 200 rectangle gives min(272 / 2.7, 172 / 1.2) ≈ 100.7
        // px per metre.
        var scale = (float)Math.Min((bounds.Width - 28f) / totalWidth, (bounds.Height - 28f) / totalHeight);
        if (scale <= 0f)
            return;

        var left = bounds.X + 14f + (bounds.Width - 28f - (float)totalWidth * scale) / 2f;
        // The top offset is 4 px rather than 14, so the pipes sit higher and leave room underneath
        // for the width dimension drawn at bottom + 3.
        var top = bounds.Y + 4f + (bounds.Height - 28f - (float)totalHeight * scale) / 2f;
        var drawnWidth = (float)totalWidth * scale;
        using (var b = new SolidBrush(Color.FromArgb(210, 210, 210))) {
            using var pen = new Pen(Color.FromArgb(80, 80, 80), 1.5f);
            for (var i = 0; i < count; i++) {
                // Each pipe is offset by i whole outer diameters plus gaps, then by its own outer
                // radius; in the example the second centre lies 1.2 + 0.3 + 0.6 = 2.1 m from the
                // left edge.
                var centerX = left + (float)(i * (outerDiameter + gap) + outerRadius) * scale;
                var centerY = top + (float)outerRadius * scale;
                var outer = (float)outerRadius * scale;
                var inner = (float)(diameter / 2.0) * scale;
                g.FillEllipse(b, centerX - outer, centerY - outer, 2f * outer, 2f * outer);
                g.DrawEllipse(pen, centerX - outer, centerY - outer, 2f * outer, 2f * outer);
                // The ring comes from painting the outer disc grey and then painting the bore
                // white over it, so the fill order matters.
                g.FillEllipse(Brushes.White, centerX - inner, centerY - inner, 2f * inner, 2f * inner);
                g.DrawEllipse(Pens.Gray, centerX - inner, centerY - inner, 2f * inner, 2f * inner);
            }
        }

        var bottom = top + (float)outerDiameter * scale;
        var firstX = left + (float)outerRadius * scale;
        var firstY = top + (float)outerRadius * scale;
        var firstOuter = (float)outerRadius * scale;
        var firstInner = (float)(diameter / 2.0) * scale;
        DrawDimensionLine(g, font, totalWidth.ToString(LocalizedStrings.cm(325717821)) + LocalizedStrings.cm(325715085), left,
            bottom + 3f, left + drawnWidth, bottom + 3f, true);
        // The vertical bore dimension sits 26 px left of the first pipe's outer edge and spans its
        // inner diameter, with the value shown back in millimetres.
        DrawDimensionLine(g, font,
            LocalizedStrings.cm(325718918) + (diameter * 1000.0).ToString(LocalizedStrings.cm(325718926)) +
            LocalizedStrings.cm(325718936), firstX - firstOuter - 28f + 2f, firstY - firstInner,
            firstX - firstOuter - 28f + 2f, firstY + firstInner, false);
        var sizeF = g.MeasureString(LocalizedStrings.cm(325719011) + wall.ToString(LocalizedStrings.cm(325717821)), font);
        g.DrawString(LocalizedStrings.cm(325719011) + wall.ToString(LocalizedStrings.cm(325717821)), font, Brushes.DimGray,
            firstX + firstOuter + 3f, firstY - sizeF.Height / 2f);
    }

    /// <summary>
    /// Draws the long section: the barrel as a sloped band from the upstream level at x = 0 to the
    /// downstream level at x = length, with a headwall at each end. It adds a dashed road line, the
    /// two invert labels, a length dimension and four level grid lines.
    /// </summary>
    private void DrawLongSection(Graphics g, RectangleF bounds, Font font, Font labelFont) {
        var length = ReadDouble(lengthBox, 40);
        var upstreamLevel = ReadDouble(usInvertBox, 100);
        var downstreamLevel = ReadDouble(dsInvertBox, 100.2);
        // For a box, the section height is riseBox plus topSlabBox plus bottomSlabBox.
        // For pipes, it is the outer diameter, the bore in millimetres converted to metres plus
        // two walls.
        var sectionHeight = boxRadio.Checked
            ? ReadDouble(riseBox, 1) + ReadDouble(topSlabBox, 0.2) + ReadDouble(bottomSlabBox, 0.2)
            : ReadDouble(diameterBox, 1000) / 1000.0 + 2.0 * ReadDouble(pipeWallBox, 0.1);
        var headHeight = ReadDouble(headwallHeightBox, 0.5);
        var scale = default(ScaleContext);
        var headThickness = ReadDouble(headwallThicknessBox, 0.3);
        if (length <= 0.0 || sectionHeight <= 0.0)
            return;

        // The vertical window starts 0.3 m below the lower invert and ends 0.5 m above the higher
        // headwall top. With levels 100 and 100.2, a section height of 1.4 and headHeight 0.5, it
        // starts at 99.7 and spans 100.2 + 1.4 + 0.5 + 0.5 − 99.7 = 2.9 m.
        scale.sourceY = Math.Min(upstreamLevel, downstreamLevel) - 0.3;
        var range = Math.Max(upstreamLevel, downstreamLevel) + sectionHeight + headHeight + 0.5 - scale.sourceY;
        if (range <= 0.0)
            range = 1.0;

        // The 42 px left margin keeps clear the column where grid level labels are written at m.X;
        // the 14 px bottom margin holds the length dimension.
        var w = bounds.Width - 42f;
        var h = bounds.Height - 14f;
        // Horizontal and vertical scales are set independently, so the long section is stretched
        // to fill the rectangle rather than kept true to proportion.
        scale.scaleX = w / (float)length;
        scale.scaleY = h / (float)range;
        scale.offsetX = bounds.X + 42f;
        scale.originY = bounds.Y + bounds.Height - 14f;
        using var b = new SolidBrush(Color.FromArgb(210, 210, 210));
        using var pen = new Pen(Color.FromArgb(80, 80, 80), 1.5f);
        // The corners run top-upstream, top-downstream, bottom-downstream, bottom-upstream, so the
        // polygon outlines the barrel between the two invert levels.
        var poly = new[]
        {
            new PointF(MapToScreenX(0.0, ref scale), MapToScreenY(upstreamLevel + sectionHeight, ref scale)),
            new PointF(MapToScreenX(length, ref scale), MapToScreenY(downstreamLevel + sectionHeight, ref scale)),
            new PointF(MapToScreenX(length, ref scale), MapToScreenY(downstreamLevel, ref scale)),
            new PointF(MapToScreenX(0.0, ref scale), MapToScreenY(upstreamLevel, ref scale))
        };
        g.FillPolygon(b, poly);
        g.DrawPolygon(pen, poly);
        // The headwall is drawn at least 3 px wide so it stays visible when the culvert is long
        // compared with the headwall thickness.
        var headWidth = Math.Max(3f, (float)headThickness * scale.scaleX);
        var headDrawnHeight = (float)(sectionHeight + headHeight) * scale.scaleY;
        // The upstream headwall is placed left of x = 0 and the downstream one right of x =
        // length, so both stand outside the barrel. Each rises headHeight above the barrel top.
        g.FillRectangle(b, MapToScreenX(0.0, ref scale) - headWidth,
            MapToScreenY(upstreamLevel + sectionHeight + headHeight, ref scale), headWidth, headDrawnHeight);
        g.DrawRectangle(pen, MapToScreenX(0.0, ref scale) - headWidth,
            MapToScreenY(upstreamLevel + sectionHeight + headHeight, ref scale), headWidth, headDrawnHeight);
        g.FillRectangle(b, MapToScreenX(length, ref scale),
            MapToScreenY(downstreamLevel + sectionHeight + headHeight, ref scale), headWidth, headDrawnHeight);
        g.DrawRectangle(pen, MapToScreenX(length, ref scale),
            MapToScreenY(downstreamLevel + sectionHeight + headHeight, ref scale), headWidth, headDrawnHeight);
        // The road line is drawn 4 px above whichever headwall top has the smaller screen Y and
        // spans both headwalls.
        var roadY = Math.Min(MapToScreenY(upstreamLevel + sectionHeight + headHeight, ref scale),
            MapToScreenY(downstreamLevel + sectionHeight + headHeight, ref scale)) - 4f;
        using var roadPen = new Pen(Color.SeaGreen, 1.2f) { DashStyle = DashStyle.Dash };
        g.DrawLine(roadPen, MapToScreenX(0.0, ref scale) - headWidth, roadY, MapToScreenX(length, ref scale) + headWidth, roadY);
        // The downstream label is measured first so it can be right-aligned against the downstream
        // end, 2 px inside it.
        var sizeF = g.MeasureString(LocalizedStrings.cm(325719018) + downstreamLevel.ToString(LocalizedStrings.cm(325717821)),
            labelFont);
        g.DrawString(LocalizedStrings.cm(325719028) + upstreamLevel.ToString(LocalizedStrings.cm(325717821)), labelFont,
            Brushes.DarkBlue, MapToScreenX(0.0, ref scale) + 2f, MapToScreenY(upstreamLevel, ref scale) + 3f);
        g.DrawString(LocalizedStrings.cm(325719018) + downstreamLevel.ToString(LocalizedStrings.cm(325717821)), labelFont,
            Brushes.DarkBlue, MapToScreenX(length, ref scale) - sizeF.Width - 2f,
            MapToScreenY(downstreamLevel, ref scale) + 3f);
        DrawDimensionLine(g, font,
            LocalizedStrings.cm(325719038) + length.ToString(LocalizedStrings.cm(325718926)) + LocalizedStrings.cm(325715085),
            MapToScreenX(0.0, ref scale), scale.originY + 3f, MapToScreenX(length, ref scale), scale.originY + 3f, true);
        using var gridPen = new Pen(Color.FromArgb(220, 220, 220));
        // Four grid lines split the vertical range into thirds. In the example above they fall at
        // 99.7, about 100.67, about 101.63 and 102.6.
        for (var i = 0; i <= 3; i++) {
            var level = scale.sourceY + i * range / 3.0;
            var y = MapToScreenY(level, ref scale);
            g.DrawLine(gridPen, scale.offsetX, y, MapToScreenX(length, ref scale) + headWidth, y);
            g.DrawString(level.ToString(LocalizedStrings.cm(325718926)), labelFont, Brushes.Gray, bounds.X, y - 7f);
        }
    }

    /// <summary>
    /// Draws the plan view. It shows the barrel as a box outline or as one band per pipe, end walls
    /// at both ends, four angled wing walls, the centre line with an arrow, and length and width
    /// dimensions.
    /// </summary>
    private void DrawCulvertPlan(Graphics g, RectangleF bounds, Font font, Font labelFont) {
        var canvas = default(CanvasContext);
        canvas.bounds = bounds;
        canvas.graphics = g;
        var isBox = boxRadio.Checked;
        var length = ReadDouble(lengthBox, 40);
        double width;
        if (isBox) {
            var count = Math.Max(1, (int)ReadDouble(cellCountBox, 1));
            var span = ReadDouble(spanBox, 3);
            var extWall = ReadDouble(sideWallBox, 0.3);
            var intWall = ReadDouble(cellGapBox, 0.3);
            // Box width is the cells plus two outer walls plus the inner walls between cells. Two
            // 3 m cells with 0.3 m walls give 6 + 0.6 + 0.3 = 6.9 m.
            width = count * span + (2.0 * extWall) + (Math.Max(0, count - 1) * intWall);
        } else {
            var count = Math.Max(1, (int)ReadDouble(cellCountBox, 1));
            var diameter = ReadDouble(diameterBox, 1000) / 1000.0;
            var wall = ReadDouble(pipeWallBox, 0.1);
            var gap = ReadDouble(pipeGapBox, 0.3);
            width = count * (diameter + (2.0 * wall)) + (Math.Max(0, count - 1) * gap);
        }

        if (length <= 0.0 || width <= 0.0)
            return;

        // The wing wall angles are entered in degrees and converted to radians for Math.Cos and
        // Math.Sin.
        var angle1 = ReadDouble(dsRightWallAngleBox, 30) * Math.PI / 180.0;
        var angle2 = ReadDouble(dsLeftWallAngleBox, 30) * Math.PI / 180.0;
        var angle3 = ReadDouble(usRightWallAngleBox, 30) * Math.PI / 180.0;
        var angle4 = ReadDouble(usLeftWallAngleBox, 30) * Math.PI / 180.0;
        var length1 = Math.Max(0, ReadDouble(dsRightWallLengthBox, 0));
        var length2 = Math.Max(0, ReadDouble(dsLeftWallLengthBox, 0));
        var length3 = Math.Max(0, ReadDouble(usRightWallLengthBox, 0));
        var length4 = Math.Max(0, ReadDouble(usLeftWallLengthBox, 0));
        var half = width / 2.0;
        // The extents reach past the barrel by each wing wall's projection plus a margin. Wing
        // wall 1 at 30° with length 2 reaches 2 × cos 30° ≈ 1.73 m upstream, so sourceX is about
        // −2.13. Walls 1 and 3 widen the lower side, walls 2 and 4 the upper side.
        canvas.sourceX = -(Math.Max(length1 * Math.Cos(angle1), length2 * Math.Cos(angle2)) + 0.4);
        var right = length + Math.Max(length3 * Math.Cos(angle3), length4 * Math.Cos(angle4)) + 0.4;
        var bottom = -(half + Math.Max(length1 * Math.Sin(angle1), length3 * Math.Sin(angle3)) + 0.3);
        canvas.sourceY = half + Math.Max(length2 * Math.Sin(angle2), length4 * Math.Sin(angle4)) + 0.3;
        // modelWidth holds the horizontal model extent in metres and modelHeight the vertical one.
        canvas.modelWidth = right - canvas.sourceX;
        canvas.modelHeight = canvas.sourceY - bottom;
        if (canvas.modelWidth <= 0.0 || canvas.modelHeight <= 0.0)
            return;

        canvas.availableWidth = canvas.bounds.Width - 22f;
        canvas.availableHeight = canvas.bounds.Height - 22f;
        // scale is the single pixels-per-metre factor: the smaller of the horizontal and
        // vertical fits, each taken inside an 11 px border.
        canvas.scale = (float)Math.Min(canvas.availableWidth / canvas.modelWidth, canvas.availableHeight / canvas.modelHeight);
        if (canvas.scale <= 0f)
            return;

        using var b = new SolidBrush(Color.FromArgb(210, 210, 210));
        using var pen = new Pen(Color.FromArgb(80, 80, 80), 1.5f);
        using var wallPen = new Pen(Color.FromArgb(60, 60, 60), 2.5f);
        // canvas.pen lives in the context passed to the helpers, so it is created here and
        // disposed in the finally block even if drawing throws.
        canvas.pen = new Pen(Color.FromArgb(80, 80, 80), 2f);
        try {
            if (isBox) {
                var poly = new[]
                {
                    new PointF(ComputeCanvasX(0.0, ref canvas), ComputeCanvasY(half, ref canvas)),
                    new PointF(ComputeCanvasX(length, ref canvas), ComputeCanvasY(half, ref canvas)),
                    new PointF(ComputeCanvasX(length, ref canvas), ComputeCanvasY(-half, ref canvas)),
                    new PointF(ComputeCanvasX(0.0, ref canvas), ComputeCanvasY(-half, ref canvas))
                };
                canvas.graphics.FillPolygon(b, poly);
                canvas.graphics.DrawPolygon(pen, poly);
            } else {
                var pipeCount = Math.Max(1, (int)ReadDouble(cellCountBox, 1));
                var pipeDiameter = ReadDouble(diameterBox, 1000) / 1000.0;
                var pipeWall = ReadDouble(pipeWallBox, 0.1);
                var pipeGap = ReadDouble(pipeGapBox, 0.3);
                var outerRadius = pipeDiameter / 2.0 + pipeWall;
                var outerDiameter = 2.0 * outerRadius;
                for (var i = 0; i < pipeCount; i++) {
                    // Pipes are stacked across the width from −half. With two 1.0 m pipes, a 0.1 m
                    // wall and a 0.3 m gap, half is 1.35 and the centres fall at −0.75 and 0.75.
                    var center = -half + outerRadius + (i * (outerDiameter + pipeGap));
                    var outerLeft = ComputeCanvasX(0.0, ref canvas);
                    var outerTop = ComputeCanvasY(center + outerRadius, ref canvas);
                    var outerRight = ComputeCanvasX(length, ref canvas);
                    var outerBottom = ComputeCanvasY(center - outerRadius, ref canvas);
                    // Each pipe appears in plan as a grey band of its outer diameter with a white
                    // band of its bore painted over it.
                    canvas.graphics.FillRectangle(b, outerLeft, outerTop, outerRight - outerLeft, outerBottom - outerTop);
                    canvas.graphics.DrawRectangle(pen, outerLeft, outerTop, outerRight - outerLeft, outerBottom - outerTop);
                    var innerLeft = ComputeCanvasX(0.0, ref canvas);
                    var innerTop = ComputeCanvasY(center + (pipeDiameter / 2.0), ref canvas);
                    var innerRight = ComputeCanvasX(length, ref canvas);
                    var innerBottom = ComputeCanvasY(center - (pipeDiameter / 2.0), ref canvas);
                    canvas.graphics.FillRectangle(Brushes.White, innerLeft, innerTop, innerRight - innerLeft,
                        innerBottom - innerTop);
                    // The thin bore pen is created and disposed once per pipe.
                    using var borePen = new Pen(Color.FromArgb(150, 150, 150), 0.5f);
                    canvas.graphics.DrawRectangle(borePen, innerLeft, innerTop, innerRight - innerLeft,
                        innerBottom - innerTop);
                }
            }

            canvas.graphics.DrawLine(wallPen, ComputeCanvasX(0.0, ref canvas), ComputeCanvasY(half, ref canvas),
                ComputeCanvasX(0.0, ref canvas), ComputeCanvasY(-half, ref canvas));
            canvas.graphics.DrawLine(wallPen, ComputeCanvasX(length, ref canvas), ComputeCanvasY(half, ref canvas),
                ComputeCanvasX(length, ref canvas), ComputeCanvasY(-half, ref canvas));
            // Each call starts at a barrel corner and passes a unit direction whose signs point
            // away from the barrel. Upstream corners use −cos and downstream ones +cos; the lower
            // side uses −sin and the upper side +sin.
            DrawVector(0.0, -half, -Math.Cos(angle1), -Math.Sin(angle1), length1, ref canvas);
            DrawVector(0.0, half, -Math.Cos(angle2), Math.Sin(angle2), length2, ref canvas);
            DrawVector(length, -half, Math.Cos(angle3), -Math.Sin(angle3), length3, ref canvas);
            DrawVector(length, half, Math.Cos(angle4), Math.Sin(angle4), length4, ref canvas);
            using var axisPen = new Pen(Color.LightCoral, 1f) { DashStyle = DashStyle.Dash };
            canvas.graphics.DrawLine(axisPen, ComputeCanvasX(0.0, ref canvas), ComputeCanvasY(0.0, ref canvas),
                ComputeCanvasX(length, ref canvas), ComputeCanvasY(0.0, ref canvas));
            var arrowX = ComputeCanvasX(length / 2.0, ref canvas);
            var arrowY = ComputeCanvasY(0.0, ref canvas);
            var arrowHalf = 14f;
            using var arrowPen = new Pen(Color.CornflowerBlue, 1f);
            // The arrow is a 28 px shaft on the centre line at mid-length, with two 5 × 4 px barbs
            // meeting at its left end.
            canvas.graphics.DrawLine(arrowPen, arrowX - arrowHalf, arrowY, arrowX + arrowHalf, arrowY);
            canvas.graphics.DrawLine(arrowPen, arrowX - arrowHalf, arrowY, arrowX - arrowHalf + 5f, arrowY - 4f);
            canvas.graphics.DrawLine(arrowPen, arrowX - arrowHalf, arrowY, arrowX - arrowHalf + 5f, arrowY + 4f);
            DrawDimensionLine(canvas.graphics, font,
                LocalizedStrings.cm(325719038) + length.ToString(LocalizedStrings.cm(325718926)) +
                LocalizedStrings.cm(325715085), ComputeCanvasX(0.0, ref canvas), ComputeCanvasY(-half, ref canvas) + 10f,
                ComputeCanvasX(length, ref canvas), ComputeCanvasY(-half, ref canvas) + 10f, true);
            DrawDimensionLine(canvas.graphics, font,
                width.ToString(LocalizedStrings.cm(325717821)) + LocalizedStrings.cm(325715085),
                ComputeCanvasX(length, ref canvas) + 4f, ComputeCanvasY(half, ref canvas),
                ComputeCanvasX(length, ref canvas) + 4f, ComputeCanvasY(-half, ref canvas), false);
            // A side label is written only when at least one wing wall exists on that end: at the
            // left edge of the view for walls 1 and 2, and 18 px inside the right edge for walls 3
            // and 4.
            if (length1 > 0.0 || length2 > 0.0)
                canvas.graphics.DrawString(LocalizedStrings.cm(325718987), labelFont, Brushes.DarkSlateGray,
                    ComputeCanvasX(canvas.sourceX, ref canvas) + 1f, ComputeCanvasY(0.0, ref canvas) - 8f);

            if (length3 > 0.0 || length4 > 0.0)
                canvas.graphics.DrawString(LocalizedStrings.cm(325718994), labelFont, Brushes.DarkSlateGray,
                    ComputeCanvasX(right, ref canvas) - 18f, ComputeCanvasY(0.0, ref canvas) - 8f);
        } finally {
            canvas.pen?.Dispose();
        }
    }

    /// <summary>
    /// Draws a dimension line from (x1, y1) to (x2, y2) with 6 px end ticks across it and the text
    /// text in font. With horizontal set, the ticks are vertical and the text is centred just below
    /// the line. Otherwise the ticks are horizontal and the text sits 2 px right of the line at
    /// mid-height.
    /// </summary>
    private static void DrawDimensionLine(Graphics g, Font font, string text, float x1, float y1, float x2, float y2, bool horizontal) {
        using var pen = new Pen(Color.CornflowerBlue, 1f);
        if (horizontal) {
            g.DrawLine(pen, x1, y1 - 3f, x1, y1 + 3f);
            g.DrawLine(pen, x2, y2 - 3f, x2, y2 + 3f);
        } else {
            g.DrawLine(pen, x1 - 3f, y1, x1 + 3f, y1);
            g.DrawLine(pen, x2 - 3f, y2, x2 + 3f, y2);
        }

        g.DrawLine(pen, x1, y1, x2, y2);
        var sizeF = g.MeasureString(text, font);
        if (horizontal)
            g.DrawString(text, font, Brushes.CornflowerBlue, (x1 + x2) / 2f - sizeF.Width / 2f, y1 + 1f);
        else
            g.DrawString(text, font, Brushes.CornflowerBlue, x1 + 2f, (y1 + y2) / 2f - sizeF.Height / 2f);
    }
}
