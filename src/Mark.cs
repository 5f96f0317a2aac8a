/*
 * Defines the tools, stroke weights and capture actions, together with Mark: one annotation stored
 * as two corner points, optional text and an optional point list. Draw sizes every stroke from the
 * image it draws on. The unit is a 250th of the longer side, but never less than 2 pixels. Cover
 * fills black and Text writes a bold string at A. The remaining tools share a round-capped pen:
 * Box outlines the rectangle, a point list becomes a dot or a polyline, and otherwise a straight
 * line runs from A to B. Arrow adds a head at B.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Quatetra.PrtSc
{
    internal enum Tool { Pencil, Line, Arrow, Box, Highlighter, Text, Cover }

    internal enum StrokeWeight { Thin, Regular, Thick }

    internal enum CaptureAction { Save, Copy, Share }

    internal sealed class Mark
    {
        internal Tool Tool;
        internal PointF A, B;
        internal string Text;
        /// <summary>
        /// The default red. The tests compare pixels against exactly these values.
        /// </summary>
        internal Color Ink = Color.FromArgb(235, 44, 58);
        internal StrokeWeight Weight = StrokeWeight.Regular;
        // Точки карандаша и маркера; null — линия от A до B
        internal List<PointF> Stroke;

        internal static float WeightScale(StrokeWeight weight)
        {
            // Thin halves the base width and Thick doubles it; Regular and any other value keep
            // it.
            return weight == StrokeWeight.Thin ? 0.5f : weight == StrokeWeight.Thick ? 2f : 1f;
        }

        internal static RectangleF Bounds(PointF a, PointF b)
        {
            // Normalises the two corners, so a drag can go in any direction. For example,
            // A=(80,80) and B=(20,20) give the rectangle from (20,20) to (80,80), 60 by 60.
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        /// <summary>
        /// Draws the mark in the pixel coordinates of an image of the given size; strokes and text
        /// grow with the image, so a mark looks the same on a small and a large shot.
        /// </summary>
        internal void Draw(Graphics g, Size size)
        {
            // Worked values: a 100×100 image gives 0.4, which is raised to 2. An 800×600 shot
            // gives 3.2, and a 1000×1000 image gives 4.
            float unit = Math.Max(2f, Math.Max(size.Width, size.Height) / 250f);
            RectangleF r = Bounds(A, B);
            if (Tool == Tool.Cover)
            {
                // Cover always uses black and ignores Ink, so what it hides cannot be tinted to
                // show through.
                g.FillRectangle(Brushes.Black, r);
                return;
            }
            if (Tool == Tool.Text)
            {
                // The height is given in pixels, so text scales with the image: 16 px at unit 2.
                using (var font = new Font(FontFamily.GenericSansSerif, unit * 8, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Ink))
                    g.DrawString(Text, font, brush, A);
                return;
            }
            bool marker = Tool == Tool.Highlighter;
            // Examples: at unit 4, Thin gives 2 px and Thick gives 8 px. A Regular highlighter at
            // unit 2 is 10 px wide.
            float width = unit * WeightScale(Weight) * (marker ? 5 : 1);
            // A highlighter uses Ink at alpha 110 of 255, so the shot stays visible beneath it.
            using (var pen = new Pen(marker ? Color.FromArgb(110, Ink) : Ink, width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                if (Tool == Tool.Box)
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                else if (Stroke != null && Stroke.Count == 1)
                    using (var dot = new SolidBrush(pen.Color))
                        g.FillEllipse(dot, A.X - width / 2, A.Y - width / 2, width, width);
                else if (Stroke != null)
                    g.DrawLines(pen, Stroke.ToArray());
                else
                    g.DrawLine(pen, A, B);
                // Each barb is five pen widths long. For A=(10,50), B=(90,50) and width 2, the
                // angle is 0 and the length is 10. The barbs end at about (81.3,55) and (81.3,45).
                if (Tool == Tool.Arrow)
                {
                    // Наконечник у B: два отрезка под 30° к линии
                    double angle = Math.Atan2(B.Y - A.Y, B.X - A.X), length = width * 5;
                    foreach (double side in new[] { -Math.PI / 6, Math.PI / 6 })
                        g.DrawLine(pen, B, new PointF(B.X - (float)(length * Math.Cos(angle + side)), B.Y - (float)(length * Math.Sin(angle + side))));
                }
            }
        }
    }
}
