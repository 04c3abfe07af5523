// The WAV files behind the stand-in's sound device: output is appended to one file per path for
// the life of the program (its header kept up to date after each write); input reads linear PCM
// (8, 16, 24, 32-bit integer or 32-bit float), its first channel, at the queue's rate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AudioToolbox
{
	class WavFile
	{
		static readonly Dictionary<string, FileStream> outputs = new Dictionary<string, FileStream> ();

		public static void Append (string path, AudioStreamBasicDescription d, IntPtr data, int bytes)
		{
			if (string.IsNullOrEmpty (path) || bytes <= 0)
				return;
			var buf = new byte[bytes];
			Marshal.Copy (data, buf, 0, bytes);
			lock (outputs) {
				if (!outputs.TryGetValue (path, out var f)) {
					f = new FileStream (path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
					WriteHeader (f, d, 0);
					outputs [path] = f;
				}
				f.Seek (0, SeekOrigin.End);
				f.Write (buf, 0, bytes);
				WriteHeader (f, d, (int)(f.Length - 44));
				f.Flush ();
			}
		}

		static void WriteHeader (FileStream f, AudioStreamBasicDescription d, int dataBytes)
		{
			var w = new BinaryWriter (f, Encoding.ASCII, true);
			f.Seek (0, SeekOrigin.Begin);
			w.Write (Encoding.ASCII.GetBytes ("RIFF"));
			w.Write (36 + dataBytes);
			w.Write (Encoding.ASCII.GetBytes ("WAVEfmt "));
			w.Write (16);
			w.Write ((short)1);
			w.Write ((short)d.ChannelsPerFrame);
			w.Write ((int)d.SampleRate);
			w.Write ((int)(d.SampleRate * d.BytesPerFrame));
			w.Write ((short)d.BytesPerFrame);
			w.Write ((short)d.BitsPerChannel);
			w.Write (Encoding.ASCII.GetBytes ("data"));
			w.Write (dataBytes);
			w.Flush ();
		}

		readonly double[] samples;
		readonly double rate;
		double position;

		WavFile (double[] samples, double rate)
		{
			this.samples = samples;
			this.rate = rate;
		}

		public static WavFile Open (string path)
		{
			if (string.IsNullOrEmpty (path) || !File.Exists (path))
				return null;
			var b = File.ReadAllBytes (path);
			int format = 1, channels = 1, rate = 44100, bits = 16;
			for (var i = 12; i + 8 <= b.Length;) {
				var id = Encoding.ASCII.GetString (b, i, 4);
				var size = BitConverter.ToInt32 (b, i + 4);
				var body = i + 8;
				if (id == "fmt ") {
					format = BitConverter.ToInt16 (b, body);
					channels = BitConverter.ToInt16 (b, body + 2);
					rate = BitConverter.ToInt32 (b, body + 4);
					bits = BitConverter.ToInt16 (b, body + 14);
				} else if (id == "data") {
					var frameBytes = channels * bits / 8;
					var n = Math.Min (size, b.Length - body) / Math.Max (1, frameBytes);
					var s = new double[n];
					for (var k = 0; k < n; k++)
						s [k] = Sample (b, body + k * frameBytes, bits, format == 3);
					return new WavFile (s, rate);
				}
				i = body + size + (size & 1);
			}
			return null;
		}

		static double Sample (byte[] b, int o, int bits, bool isFloat)
		{
			if (isFloat)
				return bits == 64 ? BitConverter.ToDouble (b, o) : BitConverter.ToSingle (b, o);
			switch (bits) {
			case 8: return (b [o] - 128) / 128.0;
			case 24: return ((b [o] | b [o + 1] << 8 | (sbyte)b [o + 2] << 16)) / 8388608.0;
			case 32: return BitConverter.ToInt32 (b, o) / 2147483648.0;
			default: return BitConverter.ToInt16 (b, o) / 32768.0;
			}
		}

		/// <summary>Fills the buffer with the next samples in the queue's 16-bit format; silence past the end.</summary>
		public void Read (AudioStreamBasicDescription d, byte[] buffer)
		{
			var frameBytes = Math.Max (1, d.BytesPerFrame);
			var step = rate / d.SampleRate;
			for (var f = 0; f + frameBytes <= buffer.Length; f += frameBytes) {
				var i = (int)position;
				var v = i < samples.Length ? samples [i] : 0;
				position += step;
				for (var c = 0; c < d.ChannelsPerFrame; c++)
					BitConverter.TryWriteBytes (new Span<byte> (buffer, f + c * 2, 2), (short)Math.Max (-32768, Math.Min (32767, Math.Round (v * 32767))));
			}
		}
	}
}
