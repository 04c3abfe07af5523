// Stands in for the window server's drawing of macOS: a view tree is drawn, each view by its
// DrawRect with a current graphics context whose user space is the view's bounds, clipped to
// what its superviews show. The stand-in's "display FILE.png" draws the key window this way, and
// the main loop draws the views marked as needing display before it takes the next command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreGraphics;
using Foundation;
using SkiaSharp;

namespace AppKit
{
	static class ViewDrawing
	{
		/// <summary>Draws a view and its subviews; superToCanvas maps the view's superview coordinates to the canvas.</summary>
		public static void DrawTree (NSView view, SKCanvas canvas, CGAffineTransform superToCanvas, SKRect? clip)
		{
			if (view.Hidden || view.AlphaValue <= 0)
				return;
			var toCanvas = CGAffineTransform.Then (view.ToSuperview (), superToCanvas);
			var b = view.Bounds;
			var r = toCanvas.Apply (b);
			var area = CGContext.SK (r);
			if (clip.HasValue && !area.IntersectsWith (clip.Value))
				return;
			if (clip.HasValue)
				area.Intersect (clip.Value);
			canvas.Save ();
			canvas.ClipRect (area);
			if (view.AlphaValue < 1)
				canvas.SaveLayer (new SKPaint { Color = SKColors.White.WithAlpha ((byte)(255 * Math.Max (0, Math.Min (1, (double)view.AlphaValue)))) });
			var ctx = new CGContext (canvas, toCanvas);
			var previous = NSGraphicsContext.CurrentContext;
			NSGraphicsContext.CurrentContext = new NSGraphicsContext (ctx);
			try {
				if (view is NSClipView clipView) {
					ctx.SetFillColor (clipView.BackgroundColor.Color);
					ctx.FillRect (b);
				}
				var dirty = toCanvas.Inverted ().Apply (new CGRect (area.Left, area.Top, area.Width, area.Height));
				view.DrawRect (dirty);
			} catch (Exception ex) {
				Console.Error.WriteLine ("Drawing " + view.GetType ().Name + " failed: " + ex);
			} finally {
				NSGraphicsContext.CurrentContext = previous;
				ctx.Dispose ();
			}
			foreach (var v in view.Subviews)
				DrawTree (v, canvas, toCanvas, area);
			if (view.AlphaValue < 1)
				canvas.Restore ();
			canvas.Restore ();
		}

		/// <summary>The views that SetNeedsDisplayInRect marked since the last pass of the main loop.</summary>
		internal static readonly HashSet<NSView> Marked = new HashSet<NSView> ();

		/// <summary>
		/// Draws what was marked in each shown window, as AppKit does before it handles the next
		/// event. Nothing is kept: what the views work out while drawing is what counts.
		/// </summary>
		public static void DisplayMarked ()
		{
			var views = new List<(NSView, CGRect)> ();
			lock (Marked) {
				foreach (var v in Marked) {
					views.Add ((v, v.NeedsDisplayRect));
					v.NeedsDisplayRect = CGRect.Empty;
				}
				Marked.Clear ();
			}
			foreach (var (v, dirty) in views) {
				var w = v.Window;
				if (w == null || !w.IsVisible)
					continue;
				var hidden = false;
				for (var a = v.Superview; a != null; a = a.Superview)
					hidden |= a.Hidden;
				var r = CGRect.Intersect (v.VisibleRect (), dirty);
				if (hidden || r.Width <= 0 || r.Height <= 0)
					continue;
				var windowToCanvas = CGContext.FlipBase (w.ContentView.Frame.Height);
				var superToCanvas = v.Superview == null ? windowToCanvas : CGAffineTransform.Then (v.Superview.ToWindow (), windowToCanvas);
				var clip = CGContext.SK (CGAffineTransform.Then (v.ToWindow (), windowToCanvas).Apply (r));
				using (var recorder = new SKPictureRecorder ()) {
					DrawTree (v, recorder.BeginRecording (clip), superToCanvas, clip);
					recorder.EndRecording ().Dispose ();
				}
			}
		}

		const int ToolbarHeight = 40;

		/// <summary>The window's toolbar (a strip of item labels) above its content view.</summary>
		public static void DrawWindow (NSWindow w, SKCanvas canvas, float x, float y)
		{
			var size = w.ContentView.Frame.Size;
			var top = y;
			if (w.Toolbar != null) {
				DrawToolbar (w.Toolbar, canvas, x, y, (float)size.Width);
				top += ToolbarHeight;
			}
			var windowToCanvas = CGAffineTransform.Then (CGContext.FlipBase (size.Height), CGAffineTransform.Translation (x, top));
			DrawTree (w.ContentView, canvas, windowToCanvas, new SKRect (x, top, x + (float)size.Width, top + (float)size.Height));
		}

		public static SKSizeI WindowSize (NSWindow w)
		{
			var size = w.ContentView.Frame.Size;
			return new SKSizeI ((int)Math.Ceiling ((double)size.Width), (int)Math.Ceiling ((double)size.Height) + (w.Toolbar != null ? ToolbarHeight : 0));
		}

