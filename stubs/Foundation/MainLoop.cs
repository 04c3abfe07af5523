// Stands in for the main run loop of macOS: the actions handed to the main thread and the
// scheduled timers, run by NSApplication's loop between the commands it reads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Foundation
{
	static class MainLoop
	{
		static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action> ();
		static readonly List<NSTimer> timers = new List<NSTimer> ();
		static readonly Stopwatch clock = Stopwatch.StartNew ();

		internal static readonly AutoResetEvent Wake = new AutoResetEvent (false);

		/// <summary>Counts the passes of the loop; NSUndoManager groups what one pass registers.</summary>
		internal static int EventNumber;

		internal static double Now => clock.Elapsed.TotalSeconds;

		public static void Post (Action action)
		{
			queue.Enqueue (action);
			Wake.Set ();
		}

		internal static void AddTimer (NSTimer timer)
		{
			lock (timers)
				timers.Add (timer);
			Wake.Set ();
		}

		internal static void RemoveTimer (NSTimer timer)
		{
			lock (timers)
				timers.Remove (timer);
		}

		/// <summary>Runs the queued actions and the timers that are due.</summary>
		internal static void RunPending ()
		{
			EventNumber++;
			var n = queue.Count;
			while (n-- > 0 && queue.TryDequeue (out var a))
				Run (a);
			List<NSTimer> due;
			lock (timers)
				due = timers.FindAll (t => t.FireTime <= Now);
			foreach (var t in due) {
				if (t.Repeats)
					t.FireTime = Now + t.Interval;
				else
					RemoveTimer (t);
				Run (t.Fire);
			}
		}

		/// <summary>Seconds until the next timer is due (at most the given wait).</summary>
		internal static double WaitTime (double max)
		{
			if (!queue.IsEmpty)
				return 0;
			var w = max;
			lock (timers)
				foreach (var t in timers)
					w = Math.Min (w, Math.Max (0, t.FireTime - Now));
			return w;
		}

		static void Run (Action a)
		{
			try {
				a ();
			} catch (Exception ex) {
				Console.Error.WriteLine ("Unhandled exception on the main thread: " + ex);
			}
		}
	}
}
