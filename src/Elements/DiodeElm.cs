/*
 * Draws and simulates a plain diode by handing the electrical model to a Diode instance. stamp
 * marks both posts as nonlinear, doStep linearises the junction at the anode-to-cathode voltage on
 * each iteration, and calculateCurrent evaluates the current at the solved voltage. Subclasses
 * reuse the symbol helpers and can override the default forward drop or the cathode drawing.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Anode at post 0, cathode at post 1.
	/// </summary>
	public class DiodeElm : CircuitElm
	{
		protected const int HalfSize = 8;

		protected readonly Diode _diode = new Diode ();
		protected double _fwdrop;
		/// <summary>
		/// Left at 0 here, which tells the model there is no breakdown; only subclasses that set it
		/// get zener behaviour.
		/// </summary>
		protected double _zvoltage;

		Polygon _poly;
		protected CircuitPoint[] _cathode;

		public DiodeElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// Subclasses read their own tokens after this one and set the model up again.
			_fwdrop = st.NextDouble (GetDefaultForwardDrop ());
			// Must come after the forward drop is read, because setup derives the leakage current
			// from it.
			SetupModel ();
		}

		public override string DescriptionText {
			get { return "Two-terminal semiconductor that conducts current primarily in one direction."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Diode"; }
		}

		protected virtual double GetDefaultForwardDrop ()
		{
			// 1 A flows at this voltage.
			return 0.805904783;
		}

		protected void SetupModel ()
		{
			_diode.setup (_fwdrop, _zvoltage);
		}

		public override int GetTypeId ()
		{
			return 100;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_fwdrop);
		}

		public override bool nonLinear ()
		{
			return true;
		}

		public override void reset ()
		{
			base.reset ();
			_diode.reset ();
		}

		public override void stamp ()
		{
			_diode.stamp (Circuit, nodes [0], nodes [1]);
		}

		public override void doStep ()
		{
			_diode.doStep (Circuit, volts [0] - volts [1]);
		}

		public override void calculateCurrent ()
		{
			current = _diode.calculateCurrent (volts [0] - volts [1]);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// The leads end 2·HalfSize apart, which is the length of the symbol.
			calcLeads (2 * HalfSize);
			UpdateSymbol ();
			setBbox (point1, point2, HalfSize);
		}

		/// <summary>
		/// The triangle points from lead1 to lead2 with the cathode bar at lead2.
		/// </summary>
		protected void UpdateSymbol ()
		{
			_cathode = newPointArray (2);
			var pa = newPointArray (2);
			// Both base corners of the triangle lie at lead1, HalfSize to either side of the line.
			// The cathode bar uses the same offsets at lead2, where the triangle's tip also ends.
			interpPoint2 (lead1, lead2, pa [0], pa [1], 0, HalfSize);
			interpPoint2 (lead1, lead2, _cathode [0], _cathode [1], 1, HalfSize);
			_poly = new Polygon ();
			_poly.AddPoint (pa [0].X, pa [0].Y);
			_poly.AddPoint (pa [1].X, pa [1].Y);
			_poly.AddPoint (lead2.X, lead2.Y);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			DrawDiode (g);
			doDots (g);
			drawPosts (g);
		}

		protected void DrawDiode (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			setPowerColor (g, true);
			g.FillPolygon (_poly);
			setVoltageColor (g, volts [1]);
			setPowerColor (g, true);
			DrawCathode (g);
		}

		protected virtual void DrawCathode (IGraphics g)
		{
			drawThickLine (g, _cathode [0], _cathode [1]);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Diode";
			getBasicInfo (arr);
			arr [3] = "P = " + getUnitText (getPower (), "W");
			arr [4] = "Vf = " + getVoltageText (_fwdrop);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Fwd Voltage @ 1A", _fwdrop) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			// A zero or negative drop is ignored. Otherwise the model is rebuilt, which also
			// clears its last junction voltage.
			if (n == 0 && ei.Value > 0) {
				_fwdrop = ei.Value;
				SetupModel ();
			}
		}
	}
}
