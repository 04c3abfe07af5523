// Stands in for System.nfloat of the Xamarin.Mac bindings: the native floating point type
// (64-bit on macOS), with the conversions of .NET's NFloat.
using System.Globalization;

namespace System
{
	/// <summary>
	/// Lacks the %, ++ and -- operators and constants such as NaN and MaxValue, all of which
	/// Xamarin's nfloat provides.
	/// </summary>
	public readonly struct nfloat : IComparable, IComparable<nfloat>, IEquatable<nfloat>, IFormattable
	{
		readonly double v;

		public nfloat (double value) { v = value; }
		public nfloat (float value) { v = value; }

		public static implicit operator nfloat (int value) => new nfloat (value);
		public static implicit operator nfloat (long value) => new nfloat (value);
		public static implicit operator nfloat (nint value) => new nfloat ((long)value);
		public static implicit operator nfloat (float value) => new nfloat (value);
		public static explicit operator nfloat (double value) => new nfloat (value);

		public static implicit operator double (nfloat value) => value.v;
		public static explicit operator float (nfloat value) => (float)value.v;
		public static explicit operator int (nfloat value) => (int)value.v;
		public static explicit operator long (nfloat value) => (long)value.v;
		public static explicit operator nint (nfloat value) => (nint)value.v;

		public static nfloat operator - (nfloat a) => new nfloat (-a.v);
		public static nfloat operator + (nfloat a, nfloat b) => new nfloat (a.v + b.v);
		public static nfloat operator - (nfloat a, nfloat b) => new nfloat (a.v - b.v);
		public static nfloat operator * (nfloat a, nfloat b) => new nfloat (a.v * b.v);
		public static nfloat operator / (nfloat a, nfloat b) => new nfloat (a.v / b.v);
		public static bool operator == (nfloat a, nfloat b) => a.v == b.v;
		public static bool operator != (nfloat a, nfloat b) => a.v != b.v;
		public static bool operator < (nfloat a, nfloat b) => a.v < b.v;
		public static bool operator > (nfloat a, nfloat b) => a.v > b.v;
		public static bool operator <= (nfloat a, nfloat b) => a.v <= b.v;
		public static bool operator >= (nfloat a, nfloat b) => a.v >= b.v;

		/// <summary>
		/// A boxed double is compared here, while Xamarin's nfloat throws ArgumentException for
		/// anything but an nfloat or null.
		/// </summary>
		public int CompareTo (object obj) => obj is nfloat f ? v.CompareTo (f.v) : v.CompareTo (obj);
		public int CompareTo (nfloat other) => v.CompareTo (other.v);
		public bool Equals (nfloat other) => v.Equals (other.v);
		public override bool Equals (object obj) => obj is nfloat f && v.Equals (f.v);
		public override int GetHashCode () => v.GetHashCode ();
		public override string ToString () => v.ToString ();
		public string ToString (string format, IFormatProvider provider) => v.ToString (format, provider);
	}
}
