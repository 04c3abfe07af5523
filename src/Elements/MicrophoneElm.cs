/*
 * Models a microphone as a voltage source across its two nodes, driven by audio samples scaled by
 * a peak amplitude. Each doStep first drives the source with the sample kept from the previous
 * step. It then gets a recorder from the circuit's factory at a rate matching the time step and,
 * when active, reads the next sample. The recorder is stopped by reset and delete, and dropped on
 * a rate change so a later step makes a new one.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	public class MicrophoneElm : CircuitElm
	{
		public MicrophoneElm (CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base (sim, xa, ya, xb, yb, f)
		{
			// Reads the fields in the same order dump writes them: the amplitude, then the active
			// flag as 1 or 0.
			_peakAmplitude = st.NextDouble (2.192);
			_active = st.NextInt (1) > 0;
		}

		public override string DescriptionText {
			get { return "Acoustic-to-electric transducer that converts sound into an electrical signal."; }
		}

		public override string WikipediaUrl {
			get { return "http://en.wikipedia.org/wiki/Microphone"; }
		}

		public override string dump ()
		{
			return base.dump () + " " + DV (_peakAmplitude) + " " + DV (_active ? 1 : 0);
		}

		public override int GetTypeId ()
		{
			return 269;
		}

		public override double MinSimBandwidth {
			get { return MinAudioSimBandwidth; }
		}

		public override bool NeedsAudioSimBandwidth {
			get { return true; }
		}
			

		public override void stamp ()
		{
			// Only the voltage source is stamped here; its value is set on every step by doStep.
			Circuit.stampVoltageSource (nodes [1], nodes [0], voltSource);
		}

		public override void doStep ()
		{
			// The source gets the sample stored on the previous step, so the output lags the
			// recorder by one time step.
			Circuit.updateVoltageSource (nodes [1], nodes [0], voltSource, GetVoltage ());
			// Rounds the step rate to the nearest integer, e.g. a time step of 3e-5 s gives
			// 33333.33 + 0.5 = 33333.83, truncated to 33333 Hz.
			int simFrequency = (int)((1.0 / Circuit.SimTimeStep) + 0.5);
			// The recorder is created on demand. After one failure, _recorderFailed stays true for
			// this element, because reset and delete do not clear it, so creation is not tried
			// again.
			if (_recorder == null && !_recorderFailed && Circuit.NewAudioRecorder != null) {
				try {
					_recorder = Circuit.NewAudioRecorder (simFrequency);
				} catch (Exception e) {
					Log.Error (e);
					_recorderFailed = true;
				}
			} else if (_recorder != null && _recorder.SimFrequency != simFrequency) {
				// The next step creates the new recorder, with the failure handling above.
				KillRecorder ();
			}
			// With no recorder (no factory, a failure, or a rate change on this step) or when
			// inactive, the output becomes 0 V.
			if (_recorder != null && _active) {
				_lastSample = _peakAmplitude * _recorder.NextSample (Circuit);
			} else {
				_lastSample = 0;
			}
		}

		double GetVoltage ()
		{
			return _lastSample;
		}

		public override void delete ()
		{
			base.delete ();
			KillRecorder ();
		}

		public override void reset ()
		{
			base.reset ();
			KillRecorder ();
		}

		void KillRecorder ()
		{
			// Stopping before clearing the field releases the recorder's capture when the circuit
			// resets or the element is deleted.
			if (_recorder != null) {
				_recorder.Stop ();
				_recorder = null;
			}
		}

		public override void UpdatePoints ()
		{
			base.UpdatePoints ();
			calcLeads (Circuit.GridSize * 4 / 3);
			int offx = 16;
			_recvrTop = new CircuitPoint ();
			_recvrBottom = new CircuitPoint ();
			interpPoint (lead1, lead2, _recvrTop, 0.25);
			interpPoint (lead1, lead2, _recvrBottom, 0.45);
			_activePoint = interpPoint (lead1, lead2, 0.1, -offx);
			_standTop = interpPoint (lead1, lead2, 0.7);
			_standBotCenter = interpPoint (lead1, lead2, 0.9);
			_standBotLeft = new CircuitPoint ();
			_standBotRight = new CircuitPoint ();
			interpPoint2 (lead1, lead2, _standBotLeft, _standBotRight, 0.9, offx / 2);
			setBbox (point1, point2, offx * 1.3f);
		}

		protected override void draw (IGraphics g)
		{
			draw2Leads (g);
			setVoltageColor (g, volts [0]);
			float size = 8;
			g.FillOval (_recvrTop.X - size, _recvrTop.Y - size, 2 * size, 2 * size);
			g.FillOval (_recvrBottom.X - size, _recvrBottom.Y - size, 2 * size, 2 * size);
			g.DrawLine (_recvrTop.X, _recvrTop.Y, _recvrBottom.X, _recvrBottom.Y, 2*size);
			if (_active) {
				g.SetColor (Colors.Red);
				g.FillOval (_activePoint.X, _activePoint.Y, size, size);
			}
			setVoltageColor (g, volts [1]);
			drawThickLine (g, _standBotLeft, _standBotRight);
			drawThickLine (g, _standTop, _standBotCenter);

			if (Circuit.ShowValues) {
				drawValues (g, "", 10);
			}
			doDots (g);
			drawPosts (g);
		}

		public override int getVoltageSourceCount ()
		{
			return 1;
		}

		public override double getPower ()
		{
			return getVoltageDiff () * current;
		}

		public override double getVoltageDiff ()
		{
			return volts [0] - volts [1];
		}

		public override bool IsPolarityReversible {
			get { return true; }
		}

		public override void getInfo (string[] arr)
		{
			arr [0] = "Microphone";
            arr [1] = "I = " + getCurrentDText (getCurrent ());
            arr [2] = "Vd = " + getVoltageDText (getVoltageDiff ());
		}

		public override bool CanScope (int x)
		{
			// Scope value 1 is the current and 2 is the voltage difference, matching
			// getScopeValue.
			return x >= 1 && x <= 2;
		}

		public override double getScopeValue (int x)
		{
			switch (x) {
			case 1:
				return getCurrentD ();
			case 2:
				return getVoltageDiffD ();
			default:
				return 0;
			}
		}

		protected override int GetDefaultEditInfoIndex ()
		{
			return 0;
		}

		public override EditInfo getEditInfo (int n)
		{
			if (n == 0)
				return new EditInfo ("Peak Amplitude (V)", _peakAmplitude);
			if (n == 1)
				return new EditInfo ("Active", _active);
			return base.getEditInfo (n);
		}

		public override void setEditValue (int n, EditInfo ei)
		{
			if (n == 0) {
				double v = ei.Value;
				// Clamps the amplitude to at least 0.001 V, so entering 0 or -1 stores 0.001.
				if (v < .001)
					v = .001;
				_peakAmplitude = v;
			} else if (n == 1) {
				 _active = ei.checkbox.Checked;
			} else {
				base.setEditValue (n, ei);
			}
		}
			
		private IAudioRecorder _recorder = null;
		private bool _recorderFailed = false;
		private double _lastSample = 0;
		private bool _active = false;
		private double _peakAmplitude;
		private CircuitPoint _recvrTop;
		private CircuitPoint _recvrBottom;
		private CircuitPoint _activePoint;
		private CircuitPoint _standTop;
		private CircuitPoint _standBotLeft;
		private CircuitPoint _standBotCenter;
		private CircuitPoint _standBotRight;
		
	}
}
