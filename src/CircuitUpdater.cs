/*
 * Drives the simulation on a dedicated thread that calls CirSim.Update(false) in a loop, pacing
 * each pass with a timed wait; Run starts or resumes it, Pause clears a flag the loop checks, and
 * Stop wakes the loop so it can exit.
 */
using System;
using System.Threading;
using Foundation;

namespace Circuit
{
	public class CircuitUpdater
	{
		private const int SleepWhenBehindMilliseconds = 50;
		private const int SleepWhenAheadMilliseconds = 10;
		
		private readonly CirSim	_circuit;
		private Thread					_thread;
		private AutoResetEvent			_wakeEvent;
		private AutoResetEvent			_sleepEvent;
		private bool					_shouldRun;
		private bool					_shouldStop;

		private NSAutoreleasePool		_pool;

		public CircuitUpdater (CirSim circuit)
		{
			_circuit = circuit;
			_shouldRun = true;
			_shouldStop = false;
		}

		public void Run ()
		{
			_shouldRun = true;
			if (_thread == null) {
				_wakeEvent = new AutoResetEvent (true);
				_sleepEvent = new AutoResetEvent (false);
				_thread = new Thread (RunThread);
				_thread.Start ();
			} else {
				_wakeEvent.Set ();
			}
		}

		public void Pause ()
		{
			_shouldRun = false;
		}

		public void Stop ()
		{
			if (_thread != null) {
				_shouldStop = true;
				_wakeEvent.Set ();
			}
		}

		void RunThread ()
		{
			_pool = new NSAutoreleasePool ();

			while (true) {
				if (!_shouldRun) {
					_wakeEvent.WaitOne ();
				}
				// Stop is checked before the run flag, so it ends a paused thread; a wake that
				// leaves the run flag false goes back to waiting.
				if (_shouldStop) break;
				if (!_shouldRun) continue;

				try {
					_circuit.Update (false);
				} catch (Exception ex) {
					Log.Error (ex);
				}

				// The timed wait is the pacing delay: 10 ms when SimSpeed exceeds 0.99, otherwise
				// 50 ms.
				_sleepEvent.WaitOne (_circuit.SimSpeed > .99 ? SleepWhenAheadMilliseconds : SleepWhenBehindMilliseconds);
			}

			_pool.Dispose();
		}
	}
}
