/*
 * Models a photovoltaic cell as a nonlinear two-post element with one internal node. A shunt
 * resistor, a photocurrent source and a diode sit in parallel between post 0 and the internal
 * node, and a series resistor joins that node to post 1. The constructor and the edit handlers
 * clamp the parameters and call SetupModel, which derives the shunt resistance and sets up the
 * diode. stamp places the fixed parts into the circuit matrix, and doStep hands the diode its
 * present voltage on each solver iteration. Current, voltage and power for the info panel and
 * scopes are read back from the solved node voltages.
 */
using CrossGraphics;

namespace Circuit.Elements
{
    public class SolarCellElm : CircuitElm
    {
        /// <summary>
        /// These floors keep SetupModel's division by _ish and calculateCurrent's division by _rs
        /// away from zero.
        /// </summary>
        const double MinVoc = 1e-6;
        const double MinIl = 1e-6;
        const double MinRs = 1e-6;
        private Diode _diode;
        const int GapSize = 8;
        private CircuitPoint[] _arrow0;
        private CircuitPoint[] _arrow1;
        private CircuitPoint _center;

        private double _voc = 37.3;
        private double _ish = 8.94;
        /// <summary>
        /// This equals what SetupModel derives from the defaults, 37.3 / 8.94 ≈ 4.1723 ohms, and it
        /// is overwritten every time the model is set up.
        /// </summary>
        private double _rsh = 4.172259507829978d;
        private double _rs = 1;
        private double _dForwardDrop = 0.805904783;
        /// <summary>
        /// stamp scales the photocurrent by the cosine of this angle.
        /// </summary>
        private double _tiltDegrees = 0;

        public SolarCellElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f)
        {
            // Values are read in the order dump writes them, and a missing token falls back to the
            // default given here.
            _voc = System.Math.Max(MinVoc, st.NextDouble(37.3));
            _ish = System.Math.Max(MinIl, st.NextDouble(8.94));
            _rs = System.Math.Max(MinRs, st.NextDouble(1));
            // extra term was added late; need to check because it could be missing
            _tiltDegrees = st.NextDouble(0);

            _diode = new Diode();
            SetupModel();
        }

        public override string DescriptionText => "Solid state device that converts the energy of light into electricity by the " +
            "photovoltaic effect.";

        public override string WikipediaUrl => "http://en.wikipedia.org/wiki/Solar_cell";

        public override string dump()
        {
            return base.dump() + " " + DV(_voc) + " " + DV(_ish) + " " + DV(_rs) + " " + DV(_tiltDegrees);
        }

        public override int GetTypeId() { return 226; }

        private void SetupModel()
        {
            // The shunt resistance is set so that the short-circuit current through it produces
            // the open-circuit voltage: 37.3 V / 8.94 A gives about 4.17 ohms.
            _rsh = _voc / _ish;
            _diode.setup(_dForwardDrop, 0);
        }

        public override int getPostCount()
        {
            return 2;
        }
        /// <summary>
        /// The single internal node is nodes[2], where the shunt branch, the source and the diode
        /// meet the series resistor.
        /// </summary>
        public override int getInternalNodeCount()
        {
            return 1;
        }

        /// <summary>
        /// This returns true because the diode must be re-linearised on each iteration through
        /// doStep.
        /// </summary>
        public override bool nonLinear()
        {
            return true;
        }

        public override void stamp()
        {
            Circuit.stampResistor(nodes[0], nodes[2], _rsh);
            Circuit.stampResistor(nodes[2], nodes[1], _rs);
            // The photocurrent falls with the cosine of the tilt, so at 60 degrees the default
            // 8.94 A becomes 4.47 A. Past 90 degrees the cosine turns negative and is clamped to
            // zero, so the source never reverses.
            double photoCurrent = System.Math.Cos(_tiltDegrees * pi / 180) * _ish;
            if (photoCurrent < 0)
                photoCurrent = 0;
            Circuit.stampCurrentSource(nodes[0], nodes[2], photoCurrent);
            _diode.stamp(Circuit, nodes[0], nodes[2]);
        }

        /// <summary>
        /// The diode receives the voltage between post 0 and the internal node and updates its
        /// linearised stamp for the next iteration.
        /// </summary>
        public override void doStep()
        {
            _diode.doStep(Circuit, volts[0] - volts[2]);
        }

