// Stands in for Foundation.NSError of Xamarin.Mac.
using System;

namespace Foundation
{
	public class NSError : NSObject
	{
		public NSError (NSString domain, nint code)
		{
			Domain = domain?.ToString ();
			Code = code;
		}

		public static NSString OsStatusErrorDomain { get; } = new NSString ("NSOSStatusErrorDomain");

		public static NSError FromDomain (NSString domain, nint code) => new NSError (domain, code);

		internal string Domain { get; }
		internal nint Code { get; }

		internal string LocalizedDescription => "The operation couldn't be completed. (" + Domain + " error " + Code + ".)";

		public override string ToString () => LocalizedDescription;
	}
}
