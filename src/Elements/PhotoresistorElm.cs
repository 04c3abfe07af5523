/*
 * Extends the resistor with a light level and two limit resistances, read from the tokenizer in
 * the order dump writes them (defaults 1 kΩ, 1 MΩ and one half). SetResistance turns the three
 * into the inherited Resistance. The constructor calls it once and setEditValue calls it after
 * each edit, so Resistance follows the fields after construction and after every edit.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A resistor whose resistance falls with the light on it, from the dark resistance to the
	/// light resistance at full light, evenly on a log scale.
	/// </summary>
	public class PhotoresistorElm : ResistorElm
	{
		double _minResistance, _maxResistance;
		double _lightLevel;
		CircuitPoint[] _arrow0, _arrow1;

		public PhotoresistorElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			_minResistance = st.NextDouble (1e3);
			_maxResistance = st.NextDouble (1e6);
			_lightLevel = st.NextDouble (.5);
			SetResistance ();
		}

		public override string DescriptionText {
			get { return "Resistor whose resistance decreases with the intensity of the light falling on it."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Photoresistor"; }
		}

		public override int GetTypeId ()
		{
			return 190;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_minResistance) + " " + DV (_maxResistance) + " " + DV (_lightLevel);
		}

		void SetResistance ()
		{
			// Light 0 gives the dark value and light 1 the light value. With 1 kΩ, 1 MΩ and light
			// .5, the ratio is 1e-3 and its square root about .0316, so Resistance is about 31.6
			// kΩ.
			Resistance = _maxResistance * Math.Pow (_minResistance / _maxResistance, _lightLevel);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// Two arrows point at the body from the side.
			_arrow0 = MakeArrow (interpPoint (lead1, lead2, .2, -28), interpPoint (lead1, lead2, .4, -14), .75, 3);
			_arrow1 = MakeArrow (interpPoint (lead1, lead2, .45, -28), interpPoint (lead1, lead2, .65, -14), .75, 3);
			// The 28-pixel margin takes in the arrows, which start 28 pixels to the side of the
			// body.
			setBbox (point1, point2, 28);
		}

		protected override void draw (IGraphics g)
		{
			base.draw (g);
			SetElementColor (g);
			DrawArrow (g, _arrow0);
			DrawArrow (g, _arrow1);
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = "Photoresistor";
			arr [5] = "Light = " + (int)Math.Round (_lightLevel * 100) + "%";
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Light Level", _lightLevel, 0, 1, .01) { IsPercentage = true };
			if (n == 1)
				return new EditInfo ("Light Resistance (Ω)", _minResistance) { IsPositive = true };
			if (n == 2)
				return new EditInfo ("Dark Resistance (Ω)", _maxResistance) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0)
				_lightLevel = ei.Value;
			// Non-positive limits are ignored, which keeps the ratio in SetResistance positive.
			if (n == 1 && ei.Value > 0)
				_minResistance = ei.Value;
			if (n == 2 && ei.Value > 0)
				_maxResistance = ei.Value;
			SetResistance ();
		}
	}
}
