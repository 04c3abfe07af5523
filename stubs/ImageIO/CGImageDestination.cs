// Stands in for ImageIO.CGImageDestination of Xamarin.Mac: writes the images added to it to a PNG
// (or JPEG) file when closed.
using System;
using System.Collections.Generic;
using System.IO;
using CoreGraphics;
using Foundation;
using SkiaSharp;

namespace ImageIO
{
	public class CGImageDestination : IDisposable
	{
		readonly string path;
		readonly string typeIdentifier;
		readonly List<CGImage> images = new List<CGImage> ();

		CGImageDestination (string path, string typeIdentifier)
		{
			this.path = path;
			this.typeIdentifier = typeIdentifier;
		}

		public static CGImageDestination Create (NSUrl url, string typeIdentifier, int imageCount)
		{
			return new CGImageDestination (url.Path, typeIdentifier);
		}

		public void AddImage (CGImage image, NSDictionary properties)
		{
			images.Add (image);
		}

		public bool Close ()
		{
			if (images.Count == 0)
				return false;
			var format = typeIdentifier == "public.jpeg" ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
			using (var data = images [0].Image.Encode (format, 100))
			using (var f = File.Create (path))
				data.SaveTo (f);
			return true;
		}

		public void Dispose ()
		{
		}
	}
}