        public override void UpdatePoints()
        {
            base.UpdatePoints();

            // The leads are shortened to leave room for the circle, and the centre and both arrows
            // are computed here once so that draw only renders them.
            calcLeads(GapSize);

            _center = interpPoint(lead1, lead2, .5);
            _arrow0 = MakeArrow(
                interpPoint(lead2, lead1, -3.5, 32),
                interpPoint(lead2, lead1, -2.0, 19), .8, 3);
            _arrow1 = MakeArrow(
                interpPoint(lead2, lead1, -2.5, 40),
                interpPoint(lead2, lead1, -1.0, 27), .8, 3);

            setBbox(point1, point2, 34);
        }

        protected override void draw(IGraphics g)
        {
            draw2Leads(g);
            var ps1 = new CircuitPointD(lead1);
            var ps2 = new CircuitPointD(lead2);
            var ps3 = ps1;
            var ps4 = ps2;

            SetElementColor(g);
            const int radius = GapSize + 15;
            // draw circle
            drawThickCircle(g, _center.X, _center.Y, radius);
            DrawArrow(g, _arrow0);
            DrawArrow(g, _arrow1);
            updateDotCount();
            drawDots(g, point1, point2, curcount);
            setPowerColor(g, false);

            // A short bar at lead1, coloured by post 0's voltage, and a longer bar at lead2,
            // coloured by post 1's voltage, are drawn across the leads.
            setVoltageColor(g, volts[0]);
            CircuitPointD.InterpPoint2(ref ps1, ref ps2, out ps3, out ps4, 0, 10);
            drawThickLine(g, ref ps3, ref ps4);

            setVoltageColor(g, volts[1]);
            const int len = 16;
            CircuitPointD.InterpPoint2(ref ps1, ref ps2, out ps3, out ps4, 1, len);
            drawThickLine(g, ref ps3, ref ps4);

            drawPosts(g);
        }

        /// <summary>
        /// The voltage runs from post 0 to post 1, the same sign getPower uses.
        /// </summary>
        public override double getVoltageDiff()
        {
            return volts[1] - volts[0];
        }

        public override double getPower()
        {
            return (volts[1] - volts[0]) * current;
        }

        public override void calculateCurrent()
        {
            // The terminal current is the current through the series resistor, flowing from the
            // internal node to post 1.
            current = (volts[2] - volts[1]) / _rs;
        }

        public override void getInfo(string[] arr)
        {
            arr[0] = "Solar Cell";
            arr[1] = "I = " + getCurrentText(getCurrent());
            arr[2] = "Vd = " + getVoltageText(getVoltageDiff());
            arr[3] = "P = " + getUnitText(getPower(), "W");
        }

        /// <summary>
        /// Channel 0 is excluded, and getScopeValue maps channels 1 to 3 onto current, voltage and
        /// power.
        /// </summary>
        public override bool CanScope(int x) { return x > 0; }

        public override double getScopeValue(int x)
        {
            switch (x)
            {
                case 1: return getCurrent();
                case 2: return getVoltageDiff();
                case 3: return getPower();
                default: return 0;
            }
        }

        public override string getScopeUnits(int x)
        {
            switch (x)
            {
                case 1: return "A";
                case 2: return "V";
                case 3: return "W";
                default: return "";
            }
        }

        protected override int GetDefaultEditInfoIndex()
        {
            return 3;
        }

        public override EditInfo getEditInfo(int n)
        {
            if (n == 0)
            {
                return new EditInfo("Open Circuit Voltage", _voc) { IsPositive = true };
            }
            if (n == 1)
            {
                return new EditInfo("Short Circuit Current", _ish) { IsPositive = true };
            }
            if (n == 2)
            {
                return new EditInfo("Series Resistance", _rs) { IsPositive = true };
            }
            if (n == 3)
                return new EditInfo("Angle to Sun (deg)", _tiltDegrees, 0, 90.0, 0.1);
            return null;
        }

        /// <summary>
        /// Each edit applies the same floors as the constructor and re-runs SetupModel, so the
        /// derived shunt resistance follows Voc and Ish. stamp picks up the new values the next
        /// time the matrix is built.
        /// </summary>
        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 0)
            {
                // Rsh also depends on Voc, so make sure 
                // that gets recomputed
                _voc = System.Math.Max(MinVoc, ei.Value);
                SetupModel();
            }
            if (n == 1)
            {
                _ish = System.Math.Max(MinIl, ei.Value);
                SetupModel();
            }
            if (n == 2)
            {
                _rs = System.Math.Max(MinRs, ei.Value);
                SetupModel();
            }
            if (n == 3)
            {
                _tiltDegrees = ei.Value;
                SetupModel();
            }
        }
    }
}
