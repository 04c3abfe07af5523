using System;
using System.Globalization;
using System.Linq;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// Base of the sources whose value follows a waveform of time: DC, sine, square, triangle,
	/// sawtooth, pulse, or an expression of t and of named element values. Subclasses read the
	/// values from their dump tokens and stamp the value where they need it.
	/// </summary>
	public abstract class WaveformElm : CircuitElm
	{
		/// <summary>
		/// The numbers are saved in files and are the waveform choice index, so the order must not
		/// change.
		/// </summary>
		public enum WaveType
		{
			DC,
			AC,
			SQUARE,
			TRIANGLE,
			SAWTOOTH,
			PULSE,
			EXPRESSION
		}

		protected const int CircleSize = 17;

		protected int waveform;
		protected double maxValue;
		protected double frequency;
		protected double bias;
		/// <summary>
		/// In radians; edited in degrees.
		/// </summary>
		protected double phaseShift;
		protected double dutyCycle;
		protected string _customExpressionText = "";
		Expression _customExpression;

		CircuitPoint _center;

		protected WaveformElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// Post 0, the reference side of the source, is drawn as a square.
			DrawsSquarePost0 = true;
		}

		/// <summary>
		/// The waveforms need about 16 samples a period; DC and expressions need nothing more.
		/// </summary>
		public override double MinSimBandwidth {
			get {
				if (waveform == (int)WaveType.DC || waveform == (int)WaveType.EXPRESSION)
					return base.MinSimBandwidth;
				return frequency * 16;
			}
		}

		/// <summary>
		/// The value at the present sim time. The square wave and the pulse are high for the first
		/// dutyCycle of each period.
		/// </summary>
		protected double GetWaveformValue ()
		{
			double t = Circuit.SimTime;
			double w = 2 * Math.PI * t * frequency + phaseShift;
			double p = w % (2 * Math.PI);
			if (p < 0)
				p += 2 * Math.PI;
			switch ((WaveType)waveform) {
			case WaveType.DC:
				return maxValue;
			case WaveType.AC:
				return Math.Sin (w) * maxValue + bias;
			case WaveType.SQUARE:
				return bias + (p > 2 * Math.PI * dutyCycle ? -maxValue : maxValue);
			case WaveType.TRIANGLE:
				// Rises from -max to +max over the first half period, then falls back.
				return bias + (p < Math.PI ? p * (2 / Math.PI) - 1 : 1 - (p - Math.PI) * (2 / Math.PI)) * maxValue;
			case WaveType.SAWTOOTH:
				return bias + p * (maxValue / Math.PI) - maxValue;
			case WaveType.PULSE:
				return p < 2 * Math.PI * dutyCycle ? maxValue + bias : bias;
			case WaveType.EXPRESSION:
				return _customExpression != null ? _customExpression.Eval (t) : 0;
			default:
				return 0;
			}
		}

		/// <summary>
		/// The expression is parsed at every analysis, so it sees the named elements of the
		/// circuit as it is now; an invalid one gives 0.
		/// </summary>
		public override void stamp ()
		{
			ParseExpression ();
		}

		protected void ParseExpression ()
		{
			if (waveform == (int)WaveType.EXPRESSION) {
				_customExpression = Expression.Parse (_customExpressionText,
					Circuit.NamedElements.Where (e => e.DependentContext == DependentContext).ToList (),
					CultureInfo.CurrentCulture);
			} else {
				_customExpression = null;
			}
		}

		/// <summary>
		/// The symbol sits in a circle between the leads.
		/// </summary>
		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (CircleSize * 2);
			_center = interpPoint (lead1, lead2, .5);
			setBbox (point1, point2, CircleSize);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			if (waveform == (int)WaveType.DC)
				DrawDC (g);
			else
				DrawWaveform (g);
			doDots (g);
			drawPosts (g);
		}

		protected abstract void DrawDC (IGraphics g);

		/// <summary>
		/// A filled circle with the waveform inside and the frequency beside it.
		/// </summary>
		protected void DrawWaveform (IGraphics g)
		{
			g.SetColor (Circuit.Theme.ElementFillColor);
			FillCircle (g, _center.X, _center.Y, CircleSize);
			setVoltageColor (g, (volts [0] + volts [1]) / 2);
			setPowerColor (g, false);
			drawThickCircle (g, _center.X, _center.Y, CircleSize);
			DrawWaveformInterior (g);
			if (Circuit.ShowValues && waveform != (int)WaveType.EXPRESSION && (dx == 0 || dy == 0))
				drawValues (g, getShortUnitText (frequency, "Hz"), CircleSize);
		}

		/// <summary>
		/// One period of the wave, 20 wide and 16 high, around the centre of the circle. The
		/// outlines are given in units of the half width and half height, with -1 at the top.
		/// </summary>
		protected virtual void DrawWaveformInterior (IGraphics g)
		{
			const int hw = 10;
			const int hh = 8;
			double[] outline;
			switch ((WaveType)waveform) {
			case WaveType.AC:
				outline = new double[42];
				for (var i = 0; i <= 20; i++) {
					outline [2 * i] = i / 10.0 - 1;
					outline [2 * i + 1] = -Math.Sin (i * Math.PI / 10);
				}
				break;
			case WaveType.SQUARE:
				outline = new double[] { -1, 0, -1, -1, 0, -1, 0, 1, 1, 1, 1, 0 };
				break;
			case WaveType.TRIANGLE:
				outline = new double[] { -1, 0, -.5, -1, .5, 1, 1, 0 };
				break;
			case WaveType.SAWTOOTH:
				outline = new double[] { -1, 1, 0, -1, 0, 1, 1, -1 };
				break;
			case WaveType.PULSE:
				outline = new double[] { -1, 1, -1, -1, -.5, -1, -.5, 1, 1, 1 };
				break;
			default:
				outline = new double[0];
				break;
			}
			int xc = _center.X;
			int yc = _center.Y;
			g.BeginLines (true);
			for (var i = 2; i < outline.Length; i += 2) {
				drawThickLine (g, xc + (int)(outline [i - 2] * hw), yc + (int)(outline [i - 1] * hh),
					xc + (int)(outline [i] * hw), yc + (int)(outline [i + 1] * hh));
			}
			g.EndLines ();
			if (waveform == (int)WaveType.EXPRESSION) {
				const string s = "f(t)";
				g.SetFont (unitsFont);
				var fm = g.GetFontMetrics ();
				g.DrawString (s, xc - fm.StringWidth (s) / 2, yc - fm.Height / 2);
			}
		}

		/// <summary>
		/// Index 0, the value or the expression, is given by the subclass; 1 is the waveform. The
		/// periodic waveforms add frequency, offset and phase, and the square wave and pulse the
		/// duty cycle.
		/// </summary>
		public override EditInfo getEditInfo (int n)
		{
			if (n == 1) {
				var ei = new EditInfo ("Waveform");
				ei.Choice = new Choice ("DC", "AC", "Square Wave", "Triangle", "Sawtooth", "Pulse", "Expression");
				ei.Choice.SelectedIndex = waveform;
				return ei;
			}
			if (waveform == (int)WaveType.DC || waveform == (int)WaveType.EXPRESSION)
				return null;
			if (n == 2)
				return new EditInfo ("Frequency (Hz)", frequency) { IsPositive = true };
			if (n == 3)
				return new EditInfo ("DC Offset", bias);
			if (n == 4)
				return new EditInfo ("Phase Offset (degrees)", phaseShift * 180 / Math.PI);
			if (n == 5 && (waveform == (int)WaveType.SQUARE || waveform == (int)WaveType.PULSE))
				return new EditInfo ("Duty Cycle (%)", dutyCycle) { IsPercentage = true };
			return null;
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0) {
				if (waveform == (int)WaveType.EXPRESSION)
					_customExpressionText = ei.ValueText;
				else
					maxValue = ei.Value;
			} else if (n == 1) {
				var old = waveform;
				waveform = ei.Choice.SelectedIndex;
				// The waveform decides which fields follow and how the symbol is laid out.
				ei.NeedsNewDialog = old != waveform;
				UpdatePoints ();
			} else if (n == 2) {
				frequency = ei.Value;
			} else if (n == 3) {
				bias = ei.Value;
			} else if (n == 4) {
				phaseShift = ei.Value * Math.PI / 180;
			} else if (n == 5) {
				dutyCycle = ei.Value;
			}
		}
	}
}
