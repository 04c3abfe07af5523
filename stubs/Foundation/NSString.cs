// Stands in for Foundation.NSString and NSAttributedString of Xamarin.Mac (with the AppKit string
// measuring, measured with SkiaSharp).
using System;
using CoreGraphics;

namespace Foundation
{
	public class NSString : NSObject
	{
		readonly string value;

		public NSString (string str)
		{
			value = str ?? "";
		}

		public override string ToString () => value;
		public override bool Equals (object obj) => obj is NSString s && s.value == value;
		public override int GetHashCode () => value.GetHashCode ();

		/// <summary>
		/// With no font attribute this measures in the system font, while AppKit defaults to
		/// 12-point Helvetica.
		/// </summary>
		public CGSize StringSize (NSDictionary attributes)
		{
			var font = attributes? [NSAttributedString.FontAttributeName] as AppKit.NSFont ?? AppKit.NSFont.SystemFontOfSize (AppKit.NSFont.SystemFontSize);
			return font.Measure (value);
		}
	}

	public class NSAttributedString : NSObject
	{
		public static NSString FontAttributeName { get; } = new NSString ("NSFont");
	}
}
