/*
 * Models a negative-temperature-coefficient thermistor as a resistor whose Resistance is
 * recomputed from its resistance at 25 °C, a beta constant and a user-set temperature.
 * SetResistance runs at the end of construction and after each edit, so the inherited resistor
 * stamping sees the value for the stored temperature. Drawing adds a slanted mark over the
 * resistor body.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// NTC thermistor: R = R25 exp(B (1/T - 1/T25)) at its temperature T.
	/// </summary>
	public class ThermistorElm : ResistorElm
	{
		const double ZeroCelsius = 273.15;

		/// <summary>
		/// Defaults are 10 kΩ, beta 3950 K and 25 °C; the temperature is held in Celsius.
		/// </summary>
		double _r25, _beta, _temperature;
		CircuitPoint _slant0, _slant1, _slant2;

		public ThermistorElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			// These three follow the base resistor's own fields, in the order dump writes them.
			_r25 = st.NextDouble (1e4);
			_beta = st.NextDouble (3950);
			_temperature = st.NextDouble (25);
			SetResistance ();
		}

		public override string DescriptionText {
			get { return "Resistor whose resistance falls as its temperature rises."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Thermistor"; }
		}

		public override int GetTypeId ()
		{
			return 192;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_r25) + " " + DV (_beta) + " " + DV (_temperature);
		}

		void SetResistance ()
		{
			// The law needs kelvin. At 25 °C the exponent is 0, so R equals R25; at 50 °C with the
			// defaults, 3950 × (1/323.15 − 1/298.15) ≈ −1.025, giving about 3.59 kΩ.
			double t = _temperature + ZeroCelsius;
			Resistance = _r25 * Math.Exp (_beta * (1 / t - 1 / (25 + ZeroCelsius)));
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// The slanted line across the body, with a short foot along it.
			_slant0 = interpPoint (lead1, lead2, 0, 14);
			// Offset 14 at fractions 0 and 0.2 forms the short foot, then the line crosses to −14
			// near lead2.
			_slant1 = interpPoint (lead1, lead2, .2, 14);
			_slant2 = interpPoint (lead1, lead2, .85, -14);
			setBbox (point1, point2, 15);
		}

		protected override void draw (IGraphics g)
		{
			base.draw (g);
			SetElementColor (g);
			drawThickLine (g, _slant0, _slant1);
			drawThickLine (g, _slant1, _slant2);
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = "Thermistor";
			// Overwrites slot 5 after the base info is written.
			arr [5] = "T = " + _temperature.ToString ("0.#") + " °C";
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Temperature (°C)", _temperature);
			if (n == 1)
				return new EditInfo ("Resistance at 25°C (Ω)", _r25) { IsPositive = true };
			if (n == 2)
				return new EditInfo ("Beta (K)", _beta) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			// Below absolute zero the law has no meaning.
			if (n == 0 && ei.Value > -ZeroCelsius)
				_temperature = ei.Value;
			// A non-positive R25 or beta is ignored and the old value kept.
			if (n == 1 && ei.Value > 0)
				_r25 = ei.Value;
			if (n == 2 && ei.Value > 0)
				_beta = ei.Value;
			// Runs for every edit, accepted or not, so Resistance follows the stored values.
			SetResistance ();
		}
	}
}
