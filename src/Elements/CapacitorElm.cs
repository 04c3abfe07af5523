/*
 * Draws a capacitor and hands its simulation to a Capacitor companion model, passing node indices
 * and solved voltages through. stamp puts in the companion resistance sized by the time step. Then
 * startIteration turns the previous voltage and current into the history source, doStep stamps
 * that source, and calculateCurrent stores the new voltage and current for the next step. reset
 * clears that history.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	public class CapacitorElm : CircuitElm
	{
		/// <summary>
		/// When this flag is set, Setup selects backward Euler instead of the trapezoidal rule.
		/// </summary>
		const int FLAG_BACK_EULER = 2;

		readonly Capacitor _cap = new Capacitor ();
		CircuitPoint[] _plate1, _plate2;

		public CapacitorElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			Capacitance = st.NextDouble (1e-5);
			_cap.Setup (Capacitance, IsFlagSet (FLAG_BACK_EULER));
		}

		public override string DescriptionText {
			get { return "Passive two-terminal element that stores energy in an electric field."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Capacitor"; }
		}

		public double Capacitance { get; private set; }

		public override int GetTypeId ()
		{
			return 99;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (Capacitance);
		}

		public override bool IsPolarityReversible {
			get { return true; }
		}

		public override void reset ()
		{
			base.reset ();
			_cap.Reset ();
		}

		public override void stamp ()
		{
			_cap.Stamp (Circuit, nodes [0], nodes [1]);
		}

		public override void startIteration ()
		{
			_cap.StartIteration ();
		}

		public override void doStep ()
		{
			_cap.DoStep (Circuit, nodes [0], nodes [1]);
		}

		public override void calculateCurrent ()
		{
			current = _cap.CalculateCurrent (volts [0], volts [1]);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// Plates 8 pixels apart across the middle.
			double f = (dn / 2 - 4) / dn;
			// For dn = 64, f = 28 / 64, so the leads end at 28 and 36 pixels, and each plate
			// reaches 12 pixels to either side of the line.
			lead1 = interpPoint (point1, point2, f);
			lead2 = interpPoint (point1, point2, 1 - f);
			_plate1 = newPointArray (2);
			_plate2 = newPointArray (2);
			interpPoint2 (point1, point2, _plate1 [0], _plate1 [1], f, 12);
			interpPoint2 (point1, point2, _plate2 [0], _plate2 [1], 1 - f, 12);
			setBbox (point1, point2, 12);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, lead1);
			setPowerColor (g, false);
			drawThickLine (g, _plate1 [0], _plate1 [1]);
			setVoltageColor (g, volts [1]);
			drawThickLine (g, point2, lead2);
			setPowerColor (g, false);
			drawThickLine (g, _plate2 [0], _plate2 [1]);
			if (Circuit.ShowValues)
				drawValues (g, getShortUnitText (Capacitance, "F"), 12);
			doDots (g);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Capacitor";
			getBasicInfo (arr);
			arr [3] = "C = " + getUnitText (Capacitance, "F");
			arr [4] = "P = " + getUnitText (getPower (), "W");
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Capacitance (F)", Capacitance) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			// Setup swaps in the new value but leaves the stored voltage and current alone, so the
			// charge history is not cleared by an edit.
			if (n == 0 && ei.Value > 0) {
				Capacitance = ei.Value;
				_cap.Setup (Capacitance, IsFlagSet (FLAG_BACK_EULER));
			}
		}
	}
}
