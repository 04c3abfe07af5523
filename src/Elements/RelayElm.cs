/*
 * Models a relay whose coil is an Inductor helper in series with a fixed coil resistance, driving
 * NumSwitches contact groups whose resistance switches between OnResistance and OffResistance. On
 * each iteration, startIteration turns the coil current into a switching decision and sets
 * _energized. doStep then stamps each contact as the resistor that decision picks, and
 * calculateCurrent reads coil and contact currents back from node voltages. Contacts take the
 * first 2 or 3 posts per switch, depending on FLAG_DT. The two coil posts follow at _coilN and
 * _coilN + 1, with the internal node at _coilN + 2. UpdatePoints must run after NumSwitches or the
 * flags change, because it reallocates nodes and per-switch arrays and recomputes _coilN.
 */
using System;
using System.Drawing;
using System.Linq;
using CrossGraphics;

namespace Circuit.Elements
{
	public class RelayElm : CircuitElm
	{
		/// <summary>
		/// FLAG_INVERT negates the energized decision, FLAG_DT gives each switch a third post, and
		/// FLAG_FLIP mirrors the drawing to the other side of the element line.
		/// </summary>
		const int FLAG_INVERT = 1;
		const int FLAG_DT = 2;
		const int FLAG_FLIP = 4;
		const int MaxSwitches = 16;

		/// <summary>
		/// Fraction of the nominal coil current at which the relay pulls in; see SetOnCurrent.
		/// </summary>
		const double OnVoltageP = 0.75;
		/// <summary>
		/// Floor for both contact resistances so the divisions in calculateCurrent never divide by
		/// zero.
		/// </summary>
		const double MinimumResistance = 1e-3;

		Inductor _ind;
		bool _energized = false;
		double _onCurrent = 0;
		double _coilCurrent = 0;
		double[] _switchCurrents;
		/// <summary>
		/// Index of the first coil post; set in UpdatePoints to 2 or 3 times NumSwitches.
		/// </summary>
		int _coilN = 0;

		Rectangle _frameRect;
		CircuitPoint[] _postPoints;
		CircuitPoint[] _basePoints;
		CircuitPoint[] _onPoints;
		CircuitPoint[] _offPoints;
		CircuitPoint _plusPoint;
		CircuitPoint _namePoint;

		/// <summary>
		/// Snapshot of _energized that draw and getInfo read, so the display follows the last
		/// completed decision.
		/// </summary>
		bool _drawEnergized = false;

		public RelayElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_energized = false;
			// Tokens are read in the same order dump writes them; the switch count is clamped to
			// 1..MaxSwitches.
			NumSwitches = Math.Min (MaxSwitches, Math.Max (1, st.NextInt (defaultValue: 1)));
			CoilInductance = Math.Max(1E-12, st.NextDouble (defaultValue : 0.2));
			OnResistance = Math.Max(MinimumResistance, st.NextDouble (defaultValue: 0.05));
			OffResistance = Math.Max(MinimumResistance, st.NextDouble (defaultValue: 1e6));
			NominalVoltage = Math.Max(1E-12, st.NextDouble (defaultValue : 5.0));
			CoilResistance = Math.Max(1E-12, st.NextDouble (defaultValue : 250.0));

			noDiagonal = true;
			_ind = new Inductor ();
			_ind.setup (CoilInductance, 0, true);
			// Needs NominalVoltage and CoilResistance already parsed; UpdatePoints then allocates
			// nodes, posts and _switchCurrents for the parsed switch count.
			SetOnCurrent ();
			UpdatePoints ();
		}

