// Stands in for CoreGraphics.CGPoint, CGSize and CGRect of Xamarin.Mac.
using System;
using System.Drawing;

namespace CoreGraphics
{
	public struct CGPoint
	{
		public nfloat X;
		public nfloat Y;

		public CGPoint (nfloat x, nfloat y) { X = x; Y = y; }
		public CGPoint (double x, double y) { X = (nfloat)x; Y = (nfloat)y; }

		public static readonly CGPoint Empty;

		public static explicit operator CGPoint (PointF p) => new CGPoint (p.X, p.Y);
		public static explicit operator CGPoint (Point p) => new CGPoint (p.X, p.Y);

		public static bool operator == (CGPoint a, CGPoint b) => a.X == b.X && a.Y == b.Y;
		public static bool operator != (CGPoint a, CGPoint b) => !(a == b);
		public override bool Equals (object obj) => obj is CGPoint p && p == this;
		public override int GetHashCode () => HashCode.Combine (X, Y);
		public override string ToString () => "{X=" + X + ", Y=" + Y + "}";
	}

	public struct CGSize
	{
		public nfloat Width;
		public nfloat Height;

		public CGSize (nfloat width, nfloat height) { Width = width; Height = height; }
		public CGSize (double width, double height) { Width = (nfloat)width; Height = (nfloat)height; }

		public static readonly CGSize Empty;

		public static bool operator == (CGSize a, CGSize b) => a.Width == b.Width && a.Height == b.Height;
		public static bool operator != (CGSize a, CGSize b) => !(a == b);
		public override bool Equals (object obj) => obj is CGSize s && s == this;
		public override int GetHashCode () => HashCode.Combine (Width, Height);
		public override string ToString () => "{Width=" + Width + ", Height=" + Height + "}";
	}

	public struct CGRect
	{
		public nfloat X;
		public nfloat Y;
		public nfloat Width;
		public nfloat Height;

		public CGRect (nfloat x, nfloat y, nfloat width, nfloat height) { X = x; Y = y; Width = width; Height = height; }
		public CGRect (double x, double y, double width, double height) : this ((nfloat)x, (nfloat)y, (nfloat)width, (nfloat)height) { }
		public CGRect (CGPoint location, CGSize size) : this (location.X, location.Y, size.Width, size.Height) { }

		public static readonly CGRect Empty;

		public CGPoint Location {
			get { return new CGPoint (X, Y); }
			set { X = value.X; Y = value.Y; }
		}

		public CGSize Size {
			get { return new CGSize (Width, Height); }
			set { Width = value.Width; Height = value.Height; }
		}

		public nfloat Left => X;
		public nfloat Top => Y;
		public nfloat Right => X + Width;
		public nfloat Bottom => Y + Height;

		public void Inflate (nfloat x, nfloat y)
		{
			X -= x;
			Y -= y;
			Width += 2 * x;
			Height += 2 * y;
		}

		internal static CGRect Intersect (CGRect a, CGRect b)
		{
			var x = (nfloat)Math.Max (a.X, b.X);
			var y = (nfloat)Math.Max (a.Y, b.Y);
			var r = (nfloat)Math.Min (a.Right, b.Right);
			var bt = (nfloat)Math.Min (a.Bottom, b.Bottom);
			return r < x || bt < y ? Empty : new CGRect (x, y, r - x, bt - y);
		}

		internal static CGRect Union (CGRect a, CGRect b)
		{
			var x = (nfloat)Math.Min (a.X, b.X);
			var y = (nfloat)Math.Min (a.Y, b.Y);
			return new CGRect (x, y, (nfloat)Math.Max (a.Right, b.Right) - x, (nfloat)Math.Max (a.Bottom, b.Bottom) - y);
		}

		public static explicit operator CGRect (Rectangle r) => new CGRect (r.X, r.Y, r.Width, r.Height);

		public static bool operator == (CGRect a, CGRect b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
		public static bool operator != (CGRect a, CGRect b) => !(a == b);
		public override bool Equals (object obj) => obj is CGRect r && r == this;
		public override int GetHashCode () => HashCode.Combine (X, Y, Width, Height);
		public override string ToString () => "{X=" + X + ",Y=" + Y + ",Width=" + Width + ",Height=" + Height + "}";
	}
}
