using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A sine source from ground to its single post whose frequency sweeps from the minimum to the
	/// maximum over the sweep time, linearly or logarithmically, then starts again (or, when
	/// bidirectional, sweeps back down).
	/// </summary>
	public class SweepElm : CircuitElm
	{
		const int FLAG_LOG = 1;
		const int FLAG_BIDIR = 2;
		const int CircleSize = 17;

		double _maxV, _maxF, _minF, _sweepTime;
		double _frequency, _fadd, _fmul, _freqTime, _savedTimeStep, _v;
		int _dir = 1;
		CircuitPoint _center;

		/// <summary>
		/// Values are read in the order dump() writes them.
		/// </summary>
		public SweepElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			_minF = st.NextDouble (20);
			_maxF = st.NextDouble (4000);
			_maxV = st.NextDouble (5);
			_sweepTime = st.NextDouble (.1);
			_frequency = _minF;
		}

		public override string DescriptionText {
			get { return "Sine source whose frequency sweeps over a range, for looking at frequency response."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Chirp"; }
		}

		public override int GetTypeId ()
		{
			return 170;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_minF) + " " + DV (_maxF) + " " + DV (_maxV) + " " + DV (_sweepTime);
		}

		bool IsLog {
			get { return IsFlagSet (FLAG_LOG); }
		}

		bool IsBidirectional {
			get { return IsFlagSet (FLAG_BIDIR); }
		}

		/// <summary>
		/// Sixteen samples a period at the top of the sweep.
		/// </summary>
		public override double MinSimBandwidth {
			get { return _maxF * 16; }
		}

		public override int getPostCount ()
		{
			return 1;
		}

		public override int getVoltageSourceCount ()
		{
			return 1;
		}

		public override bool hasGroundConnection (int n1)
		{
			return true;
		}

		public override double getVoltageDiff ()
		{
			return volts [0];
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			lead1 = interpPoint (point1, point2, 1 - 2 * CircleSize / dn);
			_center = interpPoint (point1, point2, 1 - CircleSize / dn);
			setBbox (point1, point2, CircleSize);
		}

		/// <summary>
		/// A line to the circle and, inside it, a sine whose period shrinks from left to right.
		/// </summary>
		protected override void draw (IGraphics g)
		{
			setVoltageColor (g, volts [0]);
			drawThickLine (g, point1, lead1);
			g.SetColor (Circuit.Theme.ElementFillColor);
			FillCircle (g, _center.X, _center.Y, CircleSize);
			setVoltageColor (g, volts [0]);
			drawThickCircle (g, _center.X, _center.Y, CircleSize);
			// The phase grows with the square of the position, so the period shortens from left
			// to right.
			const int halfWidth = 10;
			const int amplitude = 8;
			int ox = 0, oy = 0;
			g.BeginLines (true);
			for (var i = 0; i <= 2 * halfWidth; i++) {
				double u = i / (2.0 * halfWidth);
				int px = _center.X - halfWidth + i;
				int py = _center.Y - (int)(Math.Sin (2 * Math.PI * (u + 1.5 * u * u)) * amplitude);
				if (i > 0)
					drawThickLine (g, ox, oy, px, py);
				ox = px;
				oy = py;
			}
			g.EndLines ();
			if (Circuit.ShowValues)
				drawValues (g, getShortUnitText (_frequency, "Hz"), CircleSize);
			updateDotCount ();
			drawDots (g, point1, lead1, curcount);
			drawPosts (g);
		}

		public override void stamp ()
		{
			Circuit.stampVoltageSource (0, nodes [0], voltSource);
		}

		/// <summary>
		/// The step factors depend on the time step, so they are set again whenever it changes.
		/// </summary>
		void SetParams ()
		{
			double steps = _sweepTime / Circuit.SimTimeStep;
			if (IsLog) {
				_fadd = 0;
				_fmul = Math.Pow (_maxF / _minF, _dir / steps);
			} else {
				_fadd = _dir * (_maxF - _minF) / steps;
				_fmul = 1;
			}
			_savedTimeStep = Circuit.SimTimeStep;
		}

		public override void reset ()
		{
			base.reset ();
			_frequency = _minF;
			_freqTime = 0;
			_dir = 1;
			_v = 0;
			_savedTimeStep = 0;
		}

		/// <summary>
		/// The phase is summed step by step, so the output never jumps as the frequency moves.
		/// </summary>
		public override void startIteration ()
		{
			if (Circuit.SimTimeStep != _savedTimeStep)
				SetParams ();
			_v = Math.Sin (_freqTime) * _maxV;
			_freqTime += _frequency * 2 * Math.PI * Circuit.SimTimeStep;
			_frequency = _frequency * _fmul + _fadd;
			if (_frequency >= _maxF && _dir == 1) {
				if (IsBidirectional) {
					_dir = -1;
					SetParams ();
				} else {
					_frequency = _minF;
				}
			}
			if (_frequency <= _minF && _dir == -1) {
				_dir = 1;
				SetParams ();
			}
		}

		public override void doStep ()
		{
			Circuit.updateVoltageSource (0, nodes [0], voltSource, _v);
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Sweep " + (IsLog ? "(log)" : "(linear)");
			arr [1] = "I = " + getCurrentDText (getCurrent ());
			arr [2] = "V = " + getVoltageText (volts [0]);
			arr [3] = "f = " + getUnitText (_frequency, "Hz");
			arr [4] = "Range " + getUnitText (_minF, "Hz") + " .. " + getUnitText (_maxF, "Hz");
			arr [5] = "Time " + getUnitText (_sweepTime, "s");
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Min Frequency (Hz)", _minF) { IsPositive = true };
			if (n == 1)
				return new EditInfo ("Max Frequency (Hz)", _maxF) { IsPositive = true };
			if (n == 2)
				return new EditInfo ("Sweep Time (s)", _sweepTime) { IsPositive = true };
			if (n == 3)
				return new EditInfo ("Logarithmic", IsLog);
			if (n == 4)
				return new EditInfo ("Max Voltage (V)", _maxV);
			if (n == 5)
				return new EditInfo ("Bidirectional", IsBidirectional);
			return null;
		}

		/// <summary>
		/// Each change restarts the step factors; a frequency outside a new range is pulled back to
		/// its nearer end.
		/// </summary>
		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0)
				_minF = ei.Value;
			if (n == 1)
				_maxF = ei.Value;
			if (n == 2)
				_sweepTime = ei.Value;
			if (n == 3)
				SetFlag (FLAG_LOG, ei.checkbox.Checked);
			if (n == 4)
				_maxV = ei.Value;
			if (n == 5)
				SetFlag (FLAG_BIDIR, ei.checkbox.Checked);
			_frequency = Math.Max (_minF, Math.Min (_maxF, _frequency));
			_savedTimeStep = 0;
		}
	}
}
