// Stands in for Foundation.NSTimer of Xamarin.Mac: timers fire on the main loop.
using System;

namespace Foundation
{
	public class NSTimer : NSObject
	{
		readonly Action<NSTimer> block;

		NSTimer (double seconds, bool repeats, Action<NSTimer> block)
		{
			Interval = seconds;
			Repeats = repeats;
			this.block = block;
			FireTime = MainLoop.Now + seconds;
		}

		internal double Interval { get; }
		internal bool Repeats { get; }
		internal double FireTime { get; set; }

		/// <summary>
		/// Timers go to the main loop whatever thread creates them; NSTimer schedules on the
		/// calling thread's run loop.
		/// </summary>
		public static NSTimer CreateScheduledTimer (double seconds, Action<NSTimer> block)
		{
			var t = new NSTimer (seconds, false, block);
			MainLoop.AddTimer (t);
			return t;
		}

		public static NSTimer CreateRepeatingScheduledTimer (double seconds, Action<NSTimer> block)
		{
			var t = new NSTimer (seconds, true, block);
			MainLoop.AddTimer (t);
			return t;
		}

		internal void Fire ()
		{
			block (this);
		}

		public void Invalidate ()
		{
			MainLoop.RemoveTimer (this);
		}
	}
}
