using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A 0 V source between its posts. Analysis folds it away, so both posts end up as one
	/// node, but its current can still be read.
	/// </summary>
	public class WireElm : CircuitElm
	{
		const int FLAG_SHOWCURRENT = 1;
		const int FLAG_SHOWVOLTAGE = 2;

		public WireElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
		}

		public override string DescriptionText {
			get { return "Ideal conductor joining two points with no resistance."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Wire"; }
		}

		public override int GetTypeId ()
		{
			return 'w';
		}

		/// <summary>
		/// Set on wires laid by the auto router until they are committed; not saved.
		/// </summary>
		public bool IsAutoRouted { get; set; }

		public bool ShowsCurrent {
			get { return IsFlagSet (FLAG_SHOWCURRENT); }
			set { SetFlag (FLAG_SHOWCURRENT, value); }
		}

		public bool ShowsVoltage {
			get { return IsFlagSet (FLAG_SHOWVOLTAGE); }
			set { SetFlag (FLAG_SHOWVOLTAGE, value); }
		}

		/// <summary>
		/// True when pt lies on the wire between its ends, the ends themselves excluded.
		/// </summary>
		public bool ContainsPoint (CircuitPoint pt)
		{
			return !pt.Equals (point1) && !pt.Equals (point2) && pt.IsInLineSegment (point1, point2);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			setBbox (point1, point2, 3);
		}

		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, point2);
			doDots (g);
			string s = null;
			if (ShowsCurrent)
				s = getShortUnitText (Math.Abs (getCurrent ()), "A");
			if (ShowsVoltage)
				s = (s == null ? "" : s + " ") + getShortUnitText (volts [0], "V");
			if (s != null)
				drawValues (g, s, 4);
			drawPosts (g);
		}

		public override int getVoltageSourceCount ()
		{
			return 1;
		}

		public override void stamp ()
		{
			Circuit.stampVoltageSource (nodes [0], nodes [1], voltSource, 0);
		}

		public override bool isWire ()
		{
			return true;
		}

		public override double getVoltageDiff ()
		{
			return volts [0];
		}

		public override double getPower ()
		{
			return 0;
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Wire";
			arr [1] = "I = " + getCurrentDText (getCurrent ());
			arr [2] = "V = " + getVoltageText (volts [0]);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Show Current", ShowsCurrent) { IsPhysical = false };
			if (n == 1)
				return new EditInfo ("Show Voltage", ShowsVoltage) { IsPhysical = false };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0)
				ShowsCurrent = ei.checkbox.Checked;
			if (n == 1)
				ShowsVoltage = ei.checkbox.Checked;
		}
	}
}
