/*
 * Holds complex numbers in two forms: a value struct with real part R and imaginary part I, and
 * pairs of parallel arrays at double or float precision, where index i of both arrays forms one
 * complex sample.
 */
using System;

namespace Circuit
{
  public struct Complex
  {
    public static readonly Complex Zero = new Complex(0, 0);

    public double R;
    public double I;

    public Complex(double real)
    {
      R = real;
      I = 0;
    }

    public Complex(double real, double imaginary)
    {
      R = real;
      I = imaginary;
    }

    public double MagnitudeSquared
    {
      get
      {
        return R * R + I * I;
      }
    }

    public static Complex operator *(Complex z, double a)
    {
      return new Complex(z.R * a, z.I * a);
    }

    public override string ToString()
    {
      return String.Format("{0} + {1}i", R, I);
    }
  }

  public class ComplexDataD
  {
    public readonly double[] Reals;
    public readonly double[] Imags;

    public ComplexDataD(int n)
    {
      // Both arrays get length n; Length reports only Reals, so the two arrays must be kept the
      // same size.
      Reals = new double[n];
      Imags = new double[n];
    }

    public int Length
    {
      get { return Reals.Length; }
    }

    public double GetMagnitudeSquared(int i)
    {
      return Reals[i]*Reals[i] + Imags[i]*Imags[i];
    }
  }

  public class ComplexData
  {
    public readonly float[] Reals;
    public readonly float[] Imags;

    public ComplexData(int n)
    {
      Reals = new float[n];
      Imags = new float[n];
    }

    public int Length
    {
      get { return Reals.Length; }
    }

    public float GetMagnitudeSquared(int i)
    {
      return Reals[i] * Reals[i] + Imags[i] * Imags[i];
    }
  }
}
