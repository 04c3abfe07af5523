// Stands in for Foundation.NSData of Xamarin.Mac: bytes held in memory.
using System;
using System.IO;
using System.Text;

namespace Foundation
{
	public class NSData : NSObject
	{
		internal readonly byte[] Bytes;

		public NSData () : this (new byte[0]) { }

		internal NSData (byte[] bytes)
		{
			Bytes = bytes;
		}

		public static NSData FromString (string s) => new NSData (Encoding.UTF8.GetBytes (s));

		public static NSData FromFile (string path) => File.Exists (path) ? new NSData (File.ReadAllBytes (path)) : null;

		public Stream AsStream () => new MemoryStream (Bytes, false);

		public override string ToString () => Encoding.UTF8.GetString (Bytes);
	}
}
