/*
 * Draws small outline icons for a set of state kinds onto a GDI+ surface, fitted into a given
 * rectangle. DrawIcon fits a square 20-unit design grid into the bounds and builds one rounded
 * pen. It then draws the requested kind's shape from lines, arcs, a polygon or a path. MapPoint
 * turns each grid coordinate into a device point, and the microphone body borrows a rounded-path
 * helper from App.UiTheme.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Dictation
{
    internal static class IconPainter
    {
        public static void DrawIcon(Graphics graphics, RectangleF bounds, ComStateKind kind, Color color)
        {
            // The smaller side sets the scale so the square grid always fits; for bounds 40x30,
            // scale is 30/20 = 1.5 and the grid covers 30x30.
            float scale = Math.Min(bounds.Width, bounds.Height) / 20f;
            // Leftover space is split evenly to centre the grid: with 40x30 bounds, left moves
            // right by (40 - 30) / 2 = 5 and top moves by 0.
            float left = bounds.Left + (bounds.Width - (20f * scale)) / 2f;
            float top = bounds.Top + (bounds.Height - (20f * scale)) / 2f;
            // Stroke width grows with scale but never drops below 1.2, so tiny icons stay visible;
            // at scale 1.5 the width is 2.325. The pen is disposed when the block ends.
            using (Pen pen = new Pen(color, Math.Max(1.2f, 1.55f * scale)))
            {
                // Round caps and joins make the open polylines and their corners look soft rather
                // than mitred.
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // A kind with no matching case leaves the surface untouched.
                switch (kind)
                {
                    case ComStateKind.Home:
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 3f, 9f), MapPoint(left, top, scale, 10f, 3f), MapPoint(left, top, scale, 17f, 9f) });
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 5f, 7.5f), MapPoint(left, top, scale, 5f, 17f), MapPoint(left, top, scale, 15f, 17f), MapPoint(left, top, scale, 15f, 7.5f) });
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 8.5f, 17f), MapPoint(left, top, scale, 8.5f, 12f), MapPoint(left, top, scale, 11.5f, 12f), MapPoint(left, top, scale, 11.5f, 17f) });
                        break;
                    case ComStateKind.History:
                        // GDI+ angles run clockwise from the positive x axis because y points
                        // down, so starting at 200 and sweeping 300 degrees leaves a gap on the
                        // left where the arrowhead sits.
                        graphics.DrawArc(pen, left + (3f * scale), top + (3f * scale), 14f * scale, 14f * scale, 200f, 300f);
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 2.6f, 4.6f), MapPoint(left, top, scale, 3.3f, 8.2f), MapPoint(left, top, scale, 6.8f, 7.3f) });
                        // Clock hands start at the circle's centre (10, 10.5 in grid units) and
                        // end at the lower right.
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 10f, 6.5f), MapPoint(left, top, scale, 10f, 10.5f), MapPoint(left, top, scale, 12.8f, 12.2f) });
                        break;
                    case ComStateKind.AudioFile:
                        // The outline returns to (12, 2.5) and then runs down and across to draw
                        // the folded corner as a separate triangle.
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 12f, 2.5f), MapPoint(left, top, scale, 5.5f, 2.5f), MapPoint(left, top, scale, 4.5f, 3.5f), MapPoint(left, top, scale, 4.5f, 16.5f), MapPoint(left, top, scale, 5.5f, 17.5f), MapPoint(left, top, scale, 14.5f, 17.5f), MapPoint(left, top, scale, 15.5f, 16.5f), MapPoint(left, top, scale, 15.5f, 6f), MapPoint(left, top, scale, 12f, 2.5f), MapPoint(left, top, scale, 12f, 6f), MapPoint(left, top, scale, 15.5f, 6f) });
                        // Three vertical bars of different heights suggest a waveform on the page.
                        graphics.DrawLine(pen, MapPoint(left, top, scale, 7.5f, 11f), MapPoint(left, top, scale, 7.5f, 13f));
                        graphics.DrawLine(pen, MapPoint(left, top, scale, 10f, 9f), MapPoint(left, top, scale, 10f, 15f));
                        graphics.DrawLine(pen, MapPoint(left, top, scale, 12.5f, 10.5f), MapPoint(left, top, scale, 12.5f, 13.5f));
                        break;
                    case ComStateKind.Document:
                        // Repeating the first point at the end closes the outline.
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 5f, 2.5f), MapPoint(left, top, scale, 15f, 2.5f), MapPoint(left, top, scale, 15.5f, 3f), MapPoint(left, top, scale, 15.5f, 17f), MapPoint(left, top, scale, 15f, 17.5f), MapPoint(left, top, scale, 5f, 17.5f), MapPoint(left, top, scale, 4.5f, 17f), MapPoint(left, top, scale, 4.5f, 3f), MapPoint(left, top, scale, 5f, 2.5f) });
                        graphics.DrawLine(pen, MapPoint(left, top, scale, 7.5f, 7f), MapPoint(left, top, scale, 12.5f, 7f));
                        graphics.DrawLine(pen, MapPoint(left, top, scale, 7.5f, 10f), MapPoint(left, top, scale, 12.5f, 10f));
                        graphics.DrawLine(pen, MapPoint(left, top, scale, 7.5f, 13f), MapPoint(left, top, scale, 10.5f, 13f));
                        break;
                    case ComStateKind.Book:
                        // One polyline traces both pages and ends with the spine from (10, 5) down
                        // to (10, 16.5).
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 10f, 5f), MapPoint(left, top, scale, 6f, 3.5f), MapPoint(left, top, scale, 2.5f, 4f), MapPoint(left, top, scale, 2.5f, 15.5f), MapPoint(left, top, scale, 6f, 15f), MapPoint(left, top, scale, 10f, 16.5f), MapPoint(left, top, scale, 14f, 15f), MapPoint(left, top, scale, 17.5f, 15.5f), MapPoint(left, top, scale, 17.5f, 4f), MapPoint(left, top, scale, 14f, 3.5f), MapPoint(left, top, scale, 10f, 5f), MapPoint(left, top, scale, 10f, 16.5f) });
                        break;
                    case ComStateKind.Gear:
                        // With 48 points and index % 6 choosing the radius, each run of three
                        // outer points (8.2) is followed by three inner points (6.3), giving 48 /
                        // 6 = 8 teeth at a 7.5 degree step.
                        PointF[] points = new PointF[48];
                        float centerX = left + 10f * scale, centerY = top + 10f * scale;
                        for (int index = 0; index < points.Length; index++)
                        {
                            double angle = (index * Math.PI * 2d) / points.Length;
                            float radius = ((index % 6) < 3 ? 8.2f : 6.3f) * scale;
                            points[index] = new PointF(centerX + radius * (float)Math.Cos(angle), centerY + radius * (float)Math.Sin(angle));
                        }
                        graphics.DrawPolygon(pen, points);
                        // The hub is a circle of radius 2.6 grid units centred on the gear.
                        graphics.DrawEllipse(pen, centerX - 2.6f * scale, centerY - 2.6f * scale, 5.2f * scale, 5.2f * scale);
                        break;
                    case ComStateKind.Back:
                        // The shaft is drawn first, then the arrowhead opens to the right from its
                        // tip at x = 4.
                        graphics.DrawLine(pen, MapPoint(left, top, scale, 16f, 10f), MapPoint(left, top, scale, 4.5f, 10f));
                        graphics.DrawLines(pen, new PointF[] { MapPoint(left, top, scale, 9.5f, 4.5f), MapPoint(left, top, scale, 4f, 10f), MapPoint(left, top, scale, 9.5f, 15.5f) });
                        break;
                    case ComStateKind.Microphone:
                        // Rectangle.Round snaps the body to whole pixels while the other strokes
                        // stay fractional, and the corner value of 3 grid units is rounded to an
                        // int.
                        using (GraphicsPath body = App.UiTheme.CreateRoundedPath(Rectangle.Round(new RectangleF(left + 7f * scale, top + 2f * scale, 6f * scale, 10.5f * scale)), (int)Math.Round(3f * scale)))
                        {
                            graphics.DrawPath(pen, body);
                        }
                        // Sweeping 0 to 180 degrees traces the lower half of the ellipse, forming
                        // the cradle under the body.
                        graphics.DrawArc(pen, left + 4f * scale, top + 6f * scale, 12f * scale, 9.5f * scale, 0f, 180f);
                        graphics.DrawLine(pen, MapPoint(left, top, scale, 10f, 15.5f), MapPoint(left, top, scale, 10f, 18f));
                        break;
                }
            }
        }

        /// <summary>
        /// Maps a grid point to device space; with left 5 and scale 1.5, x = 10 becomes 5 + 15 =
        /// 20.
        /// </summary>
        private static PointF MapPoint(float left, float top, float scale, float x, float y)
        {
            return new PointF(left + x * scale, top + y * scale);
        }
    }
}
