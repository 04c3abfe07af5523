using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Active buzzer: a resistive load with its own oscillator. While post 0 is positive it plays
	/// a square-wave tone at its frequency through the audio player, as loud as the voltage
	/// across it is against its rated voltage.
	/// </summary>
	public class BuzzerElm : ResistorElm
	{
		const int Radius = 16;

		double _frequency;
		double _ratedVoltage;
		double _phase;
		Polygon _dome;
		AudioPlayer _player;

		public BuzzerElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f, st)
		{
			_frequency = st.NextDouble (2000);
			_ratedVoltage = st.NextDouble (5);
		}

		public override string DescriptionText {
			get { return "Audio signalling device that sounds a fixed tone while it is powered."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Buzzer"; }
		}

		protected override double GetDefaultResistance ()
		{
			return 200;
		}

		public override int GetTypeId ()
		{
			return 193;
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_frequency) + " " + DV (_ratedVoltage);
		}

		public override bool IsPolarityReversible {
			get { return false; }
		}

		public override double MinSimBandwidth {
			get { return MinAudioSimBandwidth; }
		}

		public override bool NeedsAudioSimBandwidth {
			get { return true; }
		}

		public override void startIteration ()
		{
			// As in the speaker: one sample per step at the rounded step rate.
			int hz = (int)((1.0 / Circuit.SimTimeStep) + .5);
			if (_player == null || _player.SimFrequency != hz) {
				if (Circuit.NewAudioPlayer != null) {
					if (_player != null)
						_player.Stop ();
					_player = Circuit.NewAudioPlayer (hz);
				}
			}

			_phase = (_phase + _frequency * Circuit.SimTimeStep) % 1;
			if (_player != null) {
				double level = Math.Max (0, getVoltageDiff ()) / _ratedVoltage;
				_player.EmitSample (Circuit, _phase < .5 ? level : -level);
			}
		}

		public override void delete ()
		{
			base.delete ();
			KillPlayer ();
		}

		public override void reset ()
		{
			base.reset ();
			_phase = 0;
			KillPlayer ();
		}

		void KillPlayer ()
		{
			if (_player != null) {
				_player.Stop ();
				_player = null;
			}
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (2 * Radius);
			// A half disc on the line between the leads.
			_dome = new Polygon ();
			const int n = 16;
			for (int i = 0; i <= n; i++) {
				double f = (double)i / n;
				var p = interpPoint (lead1, lead2, f, Radius * Math.Sqrt (1 - (2 * f - 1) * (2 * f - 1)));
				_dome.AddPoint (p.X, p.Y);
			}
			setBbox (point1, point2, Radius);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			g.SetColor (Circuit.Theme.ElementFillColor);
			g.FillPolygon (_dome);
			setVoltageColor (g, (volts [0] + volts [1]) / 2);
			setPowerColor (g, true);
			g.DrawPolygon (_dome, 3);
			if (Circuit.ShowValues)
				drawValues (g, getShortUnitText (_frequency, "Hz"), Radius);
			doDots (g);
			drawPosts (g);
		}

		public override void getInfo (string[] arr)
		{
			base.getInfo (arr);
			arr [0] = "Buzzer";
			arr [5] = "f = " + getUnitText (_frequency, "Hz");
		}

		protected override int GetDefaultEditInfoIndex ()
		{
			return 1;
		}

		public override EditInfo getEditInfo (int n)
		{
			// Index 1 replaces the resistor's value checkbox.
			if (n == 1)
				return new EditInfo ("Frequency (Hz)", _frequency) { IsPositive = true };
			if (n == 2)
				return new EditInfo ("Rated Voltage (V)", _ratedVoltage) { IsPositive = true };
			return base.getEditInfo (n);
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 1)
				_frequency = ei.Value;
			else if (n == 2) {
				// The floor keeps the divisor in startIteration positive.
				_ratedVoltage = Math.Max (.001, ei.Value);
			} else
				base.setEditValue (n, ei);
		}
	}
}
