/*
 * Parses and evaluates numeric expressions and formats numbers with SI prefixes. Eval passes the
 * text and the evaluator's format provider to Expression.Parse, evaluates the result, and wraps it
 * in a Result that records success and the value. PrintString divides a value by the largest
 * prefix scale not above its magnitude and formats it with up to a chosen number of decimals.
 */
using System;
using System.Globalization;

namespace Circuit
{
  public class Evaluator
  {
    public class Result
    {
      public static Result Failure = new Result();

      public Result()
      {
        Success = false;
      }

      public Result(double v)
      {
        Success = true;
        Value = v;
      }

      public double Value { get; private set; }
      public bool Success { get; private set; }

      public override string ToString()
      {
        return Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
      }
    }

    private IFormatProvider _format;

    public Evaluator() : this(CultureInfo.InvariantCulture)
    {
    }

    public Evaluator(IFormatProvider format)
    {
      _format = format;
    }

    public Result Eval(string expression)
    {
      // A null parse means the text is not a valid expression; a parsed expression is evaluated
      // with argument 0.
      var e = Expression.Parse(expression, null, _format);

      if (e == null)
        return Result.Failure;

      var result = e.Eval(0);

      return new Result(result);
    }

    public class ValScale
    {
      public readonly double Scale;
      public readonly string Prefix;
      public ValScale(double s, string p)
      {
        Scale = s;
        Prefix = p;
      }
    }

    /// <summary>
    /// Ordered from largest to smallest so PrintString can stop at the first scale not above the
    /// value.
    /// </summary>
    public static readonly ValScale[] Scales = {
      new ValScale(1e18, "E"),
      new ValScale(1e15, "P"),
      new ValScale(1e12, "T"),
      new ValScale(1e9, "G"),
      new ValScale(1e6, "M"),
      new ValScale(1e3, "k"),
      new ValScale(1, ""),
      new ValScale(1e-3, "m"),
      new ValScale(1e-6, "u"),
      new ValScale(1e-9, "n"),
      new ValScale(1e-12, "p"),
      new ValScale(1e-15, "f"),
      new ValScale(1e-18, "a")};

    static string[] _zeroPrecisionFormats;
    static string[] _precisionFormats;

    static Evaluator()
    {
      var max = 9;
      _zeroPrecisionFormats = new string[max];
      _precisionFormats = new string[max];
      // Index i gives a format with i decimals, fixed zeros in the first table and optional digits
      // in the second, so precision must be 0 to 8.
      for (var i = 0; i < max; i++)
      {
        _zeroPrecisionFormats[i] = "0." + new string('0', i);
        _precisionFormats[i] = "0." + new string('#', i);
      }
    }

    public static string PrintString(double value, int precision, bool showZeroes)
    {
      var prefix = "";
      var a = Math.Abs(value);
      var n = Scales.Length;
      // E.g. 1234.5 with precision 1 becomes 1.2345 with prefix k and prints as "1.2k"; values
      // below 1e-18, including 0, get no prefix.
      for (var i = 0; i < n; i++)
      {
        if (a >= Scales[i].Scale)
        {
          a = a / Scales[i].Scale;
          prefix = Scales[i].Prefix;
          break;
        }
      }
      string format = "";
      if (showZeroes)
      {
        format = _zeroPrecisionFormats[precision];
      }
      else
      {
        format = _precisionFormats[precision];
      }
      var r = value < 0 ? -a : a;
      // The sign is restored after scaling, and the number is formatted with the current culture.
      return r.ToString(format) + prefix;
    }

    public static string PrintString(double value)
    {
      return PrintString(value, 6, false);
    }
  }
}
