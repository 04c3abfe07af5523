/*
 * Signal-processing helpers: Hann windows, an in-place radix-2 FFT over ComplexData, and
 * element-wise array operations. SetupFft is called first with the log2 of the transform size; the
 * object it returns holds a linked list of per-sample elements with precomputed bit-reversed
 * indices, and is passed to each Fft call of that size. The array helpers loop over the output
 * array's length, so their inputs must be at least that long.
 */
using System;

namespace Circuit
{
  public static class Dsp
  {
    /// <summary>
    /// Ceiling of log2 n, e.g. 1000 and 1024 both give 10.
    /// </summary>
    public static int GetNLog2(int n)
    {
      return (int)Math.Ceiling(Math.Log(n) / Math.Log(2));
    }

    public static double[] CreateHannWindowD(int n)
    {
      var r = new double[n];
      for (var i = 0; i < n; i++)
      {
        // Symmetric window: 0 at both ends and 1 in the middle for odd n; with n = 1 the division
        // is 0/0 and the single entry is NaN.
        r[i] = 0.5 * (1 - Math.Cos(i * 2 * Math.PI / (n - 1)));
      }
      return r;
    }

    public static float[] CreateHannWindow(int n)
    {
      var r = new float[n];
      for (var i = 0; i < n; i++)
      {
        r[i] = 0.5f * (float)(1 - Math.Cos(i * 2 * Math.PI / (n - 1)));
      }
      return r;
    }

    /// <summary>
    /// Handed to callers as an IDisposable; Dispose releases nothing.
    /// </summary>
    private class FftSetup : IDisposable
    {
      public readonly FftElement[] Elements;

      public FftSetup(int n)
      {
        Elements = new FftElement[n];
      }

      public void Dispose()
      {
      }
    }

    private class FftElement
    {
      public double R;
      public double I;
      public FftElement Next;
      /// <summary>
      /// Next links elements in index order for the FFT to walk; BitReverseTarget is the output
      /// index this element's result is written to.
      /// </summary>
      public int BitReverseTarget;
    }

    public static IDisposable SetupFft(int nlog2)
    {
      var n = 1 << nlog2;

      //
      // Setup the element structures
      //
      var setup = new FftSetup(n);
      FftElement[] fftArray = setup.Elements;
      for (var i = 0; i < n; i++)
        fftArray[i] = new FftElement();
      for (var i = 0; i < n - 1; i++)
        fftArray[i].Next = fftArray[i + 1];

      //
      // Precalculate these reverse bits
      //
      for (var i = 0; i < n; i++)
      {
        fftArray[i].BitReverseTarget = BitReverse(i, nlog2);
      }

      return setup;
    }

    /// <summary>
    /// Decimation in frequency: each stage pairs element j with j plus half a block, keeps the sum
    /// in the first and the difference times a rotating twiddle in the second, then halves the
    /// block. Results come out bit-reversed and are reordered while copying back. data.Length must
    /// equal the setup size, a power of two. The inverse divides inputs by the length.
    /// </summary>
    public static void Fft(ComplexData data, Object setup, bool forward)
    {
      var fftSetup = setup as FftSetup;
      // Accepts either the object from SetupFft or a bare element array.
      var fftArray = fftSetup != null ? fftSetup.Elements : (FftElement[])setup;
      var len = data.Length;
      var logLen = GetNLog2(len);

      int c1;
      var c2 = c1 = len >> 1;
      var n2 = len;
      var l2 = 1;
      var inverse = !forward;
      var elm0 = fftArray[0];

      //
      // Copy data to the elements and scale
      //
      var i2 = 0;
      var scale = inverse ? 1 / (double)len : 1;
      while (elm0 != null)
      {
        elm0.R = scale * data.Reals[i2];
        elm0.I = scale * data.Imags[i2];
        elm0 = elm0.Next;
        i2++;
      }

      for (uint l = 0; l < logLen; l++)
      {
        // The twiddle step is 2π over the current block size, negated for forward transforms; e.g.
        // with len 8 the stages use blocks of 8, 4 and 2 with steps of 45°, 90° and 180°.
        var theta = l2 * 2 * Math.PI / len;
        if (forward)
        {
          theta *= -1;
        }
        var wpr = Math.Cos(theta);
        var wpi = Math.Sin(theta);

        for (var j = 0; j < len; j += n2)
        {
          var v1 = fftArray[j];
          var v2 = fftArray[j + c2];

          var wr = 1.0;
          var wi = 0.0;
          for (uint m = 0; m < c1; m++)
          {
            var r1 = v1.R;
            var im1 = v1.I;
            var r2 = v2.R;
            var im2 = v2.I;
            v1.R = r1 + r2;
            v1.I = im1 + im2;

            r2 = r1 - r2;
            im2 = im1 - im2;

            v2.R = r2 * wr - im2 * wi;
            v2.I = r2 * wi + im2 * wr;

            v1 = v1.Next;
            v2 = v2.Next;

            // Advances the twiddle by one step through complex multiplication instead of calling
            // Cos and Sin for each butterfly.
            var wrTemp = wr;
            wr = wrTemp * wpr - wi * wpi;
            wi = wrTemp * wpi + wi * wpr;
          }
        }

        c1 >>= 1;
        c2 >>= 1;
        n2 >>= 1;
        l2 <<= 1;
      }

      elm0 = fftArray[0];
      while (elm0 != null)
      {
        var target = elm0.BitReverseTarget;
        data.Reals[target] = (float)elm0.R;
        data.Imags[target] = (float)elm0.I;
        elm0 = elm0.Next;
      }
    }

    /// <summary>
    /// Reverses the lowest numBits bits, e.g. 6 (110) with 3 bits gives 3 (011).
    /// </summary>
    private static int BitReverse(int x, int numBits)
    {
      var res = 0;
      for (var i = 0; i < numBits; i++)
      {
        res = res << 1;
        res = res | (x & 1);
        x = x >> 1;
      }
      return res;
    }

    public static void SquaredMagnitudes(ComplexData data, double[] output)
    {
      var n = output.Length;
      for (var i = 0; i < n; i++)
      {
        var re = data.Reals[i];
        var iim = data.Imags[i];
        var x = re*re + iim*iim;
        output[i] = x;
      }
    }

    private static double MyTruncate(double d)
    {
      return (d > 0) ? Math.Floor(d) : -Math.Floor(-d);
    }

    /// <summary>
    /// Linear interpolation with each b[i] as a fractional index into a, e.g. 2.25 gives a[2] +
    /// 0.25 × (a[3] − a[2]); b[i] must stay below a.Length − 1 so a[wi + 1] exists.
    /// </summary>
    public static void Lint(float[] a, float[] b, float[] output)
    {
      var n = output.Length;
      for (var i = 0; i < n; i++)
      {
        var wi = (int)Math.Truncate(b[i]);
        var xi = b[i] - wi;
        output[i] = a[wi] + xi * (a[wi+1]-a[wi]);
      }
    }

    public static void MultiplyAndAdd(float[] a, float b, float c, float[] output)
    {
      var n = output.Length;
      for (var i = 0; i < n; i++)
      {
        output[i] = a[i] * b + c;
      }
    }

    public static void Clip(float[] a, float low, float high, float[] output)
    {
      var n = output.Length;
      for (var i = 0; i < n; i++)
      {
        // NaN fails both comparisons and is copied through unchanged.
        if (a[i] < low)
        {
          output[i] = low;
        }
        else if (a[i] > high)
        {
          output[i] = high;
        }
        else
        {
          output[i] = a[i];
        }
      }
    }
  }
}
