/*
 * A current source whose output follows the waveform settings inherited from WaveformElm, drawn as
 * a circle with an arrow. Parameters are read in the same order dump writes them, and custom
 * expression text is URI-escaped so that it stays a single token. For a DC waveform the value is
 * stamped once in stamp; for every other waveform stamp reserves a zero-valued source and doStep
 * stamps the current waveform value at each step.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
    public class CurrentElm : WaveformElm
    {
        Polygon arrow;
        CircuitPoint ashaft1, ashaft2, center;
        public CurrentElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
            : base(sim, xa, ya, xb, yb, f, st)
        {
            DrawsSquarePost0 = false;
            // Reads follow the same order dump writes them; the expression token is read only when
            // the waveform is EXPRESSION.
            maxValue = st.NextDouble(.01);
            waveform = st.NextInt(0);
            frequency = st.NextDouble(1);
            bias = st.NextDouble(0);
            phaseShift = st.NextDouble(0);
            dutyCycle = st.NextDouble(.5);
            if (waveform == (int)WaveType.EXPRESSION)
            {
                _customExpressionText = Uri.UnescapeDataString(st.NextToken(""));
            }
            else
            {
                _customExpressionText = "";
            }
        }

        public override string DescriptionText { get { return "Delivers or absorbs current independent of its voltage drop."; } }
        public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Current_source"; } }

        public override string dump()
        {
            // The expression text is URI-escaped so that spaces inside it do not split it into
            // several tokens; the constructor reverses this with UnescapeDataString.
            return base.dump() + " " + DV(maxValue) + " " + DV(waveform) + " " +
                        DV(frequency) + " " + DV(bias) + " " + DV(phaseShift) + " " + DV(dutyCycle) + " " + Uri.EscapeDataString(_customExpressionText);
        }

        public override int GetTypeId()
        {
            return 105;
        }

        public override bool IsPolarityReversible { get{ return true;} }

        public override void UpdatePoints()
        {
            base.UpdatePoints();
            // The arrow shaft runs from 25% to 60% of the lead span, and the head is built from
            // the center toward the 75% point with size 6 by 6.
            ashaft1 = interpPoint(lead1, lead2, .25);
            ashaft2 = interpPoint(lead1, lead2, .6);
            center = interpPoint(lead1, lead2, .5);
            CircuitPoint cr = interpPoint(lead1, lead2, .75);
            arrow = calcArrow(center, cr, 6, 6);
        }

        protected override void DrawDC(IGraphics g)
        {
            g.SetColor(Circuit.Theme.ElementFillColor);
            FillCircle(g, center.X, center.Y, CircleSize);
            var beforeVoltage = (volts[0] + volts[1]) / 2;
            setVoltageColor(g, beforeVoltage);
            setPowerColor(g, false);
            drawThickCircle(g, center.X, center.Y, CircleSize);
            DrawWaveformInterior(g);

            if (Circuit.ShowValues)
            {
                string s = getShortUnitText(GetWaveformValue(), "A");
                // The value label is drawn only when the element lies exactly horizontal or
                // vertical.
                if (dx == 0 || dy == 0)
                {
                    drawValues(g, s, CircleSize);
                }
            }
        }

        protected override void DrawWaveformInterior(IGraphics g)
        {
            drawThickLine(g, ashaft1, ashaft2);
            g.FillPolygon(arrow);
        }

        public override void stamp()
        {
            base.stamp();

            // Non-DC sources stamp a zero-valued source and mark the right-hand-side rows of both
            // nodes as changing, so that doStep can stamp a new value at each step.
            if (waveform != (int)WaveType.DC)
            {
                Circuit.stampCurrentSource(nodes[0], nodes[1], 0);
                Circuit.stampRightSide(nodes[0]);
                Circuit.stampRightSide(nodes[1]);
            }
            else
            {
                // A DC source stamps its fixed value here once, and doStep does nothing for it.
                current = GetWaveformValue();
                Circuit.stampCurrentSource(nodes[0], nodes[1], current);
            }
        }

        public override void doStep()
        {
            if (waveform != (int)WaveType.DC)
            {
                current = GetWaveformValue();
                Circuit.stampCurrentSource(nodes[0], nodes[1], current);
            }
        }

        public override void getInfo(string[] arr)
        {
            // There is no default case, so a waveform value outside these cases leaves arr[0] as
            // it was.
            switch ((WaveType)waveform)
            {
                case WaveType.DC:
                    arr[0] = "DC Current Source"; break;
                case WaveType.AC:
                    arr[0] = "AC Current Source"; break;
                case WaveType.SQUARE:
                    arr[0] = "Square Wave Current Source"; break;
                case WaveType.PULSE:
                    arr[0] = "Pulse Current Source"; break;
                case WaveType.SAWTOOTH:
                    arr[0] = "Sawtooth Current Source"; break;
                case WaveType.TRIANGLE:
                    arr[0] = "Triangle Current Source"; break;
                case WaveType.EXPRESSION:
                    arr[0] = "Dependent Current Source"; break;
            }
            getBasicInfo(arr);
            arr[3] = "P = " + getUnitText(getPower(), "W");
        }

        public override EditInfo getEditInfo(int n)
        {
            // The first field edits the expression text for an EXPRESSION waveform and the
            // amplitude otherwise; all other fields are handled by the base class.
            if (n == 0)
            {
                if (waveform == (int)WaveType.EXPRESSION)
                {
                    return new EditInfo("i(t)", _customExpressionText);
                }
                return new EditInfo("Current (A)", maxValue);
            }

            return base.getEditInfo(n);
        }
        /// <summary>
        /// The difference is taken as volts[1] minus volts[0], the reverse of the terminal order
        /// used when stamping.
        /// </summary>
        public override double getVoltageDiff() { return (volts[1] - volts[0]); }
    }
}
