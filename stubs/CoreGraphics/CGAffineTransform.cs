// Stands in for CoreGraphics.CGAffineTransform of Xamarin.Mac; the stand-in keeps its CTMs and
// view transforms in it.
using System;
using SkiaSharp;

namespace CoreGraphics
{
	public struct CGAffineTransform
	{
		public nfloat xx, yx, xy, yy, x0, y0;

		internal CGAffineTransform (nfloat xx, nfloat yx, nfloat xy, nfloat yy, nfloat x0, nfloat y0)
		{
			this.xx = xx; this.yx = yx; this.xy = xy; this.yy = yy; this.x0 = x0; this.y0 = y0;
		}

		public static CGAffineTransform MakeIdentity () => Identity;

		public static CGAffineTransform MakeScale (nfloat sx, nfloat sy) => Scale (sx, sy);

		internal static CGAffineTransform Identity => new CGAffineTransform (1, 0, 0, 1, 0, 0);
		internal static CGAffineTransform Translation (double tx, double ty) => new CGAffineTransform (1, 0, 0, 1, (nfloat)tx, (nfloat)ty);
		internal static CGAffineTransform Scale (double sx, double sy) => new CGAffineTransform ((nfloat)sx, 0, 0, (nfloat)sy, 0, 0);

		/// <summary>a, then b.</summary>
		internal static CGAffineTransform Then (CGAffineTransform a, CGAffineTransform b)
		{
			return new CGAffineTransform (
				a.xx * b.xx + a.yx * b.xy,
				a.xx * b.yx + a.yx * b.yy,
				a.xy * b.xx + a.yy * b.xy,
				a.xy * b.yx + a.yy * b.yy,
				a.x0 * b.xx + a.y0 * b.xy + b.x0,
				a.x0 * b.yx + a.y0 * b.yy + b.y0);
		}

		/// <summary>
		/// A singular matrix (zero determinant) gives the identity in this stub, while Quartz's
		/// inversion returns such a matrix unchanged.
		/// </summary>
		internal CGAffineTransform Inverted ()
		{
			double det = xx * yy - yx * xy;
			if (det == 0)
				return Identity;
			var ixx = yy / det;
			var iyx = -yx / det;
			var ixy = -xy / det;
			var iyy = xx / det;
			return new CGAffineTransform ((nfloat)ixx, (nfloat)iyx, (nfloat)ixy, (nfloat)iyy,
				(nfloat)(-(x0 * ixx + y0 * ixy)), (nfloat)(-(x0 * iyx + y0 * iyy)));
		}

		internal CGPoint Apply (CGPoint p) => new CGPoint (xx * p.X + xy * p.Y + x0, yx * p.X + yy * p.Y + y0);

		internal CGRect Apply (CGRect r)
		{
			var a = Apply (new CGPoint (r.X, r.Y));
			var b = Apply (new CGPoint (r.X + r.Width, r.Y + r.Height));
			var x = Math.Min (a.X, b.X);
			var y = Math.Min (a.Y, b.Y);
			return new CGRect (x, y, Math.Abs (b.X - a.X), Math.Abs (b.Y - a.Y));
		}

		internal SKMatrix ToSKMatrix () => new SKMatrix ((float)xx, (float)xy, (float)x0, (float)yx, (float)yy, (float)y0, 0, 0, 1);
	}
}
