// Stands in for ImageIO.CGImageDestination of Xamarin.Mac: writes the image added to it to a PNG
// file when closed.
using System;
using System.IO;
using CoreGraphics;
using Foundation;
using SkiaSharp;

namespace ImageIO
{
	public class CGImageDestination
	{
		readonly string path;
		CGImage image;

		CGImageDestination (string path)
		{
			this.path = path;
		}

		public static CGImageDestination Create (NSUrl url, string typeIdentifier, int imageCount)
		{
			return new CGImageDestination (url.Path);
		}

		public void AddImage (CGImage image, NSDictionary properties)
		{
			this.image = image;
		}

		public bool Close ()
		{
			if (image == null)
				return false;
			using (var data = image.Image.Encode (SKEncodedImageFormat.Png, 100))
			using (var f = File.Create (path))
				data.SaveTo (f);
			return true;
		}
	}
}
