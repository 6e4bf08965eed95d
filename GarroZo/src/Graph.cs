using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;

namespace GarroZo
{
    /// <summary>
    /// Draws a DataTable as a line plot: one line per category (column of y), in the category's
    /// colour, over the axes' ranges, with the axes' tick labels.
    /// </summary>
    public static class Graph
    {
        /// <summary>
        /// TheBackColor fills the image and ThePlotColor the plot area; text, axes and grid are
        /// drawn in black and grey. The suffix is HTML ("&amp;deg;") and is decoded for the labels.
        /// Cells holding double.MinValue are gaps in their line.
        /// </summary>
        public static Bitmap GetBitmap(DataTable TheTable, int TheWidth, int TheHeight, string TheSuffix, Color TheBackColor, Color ThePlotColor)
        {
            DataTable.Axis xAxis = TheTable.XAxis, yAxis = TheTable.YAxis;
            string suffix = WebUtility.HtmlDecode(TheSuffix ?? String.Empty);
            Bitmap bm = new Bitmap(TheWidth, TheHeight);
            using (Graphics g = Graphics.FromImage(bm))
            using (Font font = new Font(FontFamily.GenericSansSerif, 8))
            using (Pen axisPen = new Pen(Color.Black), gridPen = new Pen(Color.FromArgb(0xC0, 0xC0, 0xC0)))
            using (SolidBrush plotBrush = new SolidBrush(ThePlotColor), textBrush = new SolidBrush(Color.Black))
            {
                g.Clear(TheBackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // Margins: the widest Y label on the left, one text line below, half an X label right.
                float lineHeight = font.GetHeight(g);
                float yLabelWidth = Math.Max(g.MeasureString(yAxis.GetLabelForValue(yAxis.Min) + suffix, font).Width,
                                             g.MeasureString(yAxis.GetLabelForValue(yAxis.Max) + suffix, font).Width);
                float xLabelWidth = g.MeasureString(xAxis.GetLabelForValue(xAxis.Max), font).Width;
                RectangleF plot = RectangleF.FromLTRB(yLabelWidth + 8, lineHeight, TheWidth - xLabelWidth / 2 - 4, TheHeight - lineHeight - 8);
                g.FillRectangle(plotBrush, plot);

                double xRange = Math.Max(1.0, (double)xAxis.Max - xAxis.Min);
                double yRange = Math.Max(1.0, (double)yAxis.Max - yAxis.Min);
                Func<double, float> X = v => (float)(plot.Left + (v - xAxis.Min) * plot.Width / xRange);
                Func<double, float> Y = v => (float)(plot.Bottom - (v - yAxis.Min) * plot.Height / yRange);

                // Ticks: about one Y label per three text lines, one X label per label width and a half.
                int delta = yAxis.GetGoodDelta((int)(yRange / Math.Max(1, (int)(plot.Height / (3 * lineHeight)))));
                for (long v = (long)Math.Ceiling((double)yAxis.Min / delta) * delta; v <= yAxis.Max; v += delta)
                {
                    string label = yAxis.GetLabelForValue((int)v) + suffix;
                    SizeF size = g.MeasureString(label, font);
                    g.DrawLine(gridPen, plot.Left, Y(v), plot.Right, Y(v));
                    g.DrawString(label, font, textBrush, plot.Left - 4 - size.Width, Y(v) - size.Height / 2);
                }
                delta = xAxis.GetGoodDelta((int)(xRange / Math.Max(1, (int)(plot.Width / (1.5 * xLabelWidth)))));
                for (long v = (long)Math.Ceiling((double)xAxis.Min / delta) * delta; v <= xAxis.Max; v += delta)
                {
                    string label = xAxis.GetLabelForValue((int)v);
                    SizeF size = g.MeasureString(label, font);
                    g.DrawLine(gridPen, X(v), plot.Top, X(v), plot.Bottom);
                    g.DrawString(label, font, textBrush, X(v) - size.Width / 2, plot.Bottom + 4);
                }
                g.DrawRectangle(axisPen, plot.X, plot.Y, plot.Width, plot.Height);

                g.SetClip(plot);
                for (int c = 0; c < TheTable.Categories.Length; c++)
                {
                    using (Pen pen = new Pen(TheTable.Categories[c].Color, 2))
                    {
                        PointF? previous = null;
                        foreach (DataTable.Row row in TheTable.Rows)
                        {
                            if ((c >= row.y.Length) || (row.y[c] == double.MinValue))
                            {
                                previous = null;
                                continue;
                            }
                            PointF p = new PointF(X(row.x), Y(row.y[c]));
                            if (previous != null)
                                g.DrawLine(pen, previous.Value, p);
                            previous = p;
                        }
                    }
                }
            }
            return bm;
        }
    }
}
