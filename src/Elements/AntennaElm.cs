/*
 * A one-terminal voltage source, drawn with RailElm's shape plus two antenna arms, outputs a radio
 * signal. A sine message at the signal frequency modulates a carrier either in amplitude or in
 * frequency. The constructor reads the mode and four numeric settings from saved text, and dump
 * writes them back in the same order. The edit dialog exposes them as fields 0 to 4. Each doStep
 * refreshes the source from getVoltage, and the FM phase accumulates across steps until reset
 * clears it.
 */
using System;
using System.Collections.Generic;
using CrossGraphics;

namespace Circuit.Elements {
    class AntennaElm : RailElm
    {
        private double signalFrequency, carrierFrequency, carrierAmplitude, frequencyDeviation;
        protected CircuitPoint tipPoint;

        /// <summary>
        /// These are the values of modeIndex, and they match the order of the Choice entries in the
        /// edit dialog.
        /// </summary>
        const int AM = 0;
        const int FM = 1;
        /// <summary>
        /// Running FM carrier phase in radians. It is summed step by step and set to zero in reset.
        /// </summary>
        double fmphase;
        int modeIndex = 0;

        public AntennaElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) : base(sim, xa, ya, xb, yb, f, st)
        {
            // Sets the inherited waveform to DC, since the antenna's own signal comes from
            // getVoltage.
            waveform = (int)WaveType.DC;
            // The read order must match dump: mode, signal frequency, carrier frequency,
            // amplitude, then deviation.
            modeIndex = st.NextInt(0);
            signalFrequency = st.NextDouble(10);
            carrierFrequency = st.NextDouble(2000);
            carrierAmplitude = st.NextDouble(1.0);
            frequencyDeviation = st.NextDouble(100);
        }

        public override string DescriptionText { get { return "Receives radio waves and converts them into electric power."; } }
        public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Antenna_(radio)"; } }

        public override IEnumerable<string> Links
        {
            get
            {
                yield return WikipediaUrl;
                if (modeIndex == AM)
                    yield return "http://en.wikipedia.org/wiki/Amplitude_modulation";
                else
                    yield return "http://en.wikipedia.org/wiki/Frequency_modulation";
            }
        }

        public override int GetTypeId()
        {
            return 65;
        }

        public override string dump()
        {
            return base.dump() +
                " " + DV(modeIndex) +
                " " + DV(signalFrequency) +
                " " + DV(carrierFrequency) +
                " " + DV(carrierAmplitude) +
                " " + DV(frequencyDeviation);
        }

        public override void stamp()
        {
            // Stamps the single voltage source between 0 and the element's one node. Its value is
            // refreshed in doStep.
            Circuit.stampVoltageSource(0, nodes[0], voltSource);
        }

        public override void doStep()
        {
            Circuit.updateVoltageSource(0, nodes[0], voltSource, getVoltage());
        }

        public override void reset()
        {
            base.reset();
            fmphase = 0;
        }

        /// <summary>
        /// Requests a bandwidth of sixteen times the highest frequency present. Example: AM at the
        /// default 2000 Hz gives 32000, and FM with the default deviation of 100 gives 2100 × 16 =
        /// 33600.
        /// </summary>
        public override double MinSimBandwidth
        {
            get
            {
                if (modeIndex == AM)
                    return carrierFrequency * 16;
                else
                    return (carrierFrequency + frequencyDeviation) * 16;
            }
        }

        protected override double getVoltage()
        {
            // The message lies in -1 to 1 and is computed from the absolute simulation time.
            var sigVoltage = Math.Sin(2 * Math.PI * signalFrequency * Circuit.SimTime);
            if (modeIndex == AM)
            {
                // In AM mode the envelope (1 + message) runs from 0 to 2 times the amplitude, so
                // with amplitude 1 the output peaks at 2.
                return carrierAmplitude * (1 + sigVoltage) * Math.Sin(2 * Math.PI * carrierFrequency * Circuit.SimTime);
            }
            // The instantaneous frequency swings by the deviation around the carrier, for example
            // 1900 to 2100 Hz with the defaults. The phase is summed per time step rather than
            // taken from SimTime, so every call advances it by one step.
            fmphase += 2 * Math.PI * (carrierFrequency + frequencyDeviation * sigVoltage) * Circuit.SimTimeStep;
            return carrierAmplitude * Math.Sin(fmphase);
        }

        protected override string GetTitle()
        {
            return modeIndex == AM ? "AM" : "FM";
        }

        public override void getInfo(string[] arr)
        {
            base.getInfo(arr);
            arr[0] = modeIndex == AM ? "AM Antenna" : "FM Antenna";
        }

        public override void UpdatePoints()
        {
            base.UpdatePoints();
            // Tip where the two antenna arms meet, 80% of the way from point1 to lead2.
            tipPoint = interpPoint(point1, lead2, .8);
        }

        protected override void draw(IGraphics g)
        {
            base.draw(g);
            setVoltageColor(g, volts[0]);
            drawThickLine(g, _cap0, tipPoint);
            drawThickLine(g, _cap1, tipPoint);
        }

        public override EditInfo getEditInfo(int n)
        {
            if (n == 0)
            {
                var ei = new EditInfo("Modulation");
                ei.Choice = new Choice();
                ei.Choice.Add("AM");
                ei.Choice.Add("FM");
                ei.Choice.SelectedIndex = modeIndex;
                return ei;
            }
            if (n == 1)
                return new EditInfo("Signal Frequency (Hz)", signalFrequency);

            if (n == 2)
                return new EditInfo("Carrier Frequency (Hz)", carrierFrequency);

            if (n == 3)
                return new EditInfo("Carrier Amplitude (V)", carrierAmplitude);

            // The deviation field is offered only in FM mode; any other index returns null.
            if (n == 4 && modeIndex == FM)
                return new EditInfo("Frequency Deviation (Hz)", frequencyDeviation);

            return null;
        }

        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 0)
            {
                var oldMode = modeIndex;
                modeIndex = ei.Choice.SelectedIndex;
                // A mode change asks for a new dialog, so that field 4 appears or disappears.
                ei.NeedsNewDialog = oldMode != modeIndex;
                return;
            }
            if (n == 1)
                signalFrequency = ei.Value;
            else if (n == 2)
                carrierFrequency = ei.Value;
            else if (n == 3)
                carrierAmplitude = ei.Value;
            else if (n == 4)
                frequencyDeviation = ei.Value;
        }
    }
}
