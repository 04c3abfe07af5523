// Stands in for Foundation.NSError of Xamarin.Mac.
using System;

namespace Foundation
{
	public class NSError : NSObject
	{
		readonly string description;

		public NSError (NSString domain, nint code)
		{
			description = "The operation couldn't be completed. (" + domain + " error " + code + ".)";
		}

		public static NSString OsStatusErrorDomain { get; } = new NSString ("NSOSStatusErrorDomain");

		public static NSError FromDomain (NSString domain, nint code) => new NSError (domain, code);

		public override string ToString () => description;
	}
}
