// Stands in for Foundation.NSDictionary and NSMutableDictionary of Xamarin.Mac.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Foundation
{
	public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
	{
		internal readonly Dictionary<NSObject, NSObject> Items = new Dictionary<NSObject, NSObject> ();

		public NSDictionary () { }

		/// <summary>
		/// A null key gives null here; Xamarin's NSDictionary indexer throws ArgumentNullException.
		/// </summary>
		internal NSObject this [NSObject key] => key != null && Items.TryGetValue (key, out var v) ? v : null;

		public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator () => Items.GetEnumerator ();
		IEnumerator IEnumerable.GetEnumerator () => Items.GetEnumerator ();
	}

	public class NSMutableDictionary : NSDictionary
	{
		public NSMutableDictionary () { }

		public void Add (NSObject key, NSObject value)
		{
			Items [key] = value;
		}
	}
}
