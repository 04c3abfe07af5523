// Stands in for the audio queues of Xamarin.Mac's AudioToolbox namespace. The sound output
// appends what is played to the WAV file named by the CIRCUIT_SOUND_OUT environment variable
// (nothing is written without it) and hands buffers back at the pace they would play; the sound
// input fills buffers from the WAV file named by CIRCUIT_SOUND_IN (silence without it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AudioToolbox
{
	/// <summary>Linear PCM, signed integer samples, interleaved channels.</summary>
	public struct AudioStreamBasicDescription
	{
		internal double SampleRate;
		internal int BytesPerFrame;
		internal int ChannelsPerFrame;
		internal int BitsPerChannel;

		public static AudioStreamBasicDescription CreateLinearPCM (double sampleRate = 44100, uint channelsPerFrame = 2, uint bitsPerChannel = 16)
		{
			return new AudioStreamBasicDescription {
				SampleRate = sampleRate,
				BytesPerFrame = (int)(bitsPerChannel / 8 * channelsPerFrame),
				ChannelsPerFrame = (int)channelsPerFrame,
				BitsPerChannel = (int)bitsPerChannel,
			};
		}
	}

	[StructLayout (LayoutKind.Sequential)]
	public struct AudioQueueBuffer
	{
		internal uint AudioDataBytesCapacity;
		public IntPtr AudioData;
		public uint AudioDataByteSize;
	}

	public struct AudioStreamPacketDescription
	{
	}

	public enum AudioQueueStatus
	{
		Ok = 0,
	}

	public class BufferCompletedEventArgs : EventArgs
	{
		internal BufferCompletedEventArgs (IntPtr audioQueueBuffer)
		{
			IntPtrBuffer = audioQueueBuffer;
		}

		public IntPtr IntPtrBuffer { get; }
	}

	public class InputCompletedEventArgs : EventArgs
	{
		internal InputCompletedEventArgs (IntPtr audioQueueBuffer)
		{
			IntPtrBuffer = audioQueueBuffer;
		}

		public IntPtr IntPtrBuffer { get; }
		public unsafe AudioQueueBuffer* UnsafeBuffer => (AudioQueueBuffer*)IntPtrBuffer;
	}

	public abstract class AudioQueue : IDisposable
	{
		protected readonly AudioStreamBasicDescription Description;
		readonly List<IntPtr> buffers = new List<IntPtr> ();
		/// <summary>Enqueued buffers with their byte counts, in order.</summary>
		readonly Queue<(IntPtr buffer, int bytes)> pending = new Queue<(IntPtr, int)> ();
		readonly object sync = new object ();
		bool running;
		Thread thread;

		protected AudioQueue (AudioStreamBasicDescription desc)
		{
			Description = desc;
		}

		public unsafe AudioQueueStatus AllocateBuffer (int bufferSize, out IntPtr audioQueueBuffer)
		{
			audioQueueBuffer = Marshal.AllocHGlobal (sizeof (AudioQueueBuffer));
			var b = (AudioQueueBuffer*)audioQueueBuffer;
			*b = new AudioQueueBuffer {
				AudioDataBytesCapacity = (uint)bufferSize,
				AudioData = Marshal.AllocHGlobal (Math.Max (1, bufferSize)),
			};
			lock (sync)
				buffers.Add (audioQueueBuffer);
			return AudioQueueStatus.Ok;
		}

		public AudioQueueStatus EnqueueBuffer (IntPtr audioQueueBuffer, int bytes, AudioStreamPacketDescription[] desc)
		{
			lock (sync) {
				pending.Enqueue ((audioQueueBuffer, bytes));
				Monitor.PulseAll (sync);
			}
			return AudioQueueStatus.Ok;
		}

		public AudioQueueStatus Start ()
		{
			lock (sync) {
				if (running)
					return AudioQueueStatus.Ok;
				running = true;
			}
			thread = new Thread (Run) { IsBackground = true, Name = GetType ().Name };
			thread.Start ();
			return AudioQueueStatus.Ok;
		}

		void Stop ()
		{
			lock (sync) {
				running = false;
				Monitor.PulseAll (sync);
			}
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join ();
			thread = null;
		}

		/// <summary>Takes the next enqueued buffer, waiting for one; false once stopped.</summary>
		bool Next (out IntPtr buffer, out int bytes)
		{
			lock (sync) {
				while (running && pending.Count == 0)
					Monitor.Wait (sync);
				if (!running) {
					buffer = IntPtr.Zero;
					bytes = 0;
					return false;
				}
				(buffer, bytes) = pending.Dequeue ();
				return true;
			}
		}

		/// <summary>Each enqueued buffer is played or recorded, and handed back when that would have taken its time.</summary>
		void Run ()
		{
			var clock = System.Diagnostics.Stopwatch.StartNew ();
			double end = 0;
			while (Next (out var buffer, out var bytes)) {
				var frames = Process (buffer, bytes) / Math.Max (1, Description.BytesPerFrame);
				end = Math.Max (end, clock.Elapsed.TotalSeconds) + (Description.SampleRate > 0 ? frames / Description.SampleRate : 0);
				var wait = end - clock.Elapsed.TotalSeconds;
				if (wait > 0)
					Thread.Sleep (TimeSpan.FromSeconds (wait));
				Completed (buffer);
			}
		}

		/// <summary>Plays or records the buffer; returns its bytes of sound.</summary>
		protected abstract int Process (IntPtr buffer, int bytes);

		protected abstract void Completed (IntPtr buffer);

		public unsafe void Dispose ()
		{
			Stop ();
			lock (sync) {
				foreach (var b in buffers) {
					Marshal.FreeHGlobal (((AudioQueueBuffer*)b)->AudioData);
					Marshal.FreeHGlobal (b);
				}
				buffers.Clear ();
				pending.Clear ();
			}
		}
	}

	public class OutputAudioQueue : AudioQueue
	{
		public OutputAudioQueue (AudioStreamBasicDescription desc) : base (desc)
		{
		}

		public event EventHandler<BufferCompletedEventArgs> BufferCompleted;

		/// <summary>The buffer goes to the WAV file.</summary>
		protected override unsafe int Process (IntPtr buffer, int bytes)
		{
			var b = (AudioQueueBuffer*)buffer;
			var n = Math.Min (bytes, (int)b->AudioDataBytesCapacity);
			WavFile.Append (Environment.GetEnvironmentVariable ("CIRCUIT_SOUND_OUT"), Description, b->AudioData, n);
			return n;
		}

		protected override void Completed (IntPtr buffer)
		{
			BufferCompleted?.Invoke (this, new BufferCompletedEventArgs (buffer));
		}
	}

	public class InputAudioQueue : AudioQueue
	{
		readonly WavFile source = WavFile.Open (Environment.GetEnvironmentVariable ("CIRCUIT_SOUND_IN"));

		public InputAudioQueue (AudioStreamBasicDescription desc) : base (desc)
		{
		}

		public event EventHandler<InputCompletedEventArgs> InputCompleted;

		/// <summary>The buffer fills with the next samples of the WAV file (or silence).</summary>
		protected override unsafe int Process (IntPtr buffer, int bytes)
		{
			var b = (AudioQueueBuffer*)buffer;
			var n = (int)b->AudioDataBytesCapacity;
			var data = new byte[n];
			source?.Read (Description, data);
			Marshal.Copy (data, 0, b->AudioData, n);
			b->AudioDataByteSize = (uint)n;
			return n;
		}

		protected override void Completed (IntPtr buffer)
		{
			InputCompleted?.Invoke (this, new InputCompletedEventArgs (buffer));
		}
	}
}
