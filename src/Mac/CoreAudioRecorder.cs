/*
 * Captures microphone input into a thread-safe queue of samples, which the simulation drains one
 * sample per step. The constructor primes the input queue with three buffers and starts it. Each
 * completed buffer is copied into shorts, queued, and handed back to the input queue for reuse, so
 * recording continues until Stop disposes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using AudioToolbox;

namespace Circuit.Touch
{
	/// <summary>
	/// Reads the microphone from the sound input: 16-bit mono at the simulation's rate. A step
	/// that finds no recorded sample yet gets silence.
	/// </summary>
	public class CoreAudioRecorder : IAudioRecorder
	{
		const int BufferSamples = 2048;
		const int NumBuffers = 3;

		readonly InputAudioQueue _queue;
		readonly ConcurrentQueue<short> _samples = new ConcurrentQueue<short> ();

		public CoreAudioRecorder (int simFrequency)
		{
			SimFrequency = simFrequency;
			_queue = new InputAudioQueue (AudioStreamBasicDescription.CreateLinearPCM (simFrequency, 1, 16));
			_queue.InputCompleted += HandleInputCompleted;
			for (var i = 0; i < NumBuffers; i++) {
				IntPtr b;
				_queue.AllocateBuffer (BufferSamples * 2, out b);
				_queue.EnqueueBuffer (b, BufferSamples * 2, null);
			}
			_queue.Start ();
		}

		public int SimFrequency { get; private set; }

		unsafe void HandleInputCompleted (object sender, InputCompletedEventArgs e)
		{
			var b = e.UnsafeBuffer;
			var data = new short[b->AudioDataByteSize / 2];
			Marshal.Copy (b->AudioData, data, 0, data.Length);
			foreach (var s in data)
				_samples.Enqueue (s);
			_queue.EnqueueBuffer (e.IntPtrBuffer, BufferSamples * 2, null);
		}

		public double NextSample (CirSim circuit)
		{
			short s;
			// Divides each 16-bit sample by 32767, so 16384 gives about 0.5 and the range is
			// roughly -1 to 1. An empty queue yields 0.
			return _samples.TryDequeue (out s) ? s / 32767.0 : 0;
		}

		public void Stop ()
		{
			_queue.Dispose ();
		}
	}
}
