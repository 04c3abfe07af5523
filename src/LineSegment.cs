/*
 * Geometry helpers for circuit segments: point-to-segment distance, a collinear overlap test and a
 * parallel test. DistanceToLine projects the point onto the segment and clamps to its ends.
 * SegmentsOverlap uses integer cross products, settles vertical and horizontal pairs directly, and
 * otherwise relies on CircuitPoint's on-line and projection helpers.
 */
using System;
using System.Drawing;

namespace Circuit
{
    public class LineSegment
    {
        public LineSegment()
        {
        }

        public static float DistanceToLine(CircuitPoint p1, CircuitPoint p2, CircuitPoint offline)
        {
            return DistanceToLine(p1, p2, new PointF (offline.X, offline.Y));
        }

        public static float DistanceToLine(CircuitPoint p1, CircuitPoint p2, PointF p3)
        {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            float lx = p3.X - p1.X;
            float ly = p3.Y - p1.Y;
            float ll = dx * dx + dy * dy;
            // When the squared length is below the tolerance, the segment is treated as a point
            // and the distance to p1 is returned.
            if (ll < 0.000001) return (float)Math.Sqrt (lx * lx + ly * ly); // p1 is almost same as p2

            // u is the projection parameter along p1→p2: for p1=(0,0), p2=(10,0) and p3=(4,3),
            // u=0.4 and the result is 3; u outside 0..1 means an endpoint is nearest.
            float u = (lx * dx + ly * dy) / ll;
            if (u < 0) return (float)Math.Sqrt (lx * lx + ly * ly);  // closest to p1
            if (u > 1) {
                float xx = p3.X - p2.X;
                float yy = p3.Y - p2.Y;
                return (float)Math.Sqrt (xx * xx + yy * yy);  // closest to p2
            }

            float wx = p1.X + u * dx;
            float wy = p1.Y + u * dy;

            float wxx = wx - p3.X;
            float wyy = wy - p3.Y;

            return (float)Math.Sqrt (wxx * wxx + wyy * wyy); // normal segment
        }

        public static bool SegmentsOverlap(CircuitPoint a0, CircuitPoint a1, CircuitPoint b0, CircuitPoint b1)
        {
            int dxa = a1.X - a0.X;
            int dya = a1.Y - a0.Y;
            int dxb = b1.X - b0.X;
            int dyb = b1.Y - b0.Y;

            // Unequal cross products mean different directions; equal ones still include parallel,
            // offset pairs, which are checked below.
            if (dya * dxb != dxa * dyb)
                return false;

            if (dxa == 0) {
                if (a0.X != b0.X)
                    return false;
                int ay0 = a0.Y, ay1 = a1.Y;
                if (ay0 > ay1) {
                    int tmp = ay0;
                    ay0 = ay1;
                    ay1 = tmp;
                }
                int by0 = b0.Y, by1 = b1.Y;
                if (by0 > by1) {
                    int tmp = by0;
                    by0 = by1;
                    by1 = tmp;
                }
                // Strict comparisons mean spans that only touch at an end, such as 0..5 and 5..9,
                // do not overlap.
                return by1 > ay0 && by0 < ay1;
            }
            if (dya == 0) {
                if (a0.Y != b0.Y)
                    return false;
                int ax0 = a0.X, ax1 = a1.X;
                if (ax0 > ax1) {
                    int tmp = ax0;
                    ax0 = ax1;
                    ax1 = tmp;
                }
                int bx0 = b0.X, bx1 = b1.X;
                if (bx0 > bx1) {
                    int tmp = bx0;
                    bx0 = bx1;
                    bx1 = tmp;
                }
                return bx1 > ax0 && bx0 < ax1;
            }

            bool a0Overlaps = a0.IsOnLine (b0, b1);
            bool a1Overlaps = a1.IsOnLine (b0, b1);
            if (a0Overlaps && a1Overlaps) {
                float pos0, pos1;
                a0.ClosestPointOnLineSegment (b0, b1, false, out pos0);
                a1.ClosestPointOnLineSegment (b0, b1, false, out pos1);
                // If both positions are at or below 0, or both at or above 1, a lies on one side
                // of b and the segments are reported separate.
                bool separate = (pos0 <= 0 && pos1 <= 0) || (pos0 >= 1 && pos1 >= 1);
                return (!separate);
            }
            return false;
        }

        public static bool LinesAreParallel(CircuitPoint a0, CircuitPoint a1, CircuitPoint b0, CircuitPoint b1)
        {
            var da = a0.VectorTo(a1).Normalize();
            var db = b0.VectorTo(b1).Normalize();
            var dotp = da.Dot(db);
            // Taking the absolute dot product of unit vectors accepts both the same and opposite
            // directions.
            return Math.Abs(dotp) > 0.9999f;
        }
    }
}
