/*
 * Wraps the Inductor companion model as a two-post circuit element and passes each solver call
 * through with the voltage from post 0 to post 1. stamp fixes the nodes and the companion
 * resistance for the current time step. startIteration sets the source from the stored current,
 * and doStep restamps that source. calculateCurrent stores the solved current, which the next
 * startIteration builds on. The inductance is written to the saved text by dump and read back by
 * the constructor, and a flag bit chooses the integration rule.
 */
using CrossGraphics;

namespace Circuit.Elements
{
	public class InductorElm : CircuitElm
	{
		/// <summary>
		/// When this bit is set in the element's flags, the model uses backward Euler instead of
		/// the trapezoidal rule.
		/// </summary>
		const int FLAG_BACK_EULER = 2;

		readonly Inductor _ind = new Inductor ();

		public InductorElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			inductance = st.NextDouble (1);
			// The model starts with no current, and reset clears it again.
			_ind.setup (inductance, 0, IsFlagSet (FLAG_BACK_EULER));
		}

		public override string DescriptionText {
			get { return "Passive two-terminal element that stores energy in a magnetic field."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Inductor"; }
		}

		public double inductance { get; private set; }

		public override int GetTypeId ()
		{
			return 108;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (inductance);
		}

		public override bool IsPolarityReversible {
			get { return true; }
		}

		public override void reset ()
		{
			base.reset ();
			_ind.reset ();
		}

		public override void stamp ()
		{
			_ind.stamp (Circuit, nodes [0], nodes [1]);
		}

		public override void startIteration ()
		{
			_ind.startIteration (volts [0] - volts [1]);
		}

		public override void doStep ()
		{
			_ind.doStep (Circuit, volts [0] - volts [1]);
		}

		public override void calculateCurrent ()
		{
			current = _ind.calculateCurrent (volts [0] - volts [1]);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (32);
			setBbox (point1, point2, 8);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			setPowerColor (g, false);
			drawCoil (g, 8, lead1, lead2, volts [0], volts [1]);
			if (Circuit.ShowValues)
				drawValues (g, getShortUnitText (inductance, "H"), 8);
			doDots (g);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Inductor";
			getBasicInfo (arr);
			arr [3] = "L = " + getUnitText (inductance, "H");
			arr [4] = "P = " + getUnitText (getPower (), "W");
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Inductance (H)", inductance) { IsPositive = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			// The present current is kept, so an edit does not reset the inductor.
			if (n == 0 && ei.Value > 0) {
				inductance = ei.Value;
				_ind.setup (inductance, _ind.Current, IsFlagSet (FLAG_BACK_EULER));
			}
		}
	}
}
