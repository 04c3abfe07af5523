// Stands in for CoreGraphics.CGBitmapContext of Xamarin.Mac: a SkiaSharp bitmap (32-bit,
// premultiplied), origin at the bottom left as in Quartz.
using System;
using SkiaSharp;

namespace CoreGraphics
{
	public class CGBitmapContext : CGContext
	{
		readonly SKBitmap bitmap;

		/// <summary>
		/// This stub ignores bitsPerComponent, colorSpace and bitmapInfo and always uses
		/// premultiplied BGRA, where Quartz lays out the bitmap from them.
		/// </summary>
		public CGBitmapContext (IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace, CGBitmapFlags bitmapInfo)
			: this (data, width, height, bytesPerRow)
		{
		}

		public CGBitmapContext (IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace, CGImageAlphaInfo bitmapInfo)
			: this (data, width, height, bytesPerRow)
		{
		}

		CGBitmapContext (IntPtr data, nint width, nint height, nint bytesPerRow)
			: base (null, FlipBase (height))
		{
			var info = new SKImageInfo ((int)Math.Max (1, width), (int)Math.Max (1, height), SKColorType.Bgra8888, SKAlphaType.Premul);
			bitmap = new SKBitmap ();
			if (data == IntPtr.Zero)
				bitmap.TryAllocPixels (info);
			else
				bitmap.InstallPixels (info, data, (int)bytesPerRow);
			bitmap.Erase (SKColors.Transparent);
			Canvas = new SKCanvas (bitmap);
		}

		public CGImage ToImage ()
		{
			Canvas.Flush ();
			return new CGImage (SKImage.FromBitmap (bitmap));
		}

		protected override void Dispose (bool disposing)
		{
			Canvas.Dispose ();
			bitmap.Dispose ();
			base.Dispose (disposing);
		}
	}
}
