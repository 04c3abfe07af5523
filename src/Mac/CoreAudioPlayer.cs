using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using AudioToolbox;

namespace Circuit.Touch
{
	/// <summary>
	/// Plays the speaker's samples on the sound output: 16-bit mono at the simulation's rate, a
	/// buffer at a time. While every buffer is still playing, a full buffer is dropped.
	/// </summary>
	public class CoreAudioPlayer : AudioPlayer
	{
		const int BufferSamples = 2048;
		const int NumBuffers = 3;

		readonly OutputAudioQueue _queue;
		readonly ConcurrentQueue<IntPtr> _free = new ConcurrentQueue<IntPtr> ();
		readonly short[] _samples = new short[BufferSamples];
		int _count;
		bool _started;

		public CoreAudioPlayer (int simFrequency)
			: base (simFrequency)
		{
			_queue = new OutputAudioQueue (AudioStreamBasicDescription.CreateLinearPCM (simFrequency, 1, 16));
			_queue.BufferCompleted += (s, e) => _free.Enqueue (e.IntPtrBuffer);
			for (var i = 0; i < NumBuffers; i++) {
				IntPtr b;
				_queue.AllocateBuffer (BufferSamples * 2, out b);
				_free.Enqueue (b);
			}
		}

		public override unsafe void EmitSample (CirSim circuit, double volts)
		{
			_samples [_count++] = GetSampleValueFromVoltage (volts);
			if (_count < BufferSamples)
				return;
			_count = 0;
			IntPtr b;
			if (!_free.TryDequeue (out b))
				return;
			Marshal.Copy (_samples, 0, ((AudioQueueBuffer*)b)->AudioData, BufferSamples);
			_queue.EnqueueBuffer (b, BufferSamples * 2, null);
			if (!_started) {
				_started = true;
				_queue.Start ();
			}
		}

		public override void Stop ()
		{
			_queue.Dispose ();
		}
	}
}
