/*
 * Models the track as two resistors meeting at the wiper: post 0 to post 2 takes the share of the
 * total up to Position, and post 2 to post 1 takes the rest. SetResistances derives both halves
 * from the total and Position, and stamp puts them into the matrix. calculateCurrent reads the
 * three post currents back from the solved voltages. UpdatePoints places the wiper post and arrow
 * from Position, so an edit of Position also redraws through it.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Posts 0 and 1 are the ends of the track, post 2 the wiper, which sits at Position along
	/// the track from post 0.
	/// </summary>
	public class PotElm : CircuitElm
	{
		// Keeps the wiper at either end from making a zero resistance.
		const double MinResistance = 1e-3;
		const int ArrowOffset = 9;

		double _maxResistance;
		double _position;
		double _resistance1, _resistance2;
		double _current1, _current2, _current3;
		double _curcount1, _curcount2, _curcount3;
		CircuitPoint _post3, _corner2, _arrowPoint, _midpoint;
		Polygon _arrow;

		public PotElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_maxResistance = st.NextDouble (1000);
			_position = st.NextDouble (.5);
			SetResistances ();
		}

		public override string DescriptionText {
			get { return "Three-terminal resistor with a sliding contact that forms an adjustable voltage divider."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Potentiometer"; }
		}

		public override int GetTypeId ()
		{
			return 174;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_maxResistance) + " " + DV (_position);
		}

		public override int getPostCount ()
		{
			return 3;
		}

		public override CircuitPoint getPost (int n)
		{
			return n == 0 ? point1 : n == 1 ? point2 : _post3;
		}

		public override int GetPostDirection (int n)
		{
			if (n == 2)
				return _midpoint.DirectionTo (_post3);
			return base.GetPostDirection (n);
		}

		void SetResistances ()
		{
			// With 1000 Ω and Position .25, R1 is 250 Ω and R2 750 Ω. At Position 0, R1 drops to
			// the 1e-3 floor instead of zero, so the division in calculateCurrent stays finite.
			_resistance1 = Math.Max (MinResistance, _maxResistance * _position);
			_resistance2 = Math.Max (MinResistance, _maxResistance * (1 - _position));
		}

		public override void stamp ()
		{
			Circuit.stampResistor (nodes [0], nodes [2], _resistance1);
			Circuit.stampResistor (nodes [2], nodes [1], _resistance2);
		}

		public override void calculateCurrent ()
		{
			// Currents into posts 0 and 1 and out of the wiper.
			_current1 = (volts [0] - volts [2]) / _resistance1;
			_current2 = (volts [1] - volts [2]) / _resistance2;
			// The three currents sum to zero. With 10 V at post 0, 0 V at post 1, 5 V at the wiper
			// and 500 Ω each side, I1 is 10 mA, I2 is −10 mA and the wiper carries none.
			_current3 = -_current1 - _current2;
			// The element's main current is the post-0 one; getInfo shows the post-1 and wiper
			// currents separately.
			current = _current1;
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (32);
			// The wiper post is one grid step to the side of the middle; its line bends at the
			// wiper's place along the track.
			int offset = Circuit.GridSize;
			_midpoint = interpPoint (point1, point2, .5);
			_post3 = interpPoint (point1, point2, .5, -offset);
			// The bend and the arrow follow Position between the leads rather than the posts, so
			// the wiper stays on the drawn body.
			_corner2 = interpPoint (lead1, lead2, _position, -offset);
			_arrowPoint = interpPoint (lead1, lead2, _position, -ArrowOffset);
			_arrow = calcArrow (_corner2, _arrowPoint, 8, 8);
			setBbox (point1, point2, offset);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			// A zigzag of 8 segments, or a box with IEC symbols.
			const int segments = 8;
			double v1 = volts [0];
			double v2 = volts [1];
			int hs = 6;
			if (Circuit.IsEuroResistor) {
				setVoltageColor (g, (v1 + v2) / 2);
				setPowerColor (g, true);
				var c = newPointArray (4);
				interpPoint2 (lead1, lead2, c [0], c [1], 0, hs);
				interpPoint2 (lead1, lead2, c [2], c [3], 1, hs);
				drawThickLine (g, c [0], c [1]);
				drawThickLine (g, c [1], c [3]);
				drawThickLine (g, c [3], c [2]);
				drawThickLine (g, c [2], c [0]);
			} else {
				var last = lead1;
				for (int i = 0; i < segments; i++) {
					int nz = (i & 1) == 0 ? 1 : -1;
					// Zigzag corners alternate 6 pixels to each side at the middle of each eighth,
					// such as +6 at 1/16 and −6 at 3/16. The last segment ends on lead2 itself, so
					// the zigzag meets the lead.
					var p = i == segments - 1 ? lead2 : interpPoint (lead1, lead2, (i + .5) / segments, hs * nz);
					setVoltageColor (g, v1 + (v2 - v1) * i / segments);
					setPowerColor (g, true);
					drawThickLine (g, last, p);
					last = p;
				}
			}
			setVoltageColor (g, volts [2]);
			drawThickLine (g, _post3, _corner2);
			drawThickLine (g, _corner2, _arrowPoint);
			g.FillPolygon (_arrow);

			if (Circuit.ShowValues)
				drawValues (g, getShortUnitText (_maxResistance, ""), 2 * Circuit.GridSize / 3 + 4);

			_curcount1 = updateDotCount (_current1, _curcount1);
			_curcount2 = updateDotCount (_current2, _curcount2);
			_curcount3 = updateDotCount (_current3, _curcount3);
			// Dots for posts 0 and 1 run toward the wiper's place on the track, and the wiper's
			// own dots run from there out to its post, matching the signs in calculateCurrent.
			var wiper = interpPoint (lead1, lead2, _position);
			drawDots (g, point1, wiper, _curcount1);
			drawDots (g, point2, wiper, _curcount2);
			drawDots (g, wiper, _post3, _curcount3);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Potentiometer";
			arr [1] = "I = " + getCurrentDText (getCurrent ());
			arr [2] = "Vd = " + getVoltageDText (getVoltageDiff ());
			arr [3] = "R1 = " + getUnitText (_resistance1, "Ω");
			arr [4] = "R2 = " + getUnitText (_resistance2, "Ω");
			arr [5] = "I2 = " + getCurrentText (_current2);
			arr [6] = "Iw = " + getCurrentText (_current3);
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Resistance (Ω)", _maxResistance) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Position", _position, 0, 1, .01) { IsPercentage = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0 && ei.Value > 0)
				_maxResistance = ei.Value;
			if (n == 1) {
				_position = ei.Value;
				// Moves the bend and arrow to the new position.
				UpdatePoints ();
			}
			// Runs after any edit, so both halves follow the total and Position.
			SetResistances ();
		}
	}
}
