/*
 * Adds a zener voltage to the diode element. The value is read from the saved text after the
 * diode's own fields and written back in the same place. SetupModel rebuilds the model whenever
 * the value changes. Drawing adds two short wings at the ends of the cathode bar: UpdatePoints
 * computes them and DrawCathode draws them.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A diode that also conducts backwards once the reverse voltage reaches the zener voltage.
	/// </summary>
	public class ZenerElm : DiodeElm
	{
		CircuitPoint[] _wings;

		public ZenerElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			// The value is read after the base constructor has consumed the diode's fields,
			// matching dump, which appends it last. SetupModel must run after it is assigned so
			// the model uses it.
			_zvoltage = st.NextDouble (5.6);
			SetupModel ();
		}

		public override string DescriptionText {
			get { return "Diode that also conducts in reverse once the voltage across it reaches its zener voltage."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Zener_diode"; }
		}

		public override int GetTypeId ()
		{
			return 122;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_zvoltage);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// The bar's ends bend back toward the anode and forward toward the post.
			_wings = newPointArray (2);
			interpPoint (_cathode [0], _cathode [1], _wings [0], -0.2, -HalfSize / 2);
			interpPoint (_cathode [1], _cathode [0], _wings [1], -0.2, -HalfSize / 2);
		}

		protected override void DrawCathode (IGraphics g)
		{
			base.DrawCathode (g);
			drawThickLine (g, _cathode [0], _wings [0]);
			drawThickLine (g, _cathode [1], _wings [1]);
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = "Zener Diode";
			arr [5] = "Vz = " + getVoltageText (_zvoltage);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 1)
				return new EditInfo ("Zener Voltage @ 5mA", _zvoltage) { IsPositive = true };
			return base.getEditInfo (n);
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 1) {
				// A zero or negative entry is ignored, keeping the previous voltage and model.
				if (ei.Value > 0) {
					_zvoltage = ei.Value;
					SetupModel ();
				}
			} else {
				base.setEditValue (n, ei);
			}
		}
	}
}
