// Stands in for Foundation.NSUrl of Xamarin.Mac.
using System;

namespace Foundation
{
	public class NSUrl : NSObject
	{
		public NSUrl (string urlString)
		{
			AbsoluteString = urlString;
		}

		public static NSUrl FromFilename (string path) => new NSUrl (new Uri (System.IO.Path.GetFullPath (path)).AbsoluteUri);

		public static NSUrl FromString (string s) => string.IsNullOrEmpty (s) ? null : new NSUrl (s);

		internal string AbsoluteString { get; }

		/// <summary>
		/// Keeps a trailing slash, which NSUrl's Path strips.
		/// </summary>
		public string Path => Uri.TryCreate (AbsoluteString, UriKind.Absolute, out var u) ? (u.IsFile ? u.LocalPath : Uri.UnescapeDataString (u.AbsolutePath)) : AbsoluteString;

		public override string ToString () => AbsoluteString;
	}
}
