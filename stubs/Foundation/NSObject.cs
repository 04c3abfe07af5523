// Stands in for Foundation.NSObject of Xamarin.Mac: the base of every bound object, with the
// calls that hand work to the main thread.
using System;
using System.Threading;

namespace Foundation
{
	public class NSObject : IDisposable
	{
		static long lastHandle;

		public NSObject ()
		{
			Handle = new IntPtr (Interlocked.Increment (ref lastHandle));
		}

		public NSObject (IntPtr handle)
		{
			Handle = handle != IntPtr.Zero ? handle : new IntPtr (Interlocked.Increment (ref lastHandle));
		}

		public IntPtr Handle { get; }

		public void BeginInvokeOnMainThread (Action action)
		{
			MainLoop.Post (action);
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
		}
	}

	public class NSCoder : NSObject
	{
	}

	public class NSNotification : NSObject
	{
		public NSNotification () { }
	}

	public class NSAutoreleasePool : NSObject
	{
	}
}
