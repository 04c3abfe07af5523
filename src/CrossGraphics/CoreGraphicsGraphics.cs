/*
 * Draws the IGraphics operations straight onto a Core Graphics context, mapping the interface's
 * top-left, y-down, counterclockwise-on-screen conventions onto it according to the flipped flag.
 * Colours set both fill and stroke. The current font is tracked beside the context because text
 * placement and measuring need its metrics, which come from a static per-font cache. SaveState and
 * RestoreState keep a font stack in step with the context's state stack, so they must be balanced.
 * Lines drawn between BeginLines and EndLines are gathered into one path and stroked at EndLines,
 * after which round caps and joins are put back.
 */
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace CrossGraphics.CoreGraphics
{
    /// <summary>
    /// IGraphics over a Core Graphics context. Flipped means the context's y axis already points
    /// down (a flipped view, or a bitmap or PDF whose CTM was flipped), so text and images are
    /// turned upright.
    /// </summary>
    public class CoreGraphicsGraphics : IGraphics
    {
        readonly CGContext _c;
        readonly bool _flipped;
        /// <summary>
        /// The font last selected is kept here because the context cannot report it, and text
        /// placement and measuring need its metrics.
        /// </summary>
        Font _font;
        readonly Stack<Font> _fonts = new Stack<Font>();

        /// <summary>
        /// Set during a BeginLines run; _linesEmpty tells whether the run has added a segment yet,
        /// and _linesEndX and _linesEndY hold where the last segment ended.
        /// </summary>
        bool _inLines = false;
        bool _linesEmpty = true;
        float _linesEndX, _linesEndY;

        public CoreGraphicsGraphics(CGContext c, bool flipped)
        {
            _c = c;
            _flipped = flipped;
            _c.SetLineCap(CGLineCap.Round);
            _c.SetLineJoin(CGLineJoin.Round);
            SetFont(Font.SystemFontOfSize(16));
        }

        /// <summary>
        /// Drawing is immediate, so there is nothing to keep per entity.
        /// </summary>
        public void BeginEntity(object entity)
        {
        }

        public void Clear(Color color)
        {
            SetColor(color);
            // Fills the clip's bounding box, the area drawing can still reach; the colour stays
            // set afterwards.
            _c.FillRect(_c.GetClipBoundingBox());
        }

        public void SetColor(Color color)
        {
            float r = color.Red / 255f, g = color.Green / 255f, b = color.Blue / 255f, a = color.Alpha / 255f;
            _c.SetFillColor(r, g, b, a);
            _c.SetStrokeColor(r, g, b, a);
        }

        public void SetFont(Font font)
        {
            _font = font;
            _c.SelectFont(FontName(font), font.Size, CGTextEncoding.MacRoman);
        }

        public IFontMetrics GetFontMetrics()
        {
            return new CoreGraphicsFontMetrics(this, _font);
        }

        public void SaveState()
        {
            _c.SaveState();
            // Saving the current font lets RestoreState return to it; without a matching
            // SaveState, Pop throws InvalidOperationException.
            _fonts.Push(_font);
        }

        public void RestoreState()
        {
            _c.RestoreState();
            _font = _fonts.Pop();
        }

        public void SetClippingRect(float x, float y, float width, float height)
        {
            _c.ClipToRect(new CGRect(x, y, width, height));
        }

        public void FillRect(float x, float y, float width, float height)
        {
            _c.FillRect(new CGRect(x, y, width, height));
        }

        public void DrawRect(float x, float y, float width, float height, float w)
        {
            _c.SetLineWidth(w);
            _c.AddRect(new CGRect(x, y, width, height));
            _c.StrokePath();
        }

        public void FillRoundedRect(float x, float y, float width, float height, float radius)
        {
            AddRoundedRect(x, y, width, height, radius);
            _c.FillPath();
        }

        public void DrawRoundedRect(float x, float y, float width, float height, float radius, float w)
        {
            _c.SetLineWidth(w);
            AddRoundedRect(x, y, width, height, radius);
            _c.StrokePath();
        }

        void AddRoundedRect(float x, float y, float width, float height, float radius)
        {
            // Clamps the radius to half the shorter side: width 40, height 20 and radius 15 give r
            // = 10, so the short ends become half circles.
            var r = Math.Min(radius, Math.Min(width, height) / 2);
            // Starts on the top edge past the first corner; each AddArcToPoint runs along one side
            // and rounds the next corner, ending back at the start.
            _c.MoveTo(x + r, y);
            _c.AddArcToPoint(x + width, y, x + width, y + height, r);
            _c.AddArcToPoint(x + width, y + height, x, y + height, r);
            _c.AddArcToPoint(x, y + height, x, y, r);
            _c.AddArcToPoint(x, y, x + width, y, r);
            _c.ClosePath();
        }

        public void FillOval(float x, float y, float width, float height)
        {
            _c.AddEllipseInRect(new CGRect(x, y, width, height));
            _c.FillPath();
        }

        public void DrawOval(float x, float y, float width, float height, float w)
        {
            _c.SetLineWidth(w);
            _c.AddEllipseInRect(new CGRect(x, y, width, height));
            _c.StrokePath();
        }

        public void FillArc(float cx, float cy, float radius, float startAngle, float endAngle)
        {
            // The angles run counterclockwise on screen; with y down that is the negated angles,
            // going the other way round.
            _c.MoveTo(cx, cy);
            // For example, from 0 to π/2 in a flipped context the arc runs from (cx + r, cy) to
            // (cx, cy - r), the point above the centre.
            if (_flipped)
                _c.AddArc(cx, cy, radius, -startAngle, -endAngle, true);
            else
                _c.AddArc(cx, cy, radius, startAngle, endAngle, false);
            // Closing back to the centre makes the fill a pie slice rather than a segment.
            _c.ClosePath();
            _c.FillPath();
        }

        public void FillPolygon(Polygon poly)
        {
            if (AddPolygon(poly))
                _c.FillPath();
        }

        public void DrawPolygon(Polygon poly, float w)
        {
            _c.SetLineWidth(w);
            if (AddPolygon(poly))
                _c.StrokePath();
        }

        bool AddPolygon(Polygon poly)
        {
            // An empty polygon adds no path, so nothing is filled or stroked.
            if (poly.Count == 0)
                return false;
            _c.MoveTo(poly.Points[0].X, poly.Points[0].Y);
            for (var i = 1; i < poly.Count; i++)
                _c.AddLineToPoint(poly.Points[i].X, poly.Points[i].Y);
            _c.ClosePath();
            return true;
        }

        public void BeginLines(bool rounded)
        {
            // Strokes any run still open so its segments are not mixed into the new one.
            EndLines();
            _inLines = true;
            _linesEmpty = true;
            _c.SetLineCap(rounded ? CGLineCap.Round : CGLineCap.Butt);
            _c.SetLineJoin(rounded ? CGLineJoin.Round : CGLineJoin.Miter);
        }

        public void DrawLine(float sx, float sy, float ex, float ey, float w)
        {
            // Inside a run, only the width set last is in force when EndLines strokes, so it
            // applies to the whole path.
            _c.SetLineWidth(w);
            if (_inLines)
            {
                // A line that starts where the last one ended continues the path.
                if (_linesEmpty || _linesEndX != sx || _linesEndY != sy)
                    _c.MoveTo(sx, sy);
                // (0,0)-(10,0) then (10,0)-(10,10) skips the second MoveTo, giving one subpath
                // with a join at (10,0); the ends are compared exactly as floats.
                _c.AddLineToPoint(ex, ey);
                _linesEndX = ex;
                _linesEndY = ey;
                _linesEmpty = false;
            }
            else
            {
                _c.MoveTo(sx, sy);
                _c.AddLineToPoint(ex, ey);
                _c.StrokePath();
            }
        }

        public void EndLines()
        {
            if (!_inLines)
                return;
            _inLines = false;
            if (!_linesEmpty)
                _c.StrokePath();
            _c.SetLineCap(CGLineCap.Round);
            _c.SetLineJoin(CGLineJoin.Round);
        }

        public void DrawString(string s, float x, float y)
        {
            // The y given is the top of the text, but Core Graphics places text by its baseline,
            // one ascent below the top.
            var ascent = Metrics(_font).Ascent;
            _c.SetTextDrawingMode(CGTextDrawingMode.Fill);
            // In a flipped context glyphs would come out upside down, so the text matrix turns
            // them back; the baseline is then y + ascent, and with y up it is y - ascent.
            _c.TextMatrix = _flipped ? CGAffineTransform.MakeScale(1, -1) : CGAffineTransform.MakeIdentity();
            _c.ShowTextAtPoint(x, _flipped ? y + ascent : y - ascent, s);
        }

        public void DrawString(string s, float x, float y, float width, float height, LineBreakMode lineBreak, TextAlignment align)
        {
            // Uses the context's own SaveState, not this class's, so the clip is undone without
            // touching the font stack.
            if (lineBreak == LineBreakMode.Clip)
            {
                _c.SaveState();
                _c.ClipToRect(new CGRect(x, y, width, height));
            }
            var dx = 0f;
            if (align == TextAlignment.Center || align == TextAlignment.Right)
            {
                var sw = MeasureString(_font, s);
                // Width 100 and text 40 wide give dx 30 centred and 60 right-aligned; height
                // serves only the clip, and text is not wrapped.
                dx = align == TextAlignment.Center ? (width - sw) / 2 : width - sw;
            }
            DrawString(s, x + dx, y);
            if (lineBreak == LineBreakMode.Clip)
                _c.RestoreState();
        }

        public IImage ImageFromFile(string path)
        {
            // The path is looked up as an image resource in the main bundle; only PNG data is
            // decoded, and a failed decode also yields null.
            var file = NSBundle.MainBundle.PathForImageResource(path);
            if (file == null)
                return null;
            var image = CGImage.FromPNG(new CGDataProvider(file), null, false, CGColorRenderingIntent.Default);
            return image == null ? null : new CoreGraphicsImage(image);
        }

        public void DrawImage(IImage img, float x, float y, float width, float height)
        {
            // Only images made by this class's ImageFromFile pass this cast.
            var image = ((CoreGraphicsImage)img).Image;
            if (_flipped)
            {
                // Images draw bottom up, so they are flipped back about their own box.
                _c.SaveState();
                // Moves the origin to the box's bottom edge and flips y, so the image drawn at
                // (0,0) in that local space lands upright in the box.
                _c.TranslateCTM(x, y + height);
                _c.ScaleCTM(1, -1);
                _c.DrawImage(new CGRect(0, 0, width, height), image);
                _c.RestoreState();
            }
            else
            {
                _c.DrawImage(new CGRect(x, y, width, height), image);
            }
        }

        class CoreGraphicsImage : IImage
        {
            public readonly CGImage Image;

            public CoreGraphicsImage(CGImage image)
            {
                Image = image;
            }
        }

        static string FontName(Font font)
        {
            return font.IsBold ? font.FontFamily + "-Bold" : font.FontFamily;
        }

        /// <summary>
        /// Measures by showing the text invisibly and reading how far the text position moved.
        /// </summary>
        float MeasureString(Font font, string s)
        {
            _c.SaveState();
            _c.SelectFont(FontName(font), font.Size, CGTextEncoding.MacRoman);
            _c.SetTextDrawingMode(CGTextDrawingMode.Invisible);
            _c.ShowTextAtPoint(0, 0, s);
            // After showing the string from the origin, the text position's x equals the string's
            // advance width.
            var width = (float)_c.TextPosition.X;
            // Restoring undoes the font selection and invisible mode, leaving the current font and
            // drawing mode as they were.
            _c.RestoreState();
            return width;
        }

        class FontVerticalMetrics
        {
            public float Ascent;
            public float Height;
        }

        /// <summary>
        /// Shared by every instance and keyed by face name and size, such as Helvetica-Bold/16, so
        /// each face and size is read from its CGFont once.
        /// </summary>
        static readonly Dictionary<string, FontVerticalMetrics> _fontMetrics = new Dictionary<string, FontVerticalMetrics>();

        /// <summary>
        /// The font's ascent and line height at its size, from the font's design units.
        /// </summary>
        static FontVerticalMetrics Metrics(Font font)
        {
            var key = FontName(font) + "/" + font.Size;
            FontVerticalMetrics m;
            if (!_fontMetrics.TryGetValue(key, out m))
            {
                var cgfont = CGFont.CreateWithFontName(FontName(font));
                // With 1000 units per em, ascent 750, descent -250, leading 0 and size 16, the
                // scale is 0.016, Ascent 12 and Height 16.
                var scale = font.Size / (float)cgfont.UnitsPerEm;
                m = new FontVerticalMetrics
                {
                    Ascent = cgfont.Ascent * scale,
                    // Descent is negative, below the baseline.
                    Height = (cgfont.Ascent - cgfont.Descent + cgfont.Leading) * scale,
                };
                _fontMetrics[key] = m;
            }
            return m;
        }

        class CoreGraphicsFontMetrics : IFontMetrics
        {
            readonly CoreGraphicsGraphics _g;
            /// <summary>
            /// The font current when GetFontMetrics was called; later SetFont calls do not change
            /// what this object measures.
            /// </summary>
            readonly Font _font;

            public CoreGraphicsFontMetrics(CoreGraphicsGraphics g, Font font)
            {
                _g = g;
                _font = font;
            }

            public int StringWidth(string str, int startIndex, int length)
            {
                // Substring throws when startIndex and length reach outside the string; the width
                // is rounded up to whole units.
                return (int)Math.Ceiling(_g.MeasureString(_font, str.Substring(startIndex, length)));
            }

            public int Height
            {
                get { return (int)Math.Ceiling(Metrics(_font).Height); }
            }
        }
    }
}
