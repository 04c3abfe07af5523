/*
 * Adds a Euclidean distance extension for PointF values, computed in float from coordinate
 * differences.
 */
using System;
using System.Drawing;

namespace Circuit
{
    public static class PointEx
    {
        public static float DistanceTo(this PointF a, PointF b)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            return (float)Math.Sqrt (dx * dx + dy * dy);
        }
    }
}
