// Stands in for CoreGraphics.CGImage, CGColorSpace and the bitmap flags of Xamarin.Mac.
using System;
using SkiaSharp;

namespace CoreGraphics
{
	public class CGImage : IDisposable
	{
		internal readonly SKImage Image;

		internal CGImage (SKImage image)
		{
			Image = image;
		}

		public static CGImage FromPNG (CGDataProvider provider, nfloat[] decode, bool shouldInterpolate, CGColorRenderingIntent intent)
		{
			var image = SKImage.FromEncodedData (provider.File);
			return image == null ? null : new CGImage (image);
		}

		/// <summary>An NSImage made from the image still holds it, so the collector frees it.</summary>
		public void Dispose ()
		{
		}
	}

	public class CGColorSpace
	{
		public static CGColorSpace CreateDeviceRGB () => new CGColorSpace ();
	}

	[Flags]
	public enum CGBitmapFlags : uint
	{
		PremultipliedFirst = 2,
	}

	public enum CGImageAlphaInfo : uint
	{
		PremultipliedFirst = 2,
	}
}
