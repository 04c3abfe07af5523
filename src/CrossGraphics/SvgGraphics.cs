/*
 * Turns IGraphics calls into SVG 1.1 text written straight to a TextWriter as they happen, so
 * BeginDrawing must come first and EndDrawing last. Colour, font and clip live in a State that
 * SaveState copies and RestoreState pops, and each shape reads them when written. Clip rectangles
 * become clipPath elements written inline with fresh ids. Lines in a BeginLines run are buffered
 * as path data and written as one path when the run ends, a new entity starts or drawing ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace CrossGraphics
{
    /// <summary>
    /// Writes what is drawn as an SVG document. The view box is the drawing area given, each
    /// entity becomes a group, and a run of lines between BeginLines and EndLines becomes one path.
    /// </summary>
    public class SvgGraphics : IGraphics
    {
        /// <summary>
        /// A shallow copy is enough because the setters replace fields rather than changing the
        /// Color or Font objects, which have only private setters.
        /// </summary>
        class State
        {
            public Color Color;
            public Font Font;
            public string ClipId;

            public State Clone()
            {
                return (State)MemberwiseClone();
            }
        }

        readonly TextWriter _writer;
        readonly RectangleF _viewBox;
        State _state = new State { Color = Colors.Black, Font = Font.SystemFontOfSize(16) };
        readonly Stack<State> _states = new Stack<State>();
        /// <summary>
        /// True while a g element is open; BeginEntity and EndDrawing close it, and _nextClipId
        /// numbers clips clip0, clip1 and so on.
        /// </summary>
        bool _inGroup = false;
        int _nextClipId = 0;

        bool _inLines = false;
        bool _linesRounded = false;
        /// <summary>
        /// Width and path data of the open lines run; _linesEnd is where its last segment ended.
        /// </summary>
        float _linesWidth = 1;
        readonly StringBuilder _linesPath = new StringBuilder();
        PointF _linesEnd;

        public SvgGraphics(TextWriter writer, RectangleF viewBox)
        {
            _writer = writer;
            _viewBox = viewBox;
            IncludeXmlAndDoctype = true;
        }

        /// <summary>
        /// Set to false when the SVG goes inside another document, such as an HTML page.
        /// </summary>
        public bool IncludeXmlAndDoctype { get; set; }

        public void BeginDrawing()
        {
            if (IncludeXmlAndDoctype)
            {
                _writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                _writer.WriteLine("<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">");
            }
            // The view box sets both size and origin: (10, 20, 300, 200) gives width 300, height
            // 200 and viewBox 10 20 300 200.
            _writer.WriteLine("<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" version=\"1.1\" width=\"{0}\" height=\"{1}\" viewBox=\"{2} {3} {0} {1}\">",
                F(_viewBox.Width), F(_viewBox.Height), F(_viewBox.X), F(_viewBox.Y));
        }

        public void EndDrawing()
        {
            // Pending lines are written first so their path lands inside the last group, before
            // the closing tags.
            EndLines();
            if (_inGroup)
            {
                _writer.WriteLine("</g>");
                _inGroup = false;
            }
            _writer.WriteLine("</svg>");
        }

        public void BeginEntity(object entity)
        {
            // Ending lines first keeps a run from the previous entity inside that entity's group;
            // the entity object itself is not written.
            EndLines();
            if (_inGroup)
                _writer.WriteLine("</g>");
            _writer.WriteLine("<g>");
            _inGroup = true;
        }

        public void Clear(Color color)
        {
            // Covers the view box; the colour is used for this rect only and stays out of the
            // state, and no clip is applied.
            _writer.WriteLine("<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\"{4} />",
                F(_viewBox.X), F(_viewBox.Y), F(_viewBox.Width), F(_viewBox.Height), Paint("fill", color));
        }

        public void SetColor(Color color)
        {
            _state.Color = color;
        }

        public void SetFont(Font font)
        {
            _state.Font = font;
        }

        public IFontMetrics GetFontMetrics()
        {
            return new EstimatedFontMetrics(_state.Font);
        }

        public void SaveState()
        {
            // The copy goes on the stack while drawing goes on with the current state, so later
            // changes are dropped by RestoreState.
            _states.Push(_state.Clone());
        }

        public void RestoreState()
        {
            _state = _states.Pop();
        }

        public void SetClippingRect(float x, float y, float width, float height)
        {
            // The new clip replaces the state's clip id rather than combining with it;
            // RestoreState brings the earlier id back.
            _state.ClipId = WriteClipPath(x, y, width, height);
        }

        public void FillRect(float x, float y, float width, float height)
        {
            WriteRect(x, y, width, height, 0, Fill());
        }

        public void DrawRect(float x, float y, float width, float height, float w)
        {
            WriteRect(x, y, width, height, 0, Stroke(w));
        }

        public void FillRoundedRect(float x, float y, float width, float height, float radius)
        {
            WriteRect(x, y, width, height, radius, Fill());
        }

        public void DrawRoundedRect(float x, float y, float width, float height, float radius, float w)
        {
            WriteRect(x, y, width, height, radius, Stroke(w));
        }

        public void FillOval(float x, float y, float width, float height)
        {
            WriteEllipse(x, y, width, height, Fill());
        }

        public void DrawOval(float x, float y, float width, float height, float w)
        {
            WriteEllipse(x, y, width, height, Stroke(w));
        }

        public void FillArc(float cx, float cy, float radius, float startAngle, float endAngle)
        {
            // Angles run counterclockwise on screen, so y is negated; SVG's sweep flag 0 is that
            // same direction.
            var sx = cx + radius * Math.Cos(startAngle);
            // For centre (0, 0), radius 10 and angles 0 to π/2: start (10, 0), end (0, -10), the
            // point above the centre, with large 0 and sweep 0.
            var sy = cy - radius * Math.Sin(startAngle);
            var ex = cx + radius * Math.Cos(endAngle);
            var ey = cy - radius * Math.Sin(endAngle);
            // Spans over half a circle need the large-arc flag; a decreasing angle reverses the
            // sweep.
            var large = Math.Abs(endAngle - startAngle) > Math.PI ? 1 : 0;
            var sweep = endAngle >= startAngle ? 0 : 1;
            WriteShape("path", string.Format("d=\"M {0} {1} L {2} {3} A {4} {4} 0 {5} {6} {7} {8} Z\"",
                F(cx), F(cy), F(sx), F(sy), F(radius), large, sweep, F(ex), F(ey)), Fill());
        }

        public void FillPolygon(Polygon poly)
        {
            // A polygon element closes itself; an empty polygon gives an empty points list.
            WriteShape("polygon", "points=\"" + Points(poly) + "\"", Fill());
        }

        public void DrawPolygon(Polygon poly, float w)
        {
            WriteShape("polygon", "points=\"" + Points(poly) + "\"", Stroke(w) + " stroke-linejoin=\"round\"");
        }

        public void BeginLines(bool rounded)
        {
            EndLines();
            _inLines = true;
            _linesRounded = rounded;
        }

        public void DrawLine(float sx, float sy, float ex, float ey, float w)
        {
            if (_inLines)
            {
                // A line that starts where the last one ended continues the path.
                if (_linesPath.Length == 0 || _linesEnd.X != sx || _linesEnd.Y != sy)
                    _linesPath.AppendFormat("M {0} {1} ", F(sx), F(sy));
                // (0,0)-(10,0) then (10,0)-(10,10) gives M 0 0 L 10 0 L 10 10; the ends are
                // compared exactly as floats.
                _linesPath.AppendFormat("L {0} {1} ", F(ex), F(ey));
                _linesEnd = new PointF(ex, ey);
                // The width of the last line drawn is used for the whole path.
                _linesWidth = w;
            }
            else
            {
                WriteShape("line", string.Format("x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\"", F(sx), F(sy), F(ex), F(ey)),
                    Stroke(w) + " stroke-linecap=\"round\"");
            }
        }

        public void EndLines()
        {
            if (!_inLines)
                return;
            _inLines = false;
            if (_linesPath.Length == 0)
                return;
            var style = _linesRounded ?
                " stroke-linecap=\"round\" stroke-linejoin=\"round\"" :
                " stroke-linecap=\"butt\" stroke-linejoin=\"miter\"";
            WriteShape("path", "d=\"" + _linesPath.ToString().TrimEnd() + "\"", Stroke(_linesWidth) + style);
            // Emptying the buffer also makes the next run's first line start with M.
            _linesPath.Clear();
        }

        public void DrawString(string s, float x, float y)
        {
            WriteText(s, x, y, "start");
        }

        public void DrawString(string s, float x, float y, float width, float height, LineBreakMode lineBreak, TextAlignment align)
        {
            // The clip in effect is put back afterwards, so the box clip applies to this text
            // only.
            var clip = _state.ClipId;
            if (lineBreak == LineBreakMode.Clip)
                _state.ClipId = WriteClipPath(x, y, width, height);
            // The anchor sets which point of the text sits at x: middle at the box's centre, end
            // at its right edge; height serves only the clip, and text is not wrapped.
            if (align == TextAlignment.Center)
                WriteText(s, x + width / 2, y, "middle");
            else if (align == TextAlignment.Right)
                WriteText(s, x + width, y, "end");
            else
                WriteText(s, x, y, "start");
            _state.ClipId = clip;
        }

        public IImage ImageFromFile(string path)
        {
            // File.Exists resolves a relative path against the current directory; the file is read
            // only when drawn.
            return File.Exists(path) ? new SvgImage(path) : null;
        }

        public void DrawImage(IImage img, float x, float y, float width, float height)
        {
            // The image is embedded, so the SVG stands alone.
            var path = ((SvgImage)img).Path;
            // Any extension other than .png, compared ignoring case, is labelled JPEG.
            var type = Path.GetExtension(path).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg";
            // preserveAspectRatio none stretches the image to the box; only images from this
            // class's ImageFromFile pass the cast above.
            WriteShape("image", string.Format("x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" preserveAspectRatio=\"none\" xlink:href=\"data:{4};base64,{5}\"",
                F(x), F(y), F(width), F(height), type, Convert.ToBase64String(File.ReadAllBytes(path))), "");
        }

        class SvgImage : IImage
        {
            public readonly string Path;

            public SvgImage(string path)
            {
                Path = path;
            }
        }

        void WriteText(string s, float x, float y, string anchor)
        {
            var font = _state.Font;
            // SVG places text by its baseline, so it goes one estimated ascent below the top: size
            // 16 gives y + 14.4.
            var baseline = y + (float)(font.Size * EstimatedFontMetrics.Ascent);
            _writer.WriteLine("<text x=\"{0}\" y=\"{1}\" font-family=\"{2}, sans-serif\" font-size=\"{3}\"{4} text-anchor=\"{5}\"{6}{7}>{8}</text>",
                F(x), F(baseline), font.FontFamily, font.Size, font.IsBold ? " font-weight=\"bold\"" : "", anchor,
                Fill(), Clip(), Escape(s));
        }

        void WriteRect(float x, float y, float width, float height, float radius, string paint)
        {
            var attrs = string.Format("x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\"", F(x), F(y), F(width), F(height));
            // SVG itself clamps rx and ry to half the width and height, and radius 0 means square
            // corners, so the attributes are left out then.
            if (radius > 0)
                attrs += string.Format(" rx=\"{0}\" ry=\"{0}\"", F(radius));
            WriteShape("rect", attrs, paint);
        }

        void WriteEllipse(float x, float y, float width, float height, string paint)
        {
            // The ellipse is given by centre and radii: box (0, 0, 40, 20) gives cx 20, cy 10, rx
            // 20 and ry 10.
            WriteShape("ellipse", string.Format("cx=\"{0}\" cy=\"{1}\" rx=\"{2}\" ry=\"{3}\"",
                F(x + width / 2), F(y + height / 2), F(width / 2), F(height / 2)), paint);
        }

        void WriteShape(string element, string attrs, string paint)
        {
            _writer.WriteLine("<{0} {1}{2}{3} />", element, attrs, paint, Clip());
        }

        string WriteClipPath(float x, float y, float width, float height)
        {
            var id = "clip" + _nextClipId++;
            // Written inline just before the first shape that uses it; a reference by id reaches
            // it from anywhere in the document.
            _writer.WriteLine("<clipPath id=\"{0}\"><rect x=\"{1}\" y=\"{2}\" width=\"{3}\" height=\"{4}\" /></clipPath>",
                id, F(x), F(y), F(width), F(height));
            return id;
        }

        string Fill()
        {
            return Paint("fill", _state.Color);
        }

        string Stroke(float w)
        {
            // fill="none" is needed because SVG fills shapes black by default.
            return " fill=\"none\"" + Paint("stroke", _state.Color) + " stroke-width=\"" + F(w) + "\"";
        }

        string Clip()
        {
            return _state.ClipId == null ? "" : " clip-path=\"url(#" + _state.ClipId + ")\"";
        }

        /// <summary>
        /// SVG 1.1 has no alpha in its colours, so a translucent one gets an opacity attribute.
        /// </summary>
        static string Paint(string attr, Color c)
        {
            var s = string.Format(" {0}=\"rgb({1},{2},{3})\"", attr, c.Red, c.Green, c.Blue);
            // Alpha 128 adds an opacity of 0.502.
            if (c.Alpha < 255)
                s += string.Format(" {0}-opacity=\"{1}\"", attr, F(c.Alpha / 255f));
            return s;
        }

        static string Points(Polygon poly)
        {
            var sb = new StringBuilder();
            foreach (var p in poly.Points)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(F(p.X)).Append(',').Append(F(p.Y));
            }
            return sb.ToString();
        }

        static string F(double v)
        {
            // At most three decimals and a dot as decimal point whatever the current culture: 14.4
            // stays 14.4, 1/3 becomes 0.333 and 2 becomes 2.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        static string Escape(string s)
        {
            // Ampersands go first so the entities added for < and > are not escaped again.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
