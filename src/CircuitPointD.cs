namespace Circuit {
    /// <summary>
    /// Double-precision counterpart of CircuitPoint, for positions between grid points.
    /// </summary>
    public struct CircuitPointD {
        public double X;
        public double Y;

        public CircuitPointD(double x, double y) {
            X = x;
            Y = y;
        }

        public CircuitPointD(CircuitPoint p) {
            X = p.X;
            Y = p.Y;
        }

        /// <summary>
        /// The point f of the way from a to b, moved g to the side (see CircuitElm.interpPoint).
        /// </summary>
        public static void InterpPoint(ref CircuitPointD a, ref CircuitPointD b, out CircuitPointD c, double f, double g) {
            double gx = b.Y - a.Y;
            double gy = a.X - b.X;
            double len = System.Math.Sqrt(gx * gx + gy * gy);
            g = len == 0 ? 0 : g / len;
            c.X = a.X * (1 - f) + b.X * f + g * gx;
            c.Y = a.Y * (1 - f) + b.Y * f + g * gy;
        }

        /// <summary>
        /// The two points f of the way from a to b, g to either side.
        /// </summary>
        public static void InterpPoint2(ref CircuitPointD a, ref CircuitPointD b, out CircuitPointD c, out CircuitPointD d, double f, double g) {
            InterpPoint(ref a, ref b, out c, f, g);
            InterpPoint(ref a, ref b, out d, f, -g);
        }

        public CircuitPointD Normalize() {
            double len = System.Math.Sqrt(X * X + Y * Y);
            return len == 0 ? this : new CircuitPointD(X / len, Y / len);
        }

        public double Dot(CircuitPointD p) {
            return X * p.X + Y * p.Y;
        }

        public override string ToString() {
            return string.Format("[{0}, {1}]", X, Y);
        }
    }
}
