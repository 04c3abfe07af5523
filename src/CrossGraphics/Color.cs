namespace CrossGraphics
{
    /// <summary>
    /// An RGBA colour with components from 0 to 255. It is a class, so null stands for "no colour"
    /// (an element without a highlight).
    /// </summary>
    public class Color
    {
        public Color(int red, int green, int blue)
            : this(red, green, blue, 255)
        {
        }

        public Color(int red, int green, int blue, int alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        public int Red { get; private set; }
        public int Green { get; private set; }
        public int Blue { get; private set; }
        public int Alpha { get; private set; }

        public Color WithAlpha(int alpha)
        {
            return new Color(Red, Green, Blue, alpha);
        }
    }

    public static class Colors
    {
        public static readonly Color Black = new Color(0, 0, 0);
        public static readonly Color DarkGray = new Color(64, 64, 64);
        public static readonly Color Gray = new Color(128, 128, 128);
        public static readonly Color LightGray = new Color(192, 192, 192);
        public static readonly Color Red = new Color(255, 0, 0);
        public static readonly Color White = new Color(255, 255, 255);
    }
}
