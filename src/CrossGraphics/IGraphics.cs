using System.Drawing;

namespace CrossGraphics
{
    /// <summary>
    /// Drawing surface. Coordinates grow right and down; angles are in radians, counterclockwise
    /// as seen on screen; line widths are in drawing units.
    /// </summary>
    public interface IGraphics
    {
        /// <summary>
        /// Marks the start of the drawing of one object (an element, the background, a track).
        /// </summary>
        void BeginEntity(object entity);

        /// <summary>
        /// Fills the whole drawing area.
        /// </summary>
        void Clear(Color color);

        void SetColor(Color color);

        void SetFont(Font font);

        IFontMetrics GetFontMetrics();

        void SaveState();

        void RestoreState();

        void SetClippingRect(float x, float y, float width, float height);

        void FillRect(float x, float y, float width, float height);

        void DrawRect(float x, float y, float width, float height, float w);

        void FillRoundedRect(float x, float y, float width, float height, float radius);

        void DrawRoundedRect(float x, float y, float width, float height, float radius, float w);

        void FillOval(float x, float y, float width, float height);

        void DrawOval(float x, float y, float width, float height, float w);

        /// <summary>
        /// Fills the pie slice of the circle around (cx, cy) from startAngle to endAngle.
        /// </summary>
        void FillArc(float cx, float cy, float radius, float startAngle, float endAngle);

        void FillPolygon(Polygon poly);

        void DrawPolygon(Polygon poly, float w);

        /// <summary>
        /// Lines drawn until EndLines that meet end to start are stroked as one path, so their
        /// joins are clean; rounded gives round joins and caps.
        /// </summary>
        void BeginLines(bool rounded);

        void DrawLine(float sx, float sy, float ex, float ey, float w);

        void EndLines();

        /// <summary>
        /// Draws one line of text in the current font with its top left corner at (x, y).
        /// </summary>
        void DrawString(string s, float x, float y);

        /// <summary>
        /// Draws text in the box, aligned within its width; Clip keeps it inside the box.
        /// </summary>
        void DrawString(string s, float x, float y, float width, float height, LineBreakMode lineBreak, TextAlignment align);

        /// <summary>
        /// Null when the file cannot be found.
        /// </summary>
        IImage ImageFromFile(string path);

        void DrawImage(IImage img, float x, float y, float width, float height);
    }

    public interface IImage
    {
    }

    public static class GraphicsEx
    {
        public static void FillRect(this IGraphics g, RectangleF r)
        {
            g.FillRect(r.X, r.Y, r.Width, r.Height);
        }

        public static void DrawRect(this IGraphics g, RectangleF r, float w)
        {
            g.DrawRect(r.X, r.Y, r.Width, r.Height, w);
        }

        public static void FillRoundedRect(this IGraphics g, RectangleF r, float radius)
        {
            g.FillRoundedRect(r.X, r.Y, r.Width, r.Height, radius);
        }

        public static void DrawRoundedRect(this IGraphics g, RectangleF r, float radius, float w)
        {
            g.DrawRoundedRect(r.X, r.Y, r.Width, r.Height, radius, w);
        }

        public static void FillOval(this IGraphics g, RectangleF r)
        {
            g.FillOval(r.X, r.Y, r.Width, r.Height);
        }

        public static void DrawOval(this IGraphics g, RectangleF r, float w)
        {
            g.DrawOval(r.X, r.Y, r.Width, r.Height, w);
        }

        public static void DrawString(this IGraphics g, string s, PointF p)
        {
            g.DrawString(s, p.X, p.Y);
        }

        /// <summary>
        /// The font stays set afterwards.
        /// </summary>
        public static void DrawString(this IGraphics g, string s, PointF p, Font font)
        {
            g.SetFont(font);
            g.DrawString(s, p.X, p.Y);
        }

        public static void DrawString(this IGraphics g, string s, RectangleF r, Font font, LineBreakMode lineBreak, TextAlignment align)
        {
            g.SetFont(font);
            g.DrawString(s, r.X, r.Y, r.Width, r.Height, lineBreak, align);
        }

        public static RectangleF ToRectangleF(this Rectangle r)
        {
            return new RectangleF(r.X, r.Y, r.Width, r.Height);
        }
    }
}