		static void DrawToolbar (NSToolbar tb, SKCanvas canvas, float x, float y, float width)
		{
			using (var bg = new SKPaint { Color = new SKColor (0xe8, 0xe8, 0xe8) })
				canvas.DrawRect (x, y, width, ToolbarHeight, bg);
			var font = NSFont.SystemFontOfSize (11);
			using (var f = font.ToSKFont ())
			using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
			using (var sel = new SKPaint { Color = new SKColor (0xc8, 0xc8, 0xd8) }) {
				foreach (var (item, left, w) in ToolbarLayout (tb)) {
					var ix = x + left;
					var label = item.Label ?? "";
					if (item.Identifier != null && item.Identifier == tb.SelectedItemIdentifier)
						canvas.DrawRoundRect (ix, y + 3, w, ToolbarHeight - 6, 4, 4, sel);
					if (item.Image?.Image != null)
						canvas.DrawImage (item.Image.Image, new SKRect (ix + w / 2 - 9, y + 4, ix + w / 2 + 9, y + 22));
					else if (item.View is NSPopUpButton p)
						label = p.Menu.ItemAt (0)?.Title ?? label;
					paint.Color = item.Enabled ? SKColors.Black : SKColors.Gray;
					canvas.DrawText (label, ix + (w - font.Width (label)) / 2, y + ToolbarHeight - 6, f, paint);
				}
			}
		}

		/// <summary>Each toolbar item with its left edge and width, as the toolbar is drawn.</summary>
		static IEnumerable<(NSToolbarItem, float, float)> ToolbarLayout (NSToolbar tb)
		{
			var font = NSFont.SystemFontOfSize (11);
			float ix = 8;
			foreach (var item in tb.Items) {
				var w = Math.Max (44, font.Width (item.Label ?? "") + 12);
				yield return (item, ix, w);
				ix += w + 6;
			}
		}

		/// <summary>The toolbar item drawn at (x, y) of the window's picture, if any.</summary>
		public static NSToolbarItem ToolbarItemAt (NSWindow w, double x, double y)
		{
			if (w.Toolbar == null || y < 0 || y >= ToolbarHeight)
				return null;
			foreach (var (item, left, width) in ToolbarLayout (w.Toolbar))
				if (x >= left && x < left + width)
					return item;
			return null;
		}

		/// <summary>Writes the key window (and a sheet on it) to a PNG file.</summary>
		public static void WritePng (NSWindow w, string path)
		{
			var app = NSApplication.SharedApplication;
			var parent = app.SheetParent (w);
			var main = parent ?? w;
			var size = WindowSize (main);
			using (var bmp = new SKBitmap (size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul))
			using (var canvas = new SKCanvas (bmp)) {
				canvas.Clear (new SKColor (0xec, 0xec, 0xec));
				DrawWindow (main, canvas, 0, 0);
				if (parent != null) {
					// A sheet hangs from the top of its window, centred.
					var s = WindowSize (w);
					var sx = (float)Math.Max (0, (size.Width - s.Width) / 2.0);
					using (var shade = new SKPaint { Color = new SKColor (0, 0, 0, 40) })
						canvas.DrawRect (0, 0, size.Width, size.Height, shade);
					using (var border = new SKPaint { Color = SKColors.Gray, Style = SKPaintStyle.Stroke })
						canvas.DrawRect (sx - 1, -1, s.Width + 1, s.Height + 1, border);
					using (var bg = new SKPaint { Color = new SKColor (0xec, 0xec, 0xec) })
						canvas.DrawRect (sx, 0, s.Width, s.Height, bg);
					DrawWindow (w, canvas, sx, 0);
				}
				canvas.Flush ();
				using (var img = SKImage.FromBitmap (bmp))
				using (var data = img.Encode (SKEncodedImageFormat.Png, 100))
				using (var f = File.Create (path))
					data.SaveTo (f);
			}
		}

		#region Helpers for the controls' drawing

		/// <summary>One line of text in a rect, vertically centred, upright in flipped and unflipped views.</summary>
		public static void DrawText (this CGContext ctx, string text, NSFont font, SKColor color, CGRect r, NSTextAlignment align)
		{
			if (string.IsNullOrEmpty (text))
				return;
			using (var f = font.ToSKFont ())
			using (var paint = new SKPaint { Color = color, IsAntialias = true }) {
				var m = f.Metrics;
				var w = font.Width (text);
				var x = align == NSTextAlignment.Right ? r.Right - w : align == NSTextAlignment.Center ? r.X + (r.Width - w) / 2 : r.X;
				var down = ctx.Device.yy > 0;
				var h = m.Descent - m.Ascent;
				// Distance from the rect's top edge to the baseline.
				var baseline = (r.Height - h) / 2 - m.Ascent;
				var y = down ? r.Y + baseline : r.Bottom - baseline;
				ctx.Draw (c => {
					c.Translate ((float)x, (float)y);
					if (!down)
						c.Scale (1, -1);
					c.DrawText (text, 0, 0, f, paint);
				});
			}
		}

		public static void StrokeRectInternal (this CGContext ctx, CGRect r)
		{
			using (var p = ctx.Stroker ())
				ctx.Draw (c => c.DrawRect (CGContext.SK (new CGRect (r.X + 0.5, r.Y + 0.5, r.Width - 1, r.Height - 1)), p));
		}

		#endregion
	}
}
