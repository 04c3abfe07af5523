/*
 * Formats numbers through a .NET composite format string behind a small abstract formatting API.
 * DecimalFormat rebuilds the string whenever the minimum or maximum fraction digits change.
 * Required digits become '0' and optional extra ones '#'. Grouping is accepted but has no effect.
 */
using CrossGraphics;

namespace Circuit
{
	public abstract class NumberFormat
	{
		public abstract string format (object value);

		public abstract void setMaximumFractionDigits (int n);

		public abstract void setMinimumFractionDigits (int n);

		public abstract void setGroupingUsed (bool g);
	}

	public class DecimalFormat : NumberFormat
	{
		int _maximumFractionDigits;
		int _minimumFractionDigits;
		string _format;

		public DecimalFormat ()
		{
			_minimumFractionDigits = 0;
			_maximumFractionDigits = 1;
			RebuildFormat ();
		}

		void RebuildFormat ()
		{
			// Min 1 and max 3 give "{0:0.0##}", so 2.12345 prints as "2.123" and 2 as "2.0". The
			// defaults give "{0:0.#}". When max is not above min, only the required zeros appear.
			_format = "{0:0.";
			_format += new string ('0', _minimumFractionDigits);
			if (_maximumFractionDigits > _minimumFractionDigits) {
				_format += new string ('#', _maximumFractionDigits - _minimumFractionDigits);
			}
			_format += "}";
		}

		public override string format (object value)
		{
			return string.Format (_format, value);
		}

		public override void setMaximumFractionDigits (int n)
		{
			_maximumFractionDigits = n;
			RebuildFormat ();
		}

		public override void setMinimumFractionDigits (int n)
		{
			_minimumFractionDigits = n;
			RebuildFormat ();
		}

		public override void setGroupingUsed (bool g)
		{
		}

		public static NumberFormat getInstance ()
		{
			return new DecimalFormat ();
		}
	}
}
