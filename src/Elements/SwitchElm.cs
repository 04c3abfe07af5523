using System.Collections.Generic;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Single-throw switch. Position 0 is closed and acts as a wire (a 0 V source); position 1 is
	/// open and stamps nothing. A momentary switch is a push button: it takes the touch itself and
	/// changes position only while pressed.
	/// </summary>
	public class SwitchElm : CircuitElm
	{
		protected const int OpenHeight = 16;

		protected int position;
		protected bool momentary;
		CircuitPoint _openEnd;

		/// <summary>
		/// Reads the position, then "true" or "false" for momentary, as dump() writes them.
		/// </summary>
		public SwitchElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			position = st.NextInt (0);
			momentary = st.NextToken ("false") == "true";
		}

		public override string DescriptionText {
			get { return "Opens or closes a connection; double-click to flip it."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Switch"; }
		}

		public override int GetTypeId ()
		{
			return 's';
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (position) + " " + (momentary ? "true" : "false");
		}

		/// <summary>
		/// Moves to the next position, wrapping to 0. The caller analyzes the circuit again.
		/// </summary>
		public void toggle (List<CircuitElm> elms)
		{
			position++;
			if (position >= 2)
				position = 0;
		}

		public override bool UserInteractionEnabled {
			get { return momentary; }
		}

		/// <summary>
		/// Pressing and releasing each flip the switch, so a push button returns to its rest
		/// position when let go.
		/// </summary>
		public override void TouchesBegan (CanvasTouch[] touches)
		{
			Circuit.DoSwitchDown (this);
		}

		public override void TouchesEnded (CanvasTouch[] touches)
		{
			Circuit.DoSwitchDown (this);
		}

		public override void TouchesCancelled (CanvasTouch[] touches)
		{
			Circuit.DoSwitchDown (this);
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (32);
			// The open lever ends OpenHeight to the side of lead2.
			_openEnd = interpPoint (lead1, lead2, 1, OpenHeight);
			setBbox (point1, point2, OpenHeight);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			if (position == 0)
				doDots (g);
			SetElementColor (g);
			drawThickLine (g, lead1, position == 0 ? lead2 : _openEnd);
			// Small rings mark the two contacts, so a closed switch does not look like a wire.
			FillCircle (g, lead1.X, lead1.Y, 3);
			g.DrawOval (lead2.X - 3, lead2.Y - 3, 6, 6, 2);
			drawPosts (g);
		}

		public override int getVoltageSourceCount ()
		{
			return (position == 1) ? 0 : 1;
		}

		public override void stamp ()
		{
			if (position == 0)
				Circuit.stampVoltageSource (nodes [0], nodes [1], voltSource, 0);
		}

		public override void calculateCurrent ()
		{
			if (position == 1)
				current = 0;
		}

		public override bool getConnection (int n1, int n2)
		{
			return position == 0;
		}

		public override bool isWire ()
		{
			return position == 0;
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = (momentary ? "Push Switch" : "Switch") + (position == 1 ? " (open)" : " (closed)");
			getBasicInfo (arr);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Momentary Switch", momentary);
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0)
				momentary = ei.checkbox.Checked;
		}
	}
}
