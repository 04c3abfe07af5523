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

		public static AudioStreamBasicDescription CreateLinearPCM (double sampleRate = 44100, uint channelsPerFrame = 2, uint bitsPerChannel = 16, bool bigEndian = false)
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
		internal readonly Queue<(IntPtr buffer, int bytes)> Pending = new Queue<(IntPtr, int)> ();
		internal readonly object Lock = new object ();
		internal volatile bool Running;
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
			lock (Lock)
				buffers.Add (audioQueueBuffer);
			return AudioQueueStatus.Ok;
		}

		public AudioQueueStatus EnqueueBuffer (IntPtr audioQueueBuffer, int bytes, AudioStreamPacketDescription[] desc)
		{
			lock (Lock) {
				Pending.Enqueue ((audioQueueBuffer, bytes));
				Monitor.PulseAll (Lock);
			}
			return AudioQueueStatus.Ok;
		}

		public AudioQueueStatus Start ()
		{
			lock (Lock) {
				if (Running)
					return AudioQueueStatus.Ok;
				Running = true;
			}
			thread = new Thread (Run) { IsBackground = true, Name = GetType ().Name };
			thread.Start ();
			return AudioQueueStatus.Ok;
		}

		void Stop ()
		{
			lock (Lock) {
				Running = false;
				Monitor.PulseAll (Lock);
			}
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join ();
			thread = null;
		}

		/// <summary>Seconds that a buffer of so many bytes plays for.</summary>
		internal double Duration (int bytes)
		{
			var frameBytes = Math.Max (1, Description.BytesPerFrame);
			return Description.SampleRate > 0 ? bytes / frameBytes / Description.SampleRate : 0;
		}

		/// <summary>Takes the next enqueued buffer, waiting for one; false once stopped.</summary>
		internal bool Next (out IntPtr buffer, out int bytes)
		{
			lock (Lock) {
				while (Running && Pending.Count == 0)
					Monitor.Wait (Lock);
				if (!Running) {
					buffer = IntPtr.Zero;
					bytes = 0;
					return false;
				}
				(buffer, bytes) = Pending.Dequeue ();
				return true;
			}
		}

		protected abstract void Run ();

		public unsafe void Dispose ()
		{
			Stop ();
			lock (Lock) {
				foreach (var b in buffers) {
					Marshal.FreeHGlobal (((AudioQueueBuffer*)b)->AudioData);
					Marshal.FreeHGlobal (b);
				}
				buffers.Clear ();
				Pending.Clear ();
			}
		}
	}

	public class OutputAudioQueue : AudioQueue
	{
		public OutputAudioQueue (AudioStreamBasicDescription desc) : base (desc)
		{
		}

		public event EventHandler<BufferCompletedEventArgs> BufferCompleted;

		/// <summary>Each buffer goes to the WAV file and comes back when it would have played.</summary>
		protected override unsafe void Run ()
		{
			var clock = System.Diagnostics.Stopwatch.StartNew ();
			double end = 0;
			while (Next (out var buffer, out var bytes)) {
				var b = (AudioQueueBuffer*)buffer;
				var n = Math.Min (bytes, (int)b->AudioDataBytesCapacity);
				WavFile.Append (Environment.GetEnvironmentVariable ("CIRCUIT_SOUND_OUT"), Description, b->AudioData, n);
				end = Math.Max (end, clock.Elapsed.TotalSeconds) + Duration (n);
				var wait = end - clock.Elapsed.TotalSeconds;
				if (wait > 0)
					Thread.Sleep (TimeSpan.FromSeconds (wait));
				BufferCompleted?.Invoke (this, new BufferCompletedEventArgs (buffer));
			}
		}
	}

	public class InputAudioQueue : AudioQueue
	{
		public InputAudioQueue (AudioStreamBasicDescription desc) : base (desc)
		{
		}

		public event EventHandler<InputCompletedEventArgs> InputCompleted;

		/// <summary>Fills each enqueued buffer with the next samples of the WAV file (or silence) as they would be recorded.</summary>
		protected override unsafe void Run ()
		{
			var source = WavFile.Open (Environment.GetEnvironmentVariable ("CIRCUIT_SOUND_IN"));
			var clock = System.Diagnostics.Stopwatch.StartNew ();
			double end = 0;
			while (Next (out var buffer, out var bytes)) {
				var b = (AudioQueueBuffer*)buffer;
				var n = (int)b->AudioDataBytesCapacity;
				var data = new byte[n];
				source?.Read (Description, data);
				Marshal.Copy (data, 0, b->AudioData, n);
				b->AudioDataByteSize = (uint)n;
				end = Math.Max (end, clock.Elapsed.TotalSeconds) + Duration (n);
				var wait = end - clock.Elapsed.TotalSeconds;
				if (wait > 0)
					Thread.Sleep (TimeSpan.FromSeconds (wait));
				InputCompleted?.Invoke (this, new InputCompletedEventArgs (buffer));
			}
		}
	}
}
