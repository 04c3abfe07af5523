/*
 * Behaves electrically as the base resistor and also acts as a loudspeaker. At the start of each
 * simulation step it sends the voltage across it, divided by a peak amplitude, to an audio player.
 * The player is created on demand from the circuit's factory, with a sample rate equal to the
 * simulation step rate. It is stopped and discarded on reset or delete, and it is replaced when
 * the rate changes.
 */
using CrossGraphics;

namespace Circuit.Elements
{
    public class SpeakerElm : ResistorElm
    {
        /// <summary>
        /// This is the voltage treated as full scale, since each emitted sample is the terminal
        /// voltage divided by it.
        /// </summary>
        private double _peakAmplitude;
        Polygon _shape;

        public SpeakerElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f, st)
        {
            _peakAmplitude = st.NextDouble(2.192);
        }

        public override string dump()
        {
            return base.dump() + " " + DV(_peakAmplitude);
        }

        public override string DescriptionText => "Passive audio element that plays whatever signal it receives.";

        public override string WikipediaUrl => "http://en.wikipedia.org/wiki/Loudspeaker";

        protected override double GetDefaultResistance()
        {
            return 75;
        }

        public override int GetTypeId() { return 69; }

        public override bool IsPolarityReversible => false;

        public override double MinSimBandwidth => MinAudioSimBandwidth;

        public override bool NeedsAudioSimBandwidth => true;

        AudioPlayer _player = null;
        public override void startIteration()
        {
            // The sample rate is the reciprocal of the time step rounded to the nearest integer,
            // so a 1e-5 s step gives 100000 Hz.
            int hz = (int)((1.0 / Circuit.SimTimeStep) + .5);

            // A new player is made only when none exists or the step rate has changed, and the old
            // one is stopped before it is replaced. If the circuit offers no factory, an existing
            // player stays in use.
            if (_player == null || _player.SimFrequency != hz)
            {
                if (Circuit.NewAudioPlayer != null)
                {
                    if (_player != null)
                        _player.Stop();

                    _player = Circuit.NewAudioPlayer(hz);
                }
            }

            if (_player != null)
                _player.EmitSample(Circuit, getVoltageDiff() / _peakAmplitude);
        }

        public override void delete()
        {
            base.delete();

            KillPlayer();
        }

        public override void reset()
        {
            base.reset();

            // Dropping the player here means the next startIteration builds a fresh one.
            KillPlayer();
        }

        private void KillPlayer()
        {
            if (_player != null)
            {
                _player.Stop();
                _player = null;
            }
        }

        public override void UpdatePoints()
        {
            base.UpdatePoints();

            // The cone outline is a six-point polygon built from points at 10%, 30%, 70% and 90%
            // along the leads, offset sideways by up to 16 units.
            calcLeads(Circuit.GridSize * 4 / 3);

            _shape = new Polygon();
            var center = new CircuitPoint();
            var after = new CircuitPoint();
            var tri = new CircuitPoint();
            var tri2 = new CircuitPoint();
            var pos = new CircuitPoint();
            var neg = new CircuitPoint();
            var end = new CircuitPoint();

            const int ww = 16;
            interpPoint2(lead1, lead2, center, after, .3, ww);
            interpPoint2(lead1, lead2, center, tri, .7, ww);
            interpPoint2(lead1, lead2, center, tri2, .3, 0);
            interpPoint2(lead1, lead2, center, pos, .7, 0);
            interpPoint2(lead1, lead2, neg, center, .1, ww * .7);
            interpPoint2(lead1, lead2, end, center, .9, ww * .7);

            _shape.AddPoint(after.X, after.Y);
            _shape.AddPoint(tri.X, tri.Y);
            _shape.AddPoint(pos.X, pos.Y);
            _shape.AddPoint(end.X, end.Y);
            _shape.AddPoint(neg.X, neg.Y);
            _shape.AddPoint(tri2.X, tri2.Y);

            setBbox(point1, point2, ww * 1.3f);
        }

        protected override void draw(IGraphics g)
        {
            draw2Leads(g);

            setVoltageColor(g, (volts[0] + volts[1]) / 2);
            g.FillPolygon(_shape);

            if (Circuit.ShowValues)
                drawValues(g, "", 10);
            doDots(g);
            drawPosts(g);
        }

        public override void getInfo(string[] arr)
        {
            base.getInfo(arr);
            arr[0] = "Speaker";
        }

        protected override int GetDefaultEditInfoIndex()
        {
            // Edit slot 1 holds the peak amplitude, and every other slot falls through to the
            // resistor's edit fields.
            return 1;
        }

        public override EditInfo getEditInfo(int n)
        {
            if (n == 1)
            {
                return new EditInfo("Peak Amplitude (V)", _peakAmplitude);
            }
            return base.getEditInfo(n);
        }

        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 1)
            {
                double amp = ei.Value;
                // The amplitude is held at 0.001 V or more so the division in startIteration stays
                // finite.
                if (amp < 0.001)
                    amp = 0.001;
                _peakAmplitude = amp;
            }
            else
            {
                base.setEditValue(n, ei);
            }
        }
    }
}
