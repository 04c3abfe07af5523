// Stands in for Foundation.NSBundle of Xamarin.Mac: the main bundle's resources are the files of
// the Resources folder beside the program.
using System;
using System.IO;

namespace Foundation
{
	public class NSBundle : NSObject
	{
		NSBundle (string resourcePath)
		{
			ResourcePath = resourcePath;
		}

		public static NSBundle MainBundle { get; } = new NSBundle (Path.Combine (AppContext.BaseDirectory, "Resources"));

		internal string ResourcePath { get; }

		internal string PathForResource (string name, string ofType)
		{
			var p = Path.Combine (ResourcePath, string.IsNullOrEmpty (ofType) ? name : name + "." + ofType);
			return File.Exists (p) ? p : null;
		}

		public string PathForImageResource (string name)
		{
			foreach (var ext in new [] { "png", "tiff", "jpg", "pdf" }) {
				var p = PathForResource (name, ext);
				if (p != null)
					return p;
			}
			return null;
		}
	}
}