		public override string DescriptionText {
			get { return "Electrically operated switch that uses an electromagnet to operate a switching mechanism mechanically."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Relay"; }
		}

		public override int GetTypeId ()
		{
			return 246;
		}

		public override string dump ()
		{
			// Field order must match the reads in the constructor, or saved relays reload with
			// shuffled parameters.
			return base.dump () + " " + DV (NumSwitches) + " " + DV (CoilInductance) + " " + DV (OnResistance) + " " + DV (OffResistance) + " " + DV (NominalVoltage) + " " + DV (CoilResistance);
		}

		void SetOnCurrent ()
		{
			// Pull-in current is 0.75 of the steady coil current at nominal voltage, e.g. 0.75 * 5
			// V / 250 Ω = 0.015 A.
			_onCurrent = OnVoltageP * NominalVoltage / CoilResistance;
		}

		public int NumSwitches { get; private set; }

		public double OnResistance { get; private set; }

		public double OffResistance { get; private set; }

		public double NominalVoltage { get; private set; }

		public double CoilResistance { get; private set; }

		public double CoilInductance { get; private set; }

		public bool IsST { get { return !IsFlagSet (FLAG_DT); } }

		public bool IsDT { get { return IsFlagSet (FLAG_DT); } }

		public bool IsInverted { get { return IsFlagSet (FLAG_INVERT); } }

		public bool IsFlipped { get { return IsFlagSet (FLAG_FLIP); } }

		public override void reset ()
		{
			base.reset ();
			_ind.reset ();
			_coilCurrent = 0;
		}

		public override void calculateCurrent ()
		{
			// The inductor sits between the first coil post and the internal node, so its voltage
			// excludes the coil resistance drop.
			_coilCurrent = _ind.calculateCurrent (volts [_coilN] - volts [_coilN + 2]);
			current = _coilCurrent;
			// De-energized, the pair (o, o+1) gets OffResistance and the extra post o+2 gets
			// OnResistance; energizing swaps them.
			double baseR = !_energized ? OffResistance : OnResistance;
			double otherR = !_energized ? OnResistance : OffResistance;
			bool st = IsST;
			var ns = NumSwitches;
			for (var i = 0; i != ns; i++) {
				if (st) {
					double i0 = volts [i * 2] - volts [i * 2 + 1];
					_switchCurrents [i] = i0 / baseR;
				} else {
					double i0 = volts [i * 3] - volts [i * 3 + 1];
					double i1 = volts [i * 3] - volts [i * 3 + 2];
					// The double-throw current is the sum of the currents from the common post to
					// both other posts.
					_switchCurrents [i] = i0 / baseR + i1 / otherR;
				}
			}
		}

		/// <summary>
		/// Returning true keeps the solver iterating, because contact resistance can change between
		/// iterations.
		/// </summary>
		public override bool nonLinear ()
		{
			return true;
		}

		public override void stamp ()
		{
			// Inductor
			_ind.stamp (Circuit, nodes [_coilN], nodes [_coilN + 2]);

			// Resistance of coil
			Circuit.stampResistor (nodes [_coilN + 2], nodes [_coilN + 1], CoilResistance);

			// Only the contact nodes are marked non-linear, because doStep restamps their
			// resistors every iteration while the coil elements above stay fixed.
			int n = NumSwitches;
			bool st = IsST;
			for (var i = 0; i < n; i++) {
				if (st) {
					Circuit.stampNonLinear (nodes [i * 2]);
					Circuit.stampNonLinear (nodes [i * 2 + 1]);
				} else {
					Circuit.stampNonLinear (nodes [i * 3]);
					Circuit.stampNonLinear (nodes [i * 3 + 1]);
					Circuit.stampNonLinear (nodes [i * 3 + 2]);
				}
			}
		}

		public override void startIteration ()
		{
			_ind.startIteration (volts [_coilN] - volts [_coilN + 2]);

			// The coil current is scaled and squared, then offset by v0, so input = (I/Ion)² * 2.3
			// − 1.3. At I = Ion this gives 2.3 − 1.3 = 1, which means fully on. At I = 0.5·Ion it
			// gives about −0.73, which is clamped to 0. Squaring makes either current direction
			// energize the coil.
			double v0 = 1.3;
			double c2 = Math.Sqrt (v0 + 1);
			// c2 adjusts for x^2 term putting ON voltage after peak
			double t = _coilCurrent * c2 / _onCurrent;
			double input = Math.Abs (t * t) - v0;
			if (input < 0)
				input = 0;
			if (input > 1)
				input = 1;

			int newstate = 0;
			if (input < 0.1)
				newstate = 0;
			else if (input > 0.9)
				newstate = 1;
			else
				newstate = 2;

			// Only state 1 energizes, so the middle band behaves like off.
			_energized = (newstate == 1);
			if (IsInverted)
				_energized = !_energized;
			
			_drawEnergized = (_energized);
		}

		public override void doStep ()
		{
			// The inductor's companion source is updated first, then the contacts are stamped
			// using the _energized value chosen in startIteration.
			_ind.doStep (Circuit, volts [_coilN] - volts [_coilN + 2]);
			double baseR = !_energized ? OffResistance : OnResistance;
			double otherR = !_energized ? OnResistance : OffResistance;

			int n = NumSwitches;
			bool st = IsST;
			for (var i = 0; i < n; i++) {
				if (st) {
					Circuit.stampResistor (nodes [i * 2], nodes [i * 2 + 1], baseR);
				} else {
					Circuit.stampResistor (nodes [i * 3], nodes [i * 3 + 1], baseR);
					Circuit.stampResistor (nodes [i * 3], nodes [i * 3 + 2], otherR);
				}
			}
		}

		public override double getVoltageDiff ()
		{
			// Spans both coil posts, so it includes the resistive drop as well as the inductor
			// voltage.
			return volts [_coilN] - volts [_coilN + 1];
		}

		public override bool getConnection (int n1, int n2)
		{
			if (IsST) {
				// Integer division groups posts by switch. The two coil posts also share a group,
				// e.g. posts 4 and 5 with two switches that each have two posts.
				return (n1 / 2 == n2 / 2);
			} else {
				return (n1 / 3 == n2 / 3);
			}
		}

		public override int getPostCount ()
		{
			// For example, two switches with three posts each give 3 * 2 + 2 = 8 posts.
			return (IsST ? 2 : 3) * NumSwitches + 2;
		}

		public override int getInternalNodeCount ()
		{
			// The single internal node joins the inductor to the coil resistance.
			return 1;
		}

		public override CircuitPoint getPost (int n)
		{
			return _postPoints [n];
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			// Reallocated only when the switch count changes, so current readings survive a
			// redraw.
			if (_switchCurrents == null || _switchCurrents.Length != NumSwitches)
				_switchCurrents = new double[NumSwitches];

			allocNodes ();
			_postPoints = newPointArray (getPostCount ());
			_basePoints = newPointArray (getPostCount ());
			_onPoints = newPointArray (getPostCount ());
			_offPoints = newPointArray (getPostCount ());

			// Offsets are pixel distances perpendicular to the element line; flipping moves posts
			// to the other side.
			float bulge = (IsFlagSet (FLAG_FLIP)) ? 32 : -32;
			int n = NumSwitches;
			double dn = point1.DistanceTo (point2);
			// Multiplying pixel distances by ds turns them into fractions of the element length
			// for interpolation.
			double ds = 1.0 / dn;
			if (IsST) {
				_coilN = n * 2;
				for (var i = 0; i < n; i++) {
					int o = i * 2;
					// Two-post switches are spaced 32 pixels apart along the line. The off point
					// sits 12 pixels farther on, on the opposite side, so the arm visibly swings.
					interpPoint2 (point1, point2, _postPoints [o], _postPoints [o + 1], ds * (i + 1) * 32, bulge);
					interpPoint2 (point1, point2, _basePoints [o], _basePoints [o + 1], ds * (i + 1) * 32, bulge * 0.6);
					_onPoints [i].SetLocation (_basePoints [o + 1]);
					interpPoint (point1, point2, _offPoints [i], ds * ((i + 1) * 32 + 12), -bulge * 0.6);
				}
			} else {
				_coilN = n * 3;
				for (var i = 0; i < n; i++) {
					int o = i * 3;
					// Three-post switches take 64 pixels each: the pair at +32, and the third post
					// at +64 on the opposite side, which serves as the off point.
					interpPoint2 (point1, point2, _postPoints [o], _postPoints [o + 1], ds * (i * 64 + 32), bulge);
					interpPoint (point1, point2, _postPoints [o + 2], ds * (i * 64 + 64), -bulge);
					interpPoint2 (point1, point2, _basePoints [o], _basePoints [o + 1], ds * (i * 64 + 32), bulge * 0.6);
					interpPoint (point1, point2, _basePoints [o + 2], ds * (i * 64 + 64), -bulge * 0.6);
					_onPoints [i].SetLocation (_basePoints [o + 1]);
					_offPoints [i].SetLocation (_basePoints [o + 2]);
				}
			}
			// Coil posts sit at the start of the line, one on each side.
			interpPoint2 (point1, point2, _postPoints [_coilN], _postPoints [_coilN + 1], 0, bulge);
			_plusPoint = new CircuitPoint ();
			interpPoint (point1, point2, _plusPoint, ds * 16, -bulge);

			// The frame encloses every post and both endpoints with a 16-pixel margin. The
			// bounding box adds 8 more, and the name goes just below it.
			_frameRect = _postPoints.Concat(new[] { point1, point2 }).GetBoundingBox();
			_frameRect.Inflate (16, 16);
			Rectangle br = _frameRect;
			br.Inflate (8, 8);
			boundingBox = br;
			_namePoint = new CircuitPoint(br.GetCenter().X, br.Bottom + 2);
		}

		protected override void draw (IGraphics g)
		{
			// The plus dot is colored by the negated coil voltage.
			setVoltageColor (g, -getVoltageDiff ());
			g.FillOval (_plusPoint.X - 3, _plusPoint.Y - 3, 6, 6);
			drawCoil (g, IsFlipped ? 12 : -12, _postPoints [_coilN], _postPoints [_coilN + 1], volts [_coilN], volts [_coilN + 1]);
			var n = NumSwitches;

			if (IsST) {
				for (var i = 0; i != n; i++) {
					int o = i * 2;
					setVoltageColor (g, volts [o]);
					drawThickLine (g, _postPoints [o], _basePoints [o]);
					setVoltageColor (g, volts [o + 1]);
					drawThickLine (g, _postPoints [o + 1], _basePoints [o + 1]);
					SetElementColor (g);
					// The arm runs from the common post to the on or off point chosen by the last
					// decision.
					drawThickLine (g, _basePoints [o], !_drawEnergized ? _offPoints [i] : _onPoints [i]);
				}
			} else {
				for (var i = 0; i != n; i++) {
					int o = i * 3;
					setVoltageColor (g, volts [o]);
					drawThickLine (g, _postPoints [o], _basePoints [o]);
					setVoltageColor (g, volts [o + 1]);
					drawThickLine (g, _postPoints [o + 1], _basePoints [o + 1]);
					setVoltageColor (g, volts [o + 2]);
					drawThickLine (g, _postPoints [o + 2], _basePoints [o + 2]);
					SetElementColor (g);
					drawThickLine (g, _basePoints [o], !_drawEnergized ? _offPoints [i] : _onPoints [i]);
				}
			}

			SetElementColor (g);
			g.DrawRect (_frameRect, 1f);
			if (!string.IsNullOrEmpty (Name)) {
				g.SetFont (unitsFont);
				int w = g.GetFontMetrics ().StringWidth (Name);
				g.DrawString (Name, _namePoint.X - w / 2, _namePoint.Y);
			}
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Relay";
			arr [1] = !_drawEnergized ? "Inactive" : "Active";
			// Slots 2 and 3 reuse the scope values, and the switch currents take slots 4 onward,
			// matching CanScope.
			arr [2] = "Coil Vd = " + getVoltageText (getScopeValue (2));
			arr [3] = "Coil I = " + getCurrentText (getScopeValue (3));
			int a = 4;

			for (var i = 0; i < NumSwitches; i++) {
				arr [a] = "I" + (i + 1) + " = " + getCurrentText (getScopeValue (a));
				a++;
			}
		}

		public override bool CanScope (int x)
		{
			return x >= 2 && x <= NumSwitches + 3;
		}

		public override double getScopeValue (int x)
		{
			if (x == 3) {
				return -_coilCurrent;
			} else if (x == 2) {
				// This is only the resistive part of the coil voltage, computed from the negated
				// coil current.
				return -_coilCurrent * CoilResistance;
			} else {
				var v = x - 4;
				// Indexes past the last switch read 0 instead of running off the array.
				if (v >= NumSwitches)
					return 0;
				else
					return Math.Abs (_switchCurrents [v]);
			}
		}

		public override EditInfo getEditInfo (int n)
		{
			EditInfo ei;
			if (n == 0) {
				ei = new EditInfo ("Num Switches", NumSwitches, 1, MaxSwitches, 1);
				ei.IsIntegral = true;
				return ei;
			}
			if (n == 1) {
				ei = new EditInfo ("Type");
				ei.Choice = new Choice ();
				ei.Choice.Add ("Normally-open (NO)");
				ei.Choice.Add ("Normally-closed (NC)");
				ei.Choice.Add ("Double-throw (DT)");
				// DT takes precedence over the invert flag when choosing the displayed type.
				ei.Choice.SelectedIndex = IsDT ? 2 : IsInverted ? 1 : 0;
				return ei;
			}
			if (n == 2) {
				ei = new EditInfo ("Flipped", IsFlipped);
				ei.IsPhysical = false;
				return ei;
			}
			if (n == 3) {
				return new EditInfo ("Coil Voltage (V)", NominalVoltage);
			}
			// Field indexes 3, 4 and 5 are voltage, resistance and inductance, whatever order the
			// checks appear in.
			if (n == 5) {
				return new EditInfo ("Coil Inductance (H)", CoilInductance);
			}
			if (n == 4) {
				return new EditInfo ("Coil Resistance (Ω)", CoilResistance);
			}
			if (n == 6) {
				return new EditInfo ("On Resistance (Ω)", OnResistance);
			}
			if (n == 7) {
				return new EditInfo ("Off Resistance (Ω)", OffResistance);
			}

			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0) {
				// The edited value is rounded to the nearest integer and clamped; layout is
				// rebuilt only if the count actually changes.
				int ns = Math.Min (MaxSwitches, Math.Max (1, (int)(ei.Value + 0.5)));
				if (ns != NumSwitches) {
					NumSwitches = ns;
					UpdatePoints ();
				}
			} else if (n == 1) {
				switch (ei.Choice.SelectedIndex) {
				// Normally-open clears both flags, normally-closed sets only invert, and
				// double-throw sets only DT; the post count can change, hence UpdatePoints.
				case 0:
					SetFlag (FLAG_INVERT, false);
					SetFlag (FLAG_DT, false);
					break;
				case 1:
					SetFlag (FLAG_INVERT, true);
					SetFlag (FLAG_DT, false);
					break;
				case 2:
					SetFlag (FLAG_INVERT, false);
					SetFlag (FLAG_DT, true);
					break;
				}

				UpdatePoints ();
			} else if (n == 2) {
				SetFlag (FLAG_FLIP, ei.checkbox.Checked);
				UpdatePoints ();
			} else if (n == 3) {
				// Coil voltage and resistance both feed the pull-in threshold, so it is
				// recomputed.
				NominalVoltage = Math.Max (1E-12, ei.Value);
				SetOnCurrent ();
			} else if (n == 5) {
				CoilInductance = Math.Max (1E-12, ei.Value);
				// The inductor is reinitialized with its present current so an edit mid-run does
				// not reset the coil.
				_ind.setup (CoilInductance, _ind.Current, true);
			} else if (n == 4) {
				CoilResistance = Math.Max (1E-12, ei.Value);
				SetOnCurrent ();
			} else if (n == 6) {
				OnResistance = Math.Max (MinimumResistance, ei.Value);
			} else if (n == 7) {
				OffResistance = Math.Max (MinimumResistance, ei.Value);
			}
		}
	}
}
