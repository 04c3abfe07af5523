/*
 * Models a two-terminal linear resistor. stamp writes one fixed conductance between its posts, and
 * calculateCurrent applies Ohm's law from the solved voltages. draw renders a zigzag, or a
 * rectangle when the circuit's IsEuroResistor is set, colored along a voltage gradient. The
 * resistance is appended after the base dump and read back in the constructor, which falls back to
 * GetDefaultResistance so subclasses can change the default.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	public class ResistorElm : CircuitElm
	{
		/// <summary>
		/// When set, the resistance label is not drawn; the Show Value checkbox is its inverse.
		/// </summary>
		protected const int FLAG_HIDE_VALUE = 4;
		const int FLAG_REVERSE_POLARITY = 8;

		public ResistorElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// GetDefaultResistance supplies the value when the description has no resistance
			// token.
			Resistance = st.NextDouble (GetDefaultResistance ());
		}

		public override string DescriptionText {
			get { return "Two-terminal passive element that implements electrical resistance."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Resistor"; }
		}

		public double Resistance { get; set; }

		protected virtual double GetDefaultResistance ()
		{
			return 1000;
		}

		public override int GetTypeId ()
		{
			return 114;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (Resistance);
		}

		public override bool IsPolarityReversible {
			get {
				return true;
			}
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (Circuit.GridSize);
			// Half-height of the symbol is 6 in rectangle style and 8 in zigzag style; the
			// bounding box adds half as much again.
			int hs = Circuit.IsEuroResistor ? 6 : 8;
			setBbox (point1, point2, hs * 1.5);
		}

		protected override void draw (IGraphics g)
		{
			int segments = 12;
			int segNumber;
			int segOffset = 0;
			int cs = Circuit.IsEuroResistor ? 6 : 8;
			double v1 = volts [0];
			double v2 = volts [1];
			draw2Leads (g);
			setPowerColor (g, true);
			double segF = 1.0 / segments;
			CircuitPointD circ1 = new CircuitPointD (lead1);
			CircuitPointD circ2 = new CircuitPointD (lead2);
			if (!Circuit.IsEuroResistor) {
				setVoltageColor (g, v1);
				BeginLines (g);
				// Each of the 12 segments runs from the previous side offset to the next.
				// segNumber & 3 cycles the offsets 1, 0, −1, 0, which forms the zigzag.
				for (segNumber = 0; segNumber != segments; segNumber++) {
					int nz = 0;
					switch (segNumber & 3) {
					case 0:
						nz = 1;
						break;
					case 2:
						nz = -1;
						break;
					default:
						nz = 0;
						break;
					}

					// The color is refreshed at segments 4 and 8, e.g. 0 V to 12 V gives 4 V and
					// then 8 V, so the gradient appears in three bands.
					if (segNumber == 4 || segNumber == 8) {
						EndLines (g);
						BeginLines (g);
						double v = v1 + (v2 - v1) * segNumber / segments;
						setVoltageColor (g, v);
					}

					CircuitPointD p1;
					CircuitPointD.InterpPoint (ref circ1, ref circ2, out p1, segNumber * segF, cs * segOffset);
					CircuitPointD p2;
					CircuitPointD.InterpPoint (ref circ1, ref circ2, out p2, (segNumber + 1) * segF, cs * nz);
					drawThickLine (g, ref p1, ref p2);
					segOffset = nz;
				}
				EndLines (g);
			} else {
				DrawRectangle (g);
			}

			string t = null;
			if (Circuit.ShowValues && !IsFlagSet (FLAG_HIDE_VALUE))
				t = CircuitElm.getShortUnitText (Resistance, "");
			
			// The label offset is 13/10 of the half-height, using integer arithmetic: 10 for
			// zigzag, 7 for rectangle.
			drawValues (g, t, cs * 13 / 10);

			doDots (g);
			drawPosts (g);
		}

		protected void DrawRectangle (IGraphics g)
		{
			// The rectangle is 6 pixels to each side of the line and its sides are split into 8
			// slices for the gradient.
			int amp = 6;
			int segments = 8;
			double segF = 1.0 / segments;
			double v1 = volts [0];
			double v2 = volts [1];
			CircuitPointD p1 = new CircuitPointD (lead1);
			CircuitPointD p2 = new CircuitPointD (lead2);
			setVoltageColor (g, v1);

			// Draw the left line.
			CircuitPointD s1;
			CircuitPointD s2;
			CircuitPointD.InterpPoint2 (ref p1, ref p2, out s1, out s2, 0, amp);
			drawThickLine (g, ref s1, ref s2);

			// The sides of the rectangle.
			for (var i = 0; i != segments; i++) {
				// Each slice of both sides takes the voltage interpolated at its start, from v1 at
				// slice 0 toward v2.
				double v = v1 + (v2 - v1) * i / segments;
				setVoltageColor (g, v);
				CircuitPointD.InterpPoint2 (ref p1, ref p2, out s1, out s2, i * segF, amp);
				CircuitPointD s3;
				CircuitPointD s4;
				CircuitPointD.InterpPoint2 (ref p1, ref p2, out s3, out s4, (i + 1) * segF, amp);
				drawThickLine (g, ref s1, ref s3);
				drawThickLine (g, ref s2, ref s4);
			}

			// Draw the right line.
			CircuitPointD.InterpPoint2 (ref p1, ref p2, out s1, out s2, 1, amp);
			drawThickLine (g, ref s1, ref s2);
		}

		public override void calculateCurrent ()
		{
			// Positive current flows from post 0 to post 1.
			current = (volts [0] - volts [1]) / Resistance;
		}

		public override void stamp ()
		{
			Circuit.stampResistor (nodes [0], nodes [1], Resistance);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Resistor";
			getBasicInfo (arr);
			arr [3] = "R = " + getUnitText (Resistance, "Ω");
			arr [4] = "P = " + getUnitText (getPower (), "W");
		}

		public override bool CanScope (int x)
		{
			// Slot 4 is power, handled here; slots 1 and 2 come from the base class.
			return x == 1 || x == 2 || x == 4;
		}

		public override double getScopeValue (int x)
		{
			if (x == 4)
				return getPower ();

			return base.getScopeValue (x);
		}

		public override string getScopeUnits (int x)
		{
			if (x == 4)
				return "W";
			else
				return base.getScopeUnits (x);
		}

		protected override int GetDefaultEditInfoIndex ()
		{
			return 0;
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Resistance (Ω)", Resistance);
			if (n == 1) {
				var ei = new EditInfo ("Show Value", !IsFlagSet (FLAG_HIDE_VALUE));
				ei.IsPhysical = false;
				return ei;
			}
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0) {
				// Zero or negative entries are ignored and the previous resistance is kept.
				if (ei.Value > 0)
					Resistance = ei.Value;
			}
			if (n == 1)
				SetFlag (FLAG_HIDE_VALUE, !ei.checkbox.Checked);
		}
	}
}
