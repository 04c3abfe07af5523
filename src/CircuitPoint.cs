using System;
using System.Drawing;

namespace Circuit
{
	/// <summary>
	/// A position on the circuit canvas in whole pixels. Two points are equal when their
	/// coordinates are, so points serve as dictionary keys. Directions are 1 right, -1 left,
	/// 2 down, -2 up and 0 for none, so negating one gives the opposite direction.
	/// </summary>
	public class CircuitPoint
	{
		public int X;
		public int Y;

		public CircuitPoint ()
		{
		}

		public CircuitPoint (int x, int y)
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// Rounds to the nearest pixel.
		/// </summary>
		public CircuitPoint (float x, float y)
		{
			X = (int)Math.Floor (x + 0.5f);
			Y = (int)Math.Floor (y + 0.5f);
		}

		public CircuitPoint (CircuitPoint p)
		{
			X = p.X;
			Y = p.Y;
		}

		public static implicit operator PointF (CircuitPoint p)
		{
			return new PointF (p.X, p.Y);
		}

		public void SetLocation (CircuitPoint p)
		{
			X = p.X;
			Y = p.Y;
		}

		public CircuitPoint Moved (int dx, int dy)
		{
			return new CircuitPoint (X + dx, Y + dy);
		}

		public float DistanceTo (PointF p)
		{
			float dx = p.X - X;
			float dy = p.Y - Y;
			return (float)Math.Sqrt (dx * dx + dy * dy);
		}

		public double DistanceSquaredTo (CircuitPoint p)
		{
			double dx = p.X - X;
			double dy = p.Y - Y;
			return dx * dx + dy * dy;
		}

		public CircuitPointD VectorTo (CircuitPoint p)
		{
			return new CircuitPointD (p.X - X, p.Y - Y);
		}

		/// <summary>
		/// The main axis of the step to p; a diagonal step takes the longer axis, and a tie the
		/// horizontal one.
		/// </summary>
		public int DirectionTo (CircuitPoint p)
		{
			int dx = p.X - X;
			int dy = p.Y - Y;
			if (dx == 0 && dy == 0)
				return 0;
			if (Math.Abs (dx) >= Math.Abs (dy))
				return dx > 0 ? 1 : -1;
			return dy > 0 ? 2 : -2;
		}

		/// <summary>
		/// True when this point lies on the infinite line through a and b.
		/// </summary>
		public bool IsOnLine (CircuitPoint a, CircuitPoint b)
		{
			long cross = (long)(b.X - a.X) * (Y - a.Y) - (long)(b.Y - a.Y) * (X - a.X);
			return cross == 0;
		}

		/// <summary>
		/// True when this point lies on the segment from a to b, ends included.
		/// </summary>
		public bool IsInLineSegment (CircuitPoint a, CircuitPoint b)
		{
			return IsOnLine (a, b)
				&& X >= Math.Min (a.X, b.X) && X <= Math.Max (a.X, b.X)
				&& Y >= Math.Min (a.Y, b.Y) && Y <= Math.Max (a.Y, b.Y);
		}

		public PointF ClosestPointOnLineSegment (CircuitPoint a, CircuitPoint b)
		{
			float pos;
			return ClosestPointOnLineSegment (a, b, true, out pos);
		}

		/// <summary>
		/// pos is the position of the projection along the line, 0 at a and 1 at b. With clamp the
		/// result stays between a and b.
		/// </summary>
		public PointF ClosestPointOnLineSegment (CircuitPoint a, CircuitPoint b, bool clamp, out float pos)
		{
			float dx = b.X - a.X;
			float dy = b.Y - a.Y;
			float ll = dx * dx + dy * dy;
			if (ll == 0) {
				pos = 0;
				return new PointF (a.X, a.Y);
			}
			pos = ((X - a.X) * dx + (Y - a.Y) * dy) / ll;
			float u = pos;
			if (clamp)
				u = Math.Max (0, Math.Min (1, u));
			return new PointF (a.X + u * dx, a.Y + u * dy);
		}

		public override bool Equals (object obj)
		{
			var p = obj as CircuitPoint;
			return p != null && p.X == X && p.Y == Y;
		}

		public override int GetHashCode ()
		{
			return X * 7919 + Y;
		}

		public override string ToString ()
		{
			return string.Format ("({0}, {1})", X, Y);
		}
	}
}
