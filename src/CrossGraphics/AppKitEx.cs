using System.Drawing;
using AppKit;
using CoreGraphics;

namespace CrossGraphics.AppKit
{
    /// <summary>
    /// Conversions between CrossGraphics and System.Drawing values and their AppKit and Core
    /// Graphics counterparts.
    /// </summary>
    public static class AppKitEx
    {
        public static NSColor GetNSColor(this Color c)
        {
            return NSColor.FromDeviceRgba(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f);
        }

        public static PointF ToPointF(this CGPoint p)
        {
            return new PointF((float)p.X, (float)p.Y);
        }

        public static RectangleF ToRectangleF(this CGRect r)
        {
            return new RectangleF((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
        }
    }
}
