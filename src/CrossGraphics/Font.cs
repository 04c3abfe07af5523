using System;

namespace CrossGraphics
{
    public class Font
    {
        public Font(string fontFamily, FontOptions options, int size)
        {
            FontFamily = fontFamily;
            Options = options;
            Size = size;
        }

        public string FontFamily { get; private set; }
        public FontOptions Options { get; private set; }

        /// <summary>
        /// Point size, the em height in drawing units.
        /// </summary>
        public int Size { get; private set; }

        public bool IsBold
        {
            get { return (Options & FontOptions.Bold) != 0; }
        }

        public static Font SystemFontOfSize(int size)
        {
            return new Font("Helvetica", FontOptions.None, size);
        }

        public static Font BoldSystemFontOfSize(int size)
        {
            return new Font("Helvetica", FontOptions.Bold, size);
        }
    }

    /// <summary>
    /// Measures text in the font last set on the graphics that made it.
    /// </summary>
    public interface IFontMetrics
    {
        int StringWidth(string str, int startIndex, int length);

        /// <summary>
        /// Line height: ascent plus descent plus leading.
        /// </summary>
        int Height { get; }
    }

    public static class FontMetricsEx
    {
        public static int StringWidth(this IFontMetrics fm, string str)
        {
            return fm.StringWidth(str, 0, str.Length);
        }
    }

    /// <summary>
    /// Metrics for surfaces with no font engine behind them (SVG, no output): widths come from
    /// typical sans-serif advances in ems, heights from the point size.
    /// </summary>
    class EstimatedFontMetrics : IFontMetrics
    {
        public const double Ascent = 0.9;
        public const double Descent = 0.25;

        readonly Font _font;

        public EstimatedFontMetrics(Font font)
        {
            _font = font;
        }

        public int StringWidth(string str, int startIndex, int length)
        {
            var ems = 0.0;
            for (var i = startIndex; i < startIndex + length; i++)
                ems += CharWidth(str[i]);
            if (_font.IsBold)
                ems *= 1.08;
            return (int)Math.Ceiling(ems * _font.Size);
        }

        public int Height
        {
            get { return (int)Math.Ceiling(_font.Size * (Ascent + Descent)); }
        }

        static double CharWidth(char c)
        {
            if (" .,:;'!|iIjlt()[]".IndexOf(c) >= 0)
                return 0.28;
            if ("mwMW".IndexOf(c) >= 0)
                return 0.85;
            if (char.IsUpper(c))
                return 0.67;
            return 0.56;
        }
    }
}
