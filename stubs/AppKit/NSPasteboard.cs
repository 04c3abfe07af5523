// Stands in for AppKit.NSPasteboard, NSWorkspace and NSDraggingInfo of Xamarin.Mac. The general
// pasteboard lives as long as the program; opening a URL prints it.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSPasteboard : NSObject
	{
		readonly Dictionary<string, NSData> contents = new Dictionary<string, NSData> ();

		internal NSPasteboard () { }

		public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard ();

		public static string NSStringType { get; } = "public.utf8-plain-text";
		public static string NSPdfType { get; } = "com.adobe.pdf";

		/// <summary>
		/// Always returns 0, where AppKit returns the pasteboard's new change count.
		/// </summary>
		public nint ClearContents ()
		{
			contents.Clear ();
			return 0;
		}

		public bool SetStringForType (string str, string dataType)
		{
			contents [dataType] = NSData.FromString (str ?? "");
			return true;
		}

		public bool SetDataForType (NSData data, string dataType)
		{
			contents [dataType] = data;
			return true;
		}

		public string GetStringForType (string dataType)
		{
			return contents.TryGetValue (dataType, out var d) ? d.ToString () : null;
		}

		internal NSData GetDataForType (string dataType)
		{
			return contents.TryGetValue (dataType, out var d) ? d : null;
		}
	}

	public class NSWorkspace : NSObject
	{
		NSWorkspace () { }

		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace ();

		public bool OpenUrl (NSUrl url)
		{
			Console.WriteLine ("open " + url);
			return true;
		}
	}

	public class NSDraggingInfo : NSObject
	{
		public NSPasteboard DraggingPasteboard { get; internal set; }
		public CGPoint DraggingLocation { get; internal set; }
	}
}
