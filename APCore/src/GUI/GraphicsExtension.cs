/*
 * Each public method builds a closed outline with GetRoundedRectanglePath, draws or fills it, and
 * disposes the path through using. The path runs clockwise from the top-left corner. A rounded
 * corner is a quarter arc inside a square of side twice the radius, and a square corner is a
 * zero-length line at the corner point. GDI+ joins consecutive pieces with straight edges.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanleLia.GUI
{
    /// <summary>
    /// GDI+ rectangles with rounded corners, as used for the annotation labels and the snippet
    /// thumbnails.
    /// </summary>
    public static class GraphicsExtension
    {
        /// <summary>
        /// The outline of the rectangle x,y,width,height with the corners in <paramref name="edges"/>
        /// rounded by <paramref name="radius"/> (limited to half the shorter side).
        /// </summary>
        private static GraphicsPath GetRoundedRectanglePath(float x, float y, float width, float height, float radius, RectangleEdgeFilter edges)
        {
            // Clamped to 0 up to half the shorter side. Width 30, height 10 and radius 8 give r 5
            // and d 10, so the arcs meet across the short side. A negative radius gives 0, making
            // every corner square.
            float r = Math.Max(0, Math.Min(radius, Math.Min(width, height) / 2));
            float d = r * 2;
            GraphicsPath path = new GraphicsPath();

            // Angles are GDI+ degrees measured clockwise from the positive x axis; 180 to 270
            // sweeps from the left edge up to the top edge.
            if (r > 0 && edges.HasFlag(RectangleEdgeFilter.TopLeft))
                path.AddArc(x, y, d, d, 180, 90);
            else
                path.AddLine(x, y, x, y);

            if (r > 0 && edges.HasFlag(RectangleEdgeFilter.TopRight))
                path.AddArc(x + width - d, y, d, d, 270, 90);
            else
                path.AddLine(x + width, y, x + width, y);

            if (r > 0 && edges.HasFlag(RectangleEdgeFilter.BottomRight))
                path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
            else
                path.AddLine(x + width, y + height, x + width, y + height);

            if (r > 0 && edges.HasFlag(RectangleEdgeFilter.BottomLeft))
                path.AddArc(x, y + height - d, d, d, 90, 90);
            else
                path.AddLine(x, y + height, x, y + height);

            // Closing adds the left edge, from the bottom-left piece back to the start.
            path.CloseFigure();
            return path;
        }

        public static void FillRoundedRectangle(Graphics graphics, Brush brush, int x, int y, int width, int height, int radius, RectangleEdgeFilter edges)
        {
            using (GraphicsPath path = GetRoundedRectanglePath(x, y, width, height, radius, edges))
            {
                graphics.FillPath(brush, path);
            }
        }

        public static void DrawRoundedRectangle(Graphics graphics, Pen pen, int x, int y, int width, int height, int radius, RectangleEdgeFilter edges)
        {
            using (GraphicsPath path = GetRoundedRectanglePath(x, y, width, height, radius, edges))
            {
                graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Draws the outline with all four corners rounded.
        /// </summary>
        public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, float x, float y, float width, float height, float radius)
        {
            using (GraphicsPath path = GetRoundedRectanglePath(x, y, width, height, radius, RectangleEdgeFilter.All))
            {
                graphics.DrawPath(pen, path);
            }
        }
    }
}
