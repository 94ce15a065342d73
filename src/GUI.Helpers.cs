/*
 * Supplies helpers for the culvert form's timers, its number formatting, a key=value lookup over
 * an Xrecord's data, and the model-to-pixel mapping used to paint the preview. The mapping
 * functions read their scales and offsets from small context structs passed by ref. DrawVector
 * combines ComputeCanvasX and ComputeCanvasY to draw into the context's Graphics with its Pen.
 */
namespace CulvertBuilder
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Forms;

    public partial class GUI : Form
    {
        /// <summary>
        /// isUpdatingIcon is false only during the Icon assignment and is left true afterwards,
        /// whatever it held before.
        /// </summary>
        private void OnBlinkTick(object sender, EventArgs e)
        {
            isUpdatingIcon = false;
            if (alternateIcon != null) Icon = alternateIcon;
            isUpdatingIcon = true;
        }

        private void OnStopTimerTick(object sender, EventArgs e)
        {
            refreshTimer.Stop();
            RefreshCulvertList();
        }

        /// <summary>
        /// F3 with the invariant culture always gives three decimals and a period separator, so
        /// 2.34567 becomes "2.346".
        /// </summary>
        internal static string FormatInvariant(double value) =>
            value.ToString("F3", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns the text after the first '=' of the first entry whose part before it equals key
        /// exactly, or null when none does. Entries with nothing on either side of the '=' are
        /// skipped, so for "Width", "Width=a=b" yields "a=b" and "Width=" is passed over.
        /// </summary>
        static string FindResultValue(string key, ref ResultContext context)
        {
            var it = context.resultRecord.Data.GetEnumerator();
            while (it.MoveNext())
            {
                var val = it.Current;
                var valStr = val.Value?.ToString() ?? string.Empty;
                var parts = valStr.IndexOf('=');
                if (parts > 0 && parts < valStr.Length - 1 && valStr.Substring(0, parts) == key)
                    return valStr.Substring(parts + 1);
            }
            return null;
        }

        private void OnModelButtonClick(object sender, EventArgs e)
        {
            ToggleDetailsPanel();
        }

        private static float MapToScreenX(double value, ref ScaleContext context)
        {
            return context.offsetX + (float)value * context.scaleX;
        }

        /// <summary>
        /// Y is flipped because screen y grows downward: with originY 200, sourceY 10 and scaleY 5,
        /// a value of 14 maps to 180.
        /// </summary>
        private static float MapToScreenY(double value, ref ScaleContext context)
        {
            return context.originY - (float)(value - context.sourceY) * context.scaleY;
        }

        /// <summary>
        /// scale acts as pixels per unit, and the 11-pixel inset plus half the leftover width
        /// centers modelWidth units in availableWidth pixels. With bounds.X 0, availableWidth 300, modelWidth
        /// 10 and scale 20, sourceX + 2 lands at 11 + 50 + 40 = 101.
        /// </summary>
        private static float ComputeCanvasX(double value, ref CanvasContext ctx)
        {
            return ctx.bounds.X + 11f + (ctx.availableWidth - (float)ctx.modelWidth * ctx.scale) / 2f + (float)(value - ctx.sourceX) * ctx.scale;
        }

        private static float ComputeCanvasY(double value, ref CanvasContext ctx)
        {
            return ctx.bounds.Y + 11f + (ctx.availableHeight - (float)ctx.modelHeight * ctx.scale) / 2f + (float)(ctx.sourceY - value) * ctx.scale;
        }

        private static void DrawVector(double x, double y, double dirX, double dirY, double length, ref CanvasContext ctx)
        {
            // A zero or negative length draws nothing; otherwise a 5-pixel dot marks the end of
            // the line.
            if (length <= 0) return;
            var x2 = ComputeCanvasX(x + dirX * length, ref ctx);
            var y2 = ComputeCanvasY(y + dirY * length, ref ctx);
            ctx.graphics.DrawLine(ctx.pen,
                ComputeCanvasX(x, ref ctx),
                ComputeCanvasY(y, ref ctx),
                x2,
                y2);
            ctx.graphics.FillEllipse(Brushes.DimGray, x2 - 2.5f, y2 - 2.5f, 5, 5);
        }

        private struct ScaleContext
        {
            public float offsetX;
            public float scaleX;
            public float originY;
            public double sourceY;
            public float scaleY;
        }

        private struct CanvasContext
        {
            public RectangleF bounds;
            public float availableWidth;
            public double modelWidth;
            public float scale;
            public double sourceX;
            public float availableHeight;
            public double modelHeight;
            public double sourceY;
            public Graphics graphics;
            public Pen pen;
        }

        private struct TransactionContext
        {
            public Transaction transaction;
        }

        private struct ResultContext
        {
            public Xrecord resultRecord;
        }
    }
}
