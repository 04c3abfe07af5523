/*
 * Builds bounding rectangles around circuit points: the first point seeds the box, and each later
 * point grows its left, top, right or bottom edge through ExpandToInclude.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Circuit
{
    public static class RectangleEx
    {
        public static void ExpandToInclude(ref Rectangle box, CircuitPoint p)
        {
            if (p.X < box.X) {
                // Width grows by the old left edge minus p.X before X moves, so the right edge
                // stays put.
                box.Width += box.X - p.X;
                box.X = p.X;
            }
            else if (p.X > box.Right) {
                box.Width += p.X - box.Right;
            }
            if (p.Y < box.Y) {
                box.Height += box.Y - p.Y;
                box.Y = p.Y;
            }
            else if (p.Y > box.Bottom) {
                box.Height += p.Y - box.Bottom;
            }
        }

        public static Point GetCenter(this Rectangle r)
        {
            // Integer division rounds down, so a width of 5 at X=0 gives a centre X of 2.
            return new Point (r.X + r.Width / 2, r.Y + r.Height / 2);
        }

        public static Rectangle GetBoundingBox(this IEnumerable<CircuitPoint> pts)
        {
            bool first = true;
            Rectangle box = new Rectangle ();
            foreach (var p in pts) {
                if (first) {
                    first = false;
                    box.X = p.X;
                    box.Y = p.Y;
                } else {
                    ExpandToInclude (ref box, p);
                }
            }
            // An empty sequence yields the default zero rectangle; a single point yields a
            // zero-size box at that point.
            return box;
        }
    }
}
