/*
 * Stands in for a real surface during passes that only need layout or measurements: every drawing
 * call does nothing, and only the current font is kept so text can still be measured.
 */
namespace CrossGraphics
{
    /// <summary>
    /// Graphics that draw nothing, for a draw pass run only for what drawing computes (layout,
    /// bounding boxes). Text is still measured.
    /// </summary>
    public class NullGraphics : IGraphics
    {
        /// <summary>
        /// Starts with the same 16-point system font as the other surfaces, so measurements taken
        /// before any SetFont agree.
        /// </summary>
        Font _font = Font.SystemFontOfSize(16);

        public void BeginEntity(object entity) { }
        public void Clear(Color color) { }
        public void SetColor(Color color) { }

        public void SetFont(Font font)
        {
            // Kept only for GetFontMetrics; SaveState and RestoreState do not save or restore it.
            _font = font;
        }

        public IFontMetrics GetFontMetrics()
        {
            // Widths and heights are estimated from character classes and the point size, not
            // taken from any font engine.
            return new EstimatedFontMetrics(_font);
        }

        public void SaveState() { }
        public void RestoreState() { }
        public void SetClippingRect(float x, float y, float width, float height) { }
        public void FillRect(float x, float y, float width, float height) { }
        public void DrawRect(float x, float y, float width, float height, float w) { }
        public void FillRoundedRect(float x, float y, float width, float height, float radius) { }
        public void DrawRoundedRect(float x, float y, float width, float height, float radius, float w) { }
        public void FillOval(float x, float y, float width, float height) { }
        public void DrawOval(float x, float y, float width, float height, float w) { }
        public void FillArc(float cx, float cy, float radius, float startAngle, float endAngle) { }
        public void FillPolygon(Polygon poly) { }
        public void DrawPolygon(Polygon poly, float w) { }
        public void BeginLines(bool rounded) { }
        public void DrawLine(float sx, float sy, float ex, float ey, float w) { }
        public void EndLines() { }
        public void DrawString(string s, float x, float y) { }
        public void DrawString(string s, float x, float y, float width, float height, LineBreakMode lineBreak, TextAlignment align) { }

        public IImage ImageFromFile(string path)
        {
            // No image is ever loaded, so callers get the same null as for a missing file.
            return null;
        }

        public void DrawImage(IImage img, float x, float y, float width, float height) { }
    }
}
