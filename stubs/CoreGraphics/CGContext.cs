// Stands in for CoreGraphics.CGContext of Xamarin.Mac: Quartz drawing done with SkiaSharp on a
// canvas. User space is Quartz's (y grows upward from the bottom unless the CTM flips it); paths
// are kept in device space as Quartz does, so a path keeps the CTM it was built under.
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace CoreGraphics
{
	public class CGContext : IDisposable
	{
		internal class State
		{
			public CGAffineTransform Ctm = CGAffineTransform.Identity;
			public SKColor Fill = SKColors.Black;
			public SKColor Stroke = SKColors.Black;
			public float LineWidth = 1;
			public float Alpha = 1;
			public SKStrokeCap Cap = SKStrokeCap.Butt;
			public SKStrokeJoin Join = SKStrokeJoin.Miter;
			public SKTypeface Font = Fonts.Get (false);
			public float FontSize = 12;
			public CGTextDrawingMode TextMode = CGTextDrawingMode.Fill;

			public State Clone () => (State)MemberwiseClone ();
		}

		internal SKCanvas Canvas;
		/// <summary>Maps Quartz's default user space to canvas pixels.</summary>
		internal CGAffineTransform Base;
		internal State S = new State ();
		readonly Stack<State> stack = new Stack<State> ();
		readonly SKPath path = new SKPath ();

		internal CGContext (SKCanvas canvas, CGAffineTransform baseTransform)
		{
			Canvas = canvas;
			Base = baseTransform;
		}

		/// <summary>Quartz's default space over a canvas of the given height: origin bottom left.</summary>
		internal static CGAffineTransform FlipBase (double height) => CGAffineTransform.Then (CGAffineTransform.Scale (1, -1), CGAffineTransform.Translation (0, height));

		internal CGAffineTransform Device => CGAffineTransform.Then (S.Ctm, Base);

		CGPoint ToDevice (nfloat x, nfloat y) => Device.Apply (new CGPoint (x, y));

		public void SaveState ()
		{
			stack.Push (S.Clone ());
			Canvas?.Save ();
		}

		public void RestoreState ()
		{
			if (stack.Count == 0)
				return;
			S = stack.Pop ();
			Canvas?.Restore ();
		}

		public void ScaleCTM (nfloat sx, nfloat sy)
		{
			S.Ctm = CGAffineTransform.Then (CGAffineTransform.Scale (sx, sy), S.Ctm);
		}

		public void TranslateCTM (nfloat tx, nfloat ty)
		{
			S.Ctm = CGAffineTransform.Then (CGAffineTransform.Translation (tx, ty), S.Ctm);
		}

		public void SetAlpha (nfloat alpha)
		{
			S.Alpha = (float)alpha;
		}

		public void SetLineWidth (nfloat w)
		{
			S.LineWidth = (float)w;
		}

		public void SetFillColor (nfloat gray, nfloat alpha)
		{
			S.Fill = Gray (gray, alpha);
		}

		internal void SetFillColor (SKColor c) => S.Fill = c;
		internal void SetStrokeColor (SKColor c) => S.Stroke = c;

		internal static SKColor Gray (nfloat gray, nfloat alpha)
		{
			var g = Byte (gray);
			return new SKColor (g, g, g, Byte (alpha));
		}

		internal static byte Byte (double v) => (byte)Math.Round (Math.Max (0, Math.Min (1, v)) * 255);

		public void SetFillColor (nfloat red, nfloat green, nfloat blue, nfloat alpha)
		{
			S.Fill = new SKColor (Byte (red), Byte (green), Byte (blue), Byte (alpha));
		}

		public void SetStrokeColor (nfloat red, nfloat green, nfloat blue, nfloat alpha)
		{
			S.Stroke = new SKColor (Byte (red), Byte (green), Byte (blue), Byte (alpha));
		}

		public void SetLineCap (CGLineCap cap)
		{
			S.Cap = cap == CGLineCap.Round ? SKStrokeCap.Round : SKStrokeCap.Butt;
		}

		public void SetLineJoin (CGLineJoin join)
		{
			S.Join = join == CGLineJoin.Round ? SKStrokeJoin.Round : SKStrokeJoin.Miter;
		}

		#region Paths

		public void MoveTo (nfloat x, nfloat y)
		{
			var p = ToDevice (x, y);
			path.MoveTo ((float)p.X, (float)p.Y);
		}

		public void AddLineToPoint (nfloat x, nfloat y)
		{
			var p = ToDevice (x, y);
			if (path.PointCount == 0)
				path.MoveTo ((float)p.X, (float)p.Y);
			else
				path.LineTo ((float)p.X, (float)p.Y);
		}

		public void AddRect (CGRect rect)
		{
			MoveTo (rect.X, rect.Y);
			AddLineToPoint (rect.X + rect.Width, rect.Y);
			AddLineToPoint (rect.X + rect.Width, rect.Y + rect.Height);
			AddLineToPoint (rect.X, rect.Y + rect.Height);
			path.Close ();
		}

		public void AddEllipseInRect (CGRect rect)
		{
			AddUserSegment (seg => seg.AddOval (SK (rect)), SKPathAddMode.Append);
		}

		/// <summary>Quartz's tangent arc: a line toward (x1, y1) rounded into the line toward (x2, y2).</summary>
		public void AddArcToPoint (nfloat x1, nfloat y1, nfloat x2, nfloat y2, nfloat radius)
		{
			AddUserSegment (seg => seg.ArcTo ((float)x1, (float)y1, (float)x2, (float)y2, (float)radius), SKPathAddMode.Extend);
		}

		/// <summary>
		/// Angles in radians; clockwise false runs the angle up (counterclockwise where y grows
		/// upward). A line joins the current point to the arc's start.
		/// </summary>
		public void AddArc (nfloat x, nfloat y, nfloat radius, nfloat startAngle, nfloat endAngle, bool clockwise)
		{
			const double full = 2 * Math.PI;
			double delta = endAngle - startAngle;
			double sweep;
			if (!clockwise)
				sweep = delta >= full ? full : ((delta % full) + full) % full;
			else
				sweep = delta <= -full ? -full : -((((-delta) % full) + full) % full);
			var oval = new SKRect ((float)(x - radius), (float)(y - radius), (float)(x + radius), (float)(y + radius));
			var start = (float)(startAngle * 180 / Math.PI);
			var deg = (float)(sweep * 180 / Math.PI);
			AddUserSegment (seg => {
				seg.ArcTo (oval, start, deg / 2, false);
				seg.ArcTo (oval, start + deg / 2, deg / 2, false);
			}, SKPathAddMode.Extend);
		}

		public void ClosePath ()
		{
			path.Close ();
		}

		/// <summary>Builds a piece of path in user space (starting at the current point) and adds it in device space.</summary>
		void AddUserSegment (Action<SKPath> build, SKPathAddMode mode)
		{
			var dev = Device.ToSKMatrix ();
			if (!dev.TryInvert (out var inv))
				return;
			using (var seg = new SKPath ()) {
				if (mode == SKPathAddMode.Extend && path.PointCount > 0) {
					var last = inv.MapPoint (path.LastPoint);
					seg.MoveTo (last);
				}
				build (seg);
				seg.Transform (dev);
				path.AddPath (seg, mode);
			}
		}

		public void StrokePath ()
		{
			using (var p = Stroker ())
				DrawDevicePath (p);
		}

		public void FillPath ()
		{
			using (var p = Filler ())
				DrawDevicePath (p);
		}

		public void FillRect (CGRect rect)
		{
			using (var p = Filler ())
				Draw (c => c.DrawRect (SK (rect), p));
		}

		#endregion

		#region Clipping

		public void ClipToRect (CGRect rect)
		{
			if (Canvas == null)
				return;
			var m = Canvas.TotalMatrix;
			Canvas.SetMatrix (Device.ToSKMatrix ());
			Canvas.ClipRect (SK (rect));
			Canvas.SetMatrix (m);
		}

		public CGRect GetClipBoundingBox ()
		{
			if (Canvas == null)
				return CGRect.Empty;
			var d = Canvas.DeviceClipBounds;
			return Device.Inverted ().Apply (new CGRect (d.Left, d.Top, d.Width, d.Height));
		}

		#endregion

		#region Text

		CGAffineTransform textMatrix = CGAffineTransform.Identity;

		/// <summary>Maps text space to user space; its translation is the text position. Not part of the graphics state.</summary>
		public CGAffineTransform TextMatrix {
			get { return textMatrix; }
			set { textMatrix = value; }
		}

		public CGPoint TextPosition => new CGPoint (textMatrix.x0, textMatrix.y0);

		public void SelectFont (string name, nfloat size, CGTextEncoding textEncoding)
		{
			S.Font = Fonts.Named (name);
			S.FontSize = (float)size;
		}

		public void SetTextDrawingMode (CGTextDrawingMode mode)
		{
			S.TextMode = mode;
		}

		/// <summary>Shows the text with its baseline at (x, y) and moves the text position past it.</summary>
		public void ShowTextAtPoint (nfloat x, nfloat y, string str)
		{
			textMatrix.x0 = x;
			textMatrix.y0 = y;
			if (string.IsNullOrEmpty (str))
				return;
			using (var paint = new SKPaint { Typeface = S.Font, TextSize = S.FontSize, IsAntialias = true, Color = WithAlpha (S.Fill) }) {
				var advance = paint.MeasureText (str);
				if (S.TextMode != CGTextDrawingMode.Invisible && Canvas != null) {
					// Glyphs are drawn y-down by Skia and y-up by Quartz.
					var m = CGAffineTransform.Then (CGAffineTransform.Then (CGAffineTransform.Scale (1, -1), textMatrix), Device);
					Canvas.Save ();
					Canvas.SetMatrix (m.ToSKMatrix ());
					Canvas.DrawText (str, 0, 0, paint);
					Canvas.Restore ();
				}
				textMatrix.x0 += textMatrix.xx * advance;
				textMatrix.y0 += textMatrix.yx * advance;
			}
		}

		#endregion

		/// <summary>Draws the image upright in a y-up user space, filling the rect.</summary>
		public void DrawImage (CGRect rect, CGImage image)
		{
			if (Canvas == null || image == null)
				return;
			var img = image.Image;
			var m = CGAffineTransform.Then (
				CGAffineTransform.Then (CGAffineTransform.Scale (rect.Width / img.Width, -rect.Height / img.Height), CGAffineTransform.Translation (rect.X, rect.Y + rect.Height)),
				Device);
			Canvas.Save ();
			Canvas.SetMatrix (m.ToSKMatrix ());
			using (var p = new SKPaint { FilterQuality = SKFilterQuality.Medium, Color = SKColors.Black.WithAlpha ((byte)Math.Round (255 * S.Alpha)) })
				Canvas.DrawImage (img, 0, 0, p);
			Canvas.Restore ();
		}

		internal static SKRect SK (CGRect r) => new SKRect ((float)r.X, (float)r.Y, (float)(r.X + r.Width), (float)(r.Y + r.Height));

		internal SKPaint Filler () => new SKPaint { Style = SKPaintStyle.Fill, Color = WithAlpha (S.Fill), IsAntialias = true };

		internal SKPaint Stroker () => new SKPaint {
			Style = SKPaintStyle.Stroke,
			Color = WithAlpha (S.Stroke),
			StrokeWidth = S.LineWidth,
			StrokeCap = S.Cap,
			StrokeJoin = S.Join,
			IsAntialias = true,
		};

		SKColor WithAlpha (SKColor c) => c.WithAlpha ((byte)Math.Round (c.Alpha * S.Alpha));

		/// <summary>Draws in user space: the canvas matrix is set to the current device transform.</summary>
		internal void Draw (Action<SKCanvas> draw)
		{
			if (Canvas == null)
				return;
			Canvas.Save ();
			Canvas.SetMatrix (Device.ToSKMatrix ());
			draw (Canvas);
			Canvas.Restore ();
		}

		/// <summary>Draws the current path under the current CTM (so line widths scale with it) and clears it.</summary>
		internal void DrawDevicePath (SKPaint paint)
		{
			var m = Device.ToSKMatrix ();
			if (m.TryInvert (out var inv)) {
				using (var user = new SKPath (path)) {
					user.Transform (inv);
					Draw (c => c.DrawPath (user, paint));
				}
			}
			path.Reset ();
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
			path.Dispose ();
		}
	}
}
