/*
 * Models a quartz crystal as a series inductor, capacitor and resistor (the motional branch) in
 * parallel with a shunt capacitor, between terminals nodes[0] and nodes[1], using three internal
 * nodes. The four user parameters come from the token stream or the edit dialog, are clamped to
 * minimums, and feed CalculateModelParams, which derives the motional inductance and resistance.
 * The inductor and capacitor helpers are set up from those values and receive the element's node
 * voltages in every simulation call. Terminal current is the sum of the motional branch current
 * and the shunt branch current.
 */
using System;

namespace Circuit.Elements
{
    public class CrystalOscillatorElm: CircuitElm
    {
        /// <summary>
        /// The four user parameters, each clamped to the Min constants below on load and edit; they
        /// are the only values dump writes, while motionInductance and motionResistance are
        /// recomputed from them.
        /// </summary>
        private double seriesFrequency;
        private double shuntCapacitance;
        private double motionCapacitance;
        private double qualityFactor;

        /// <summary>
        /// Fixed 1 ohm resistance placed in series with the shunt capacitor, between internal node
        /// 4 and terminal node 1.
        /// </summary>
        private const double shuntResistance = 1;
        private double motionInductance;
        private double motionResistance;
        /// <summary>
        /// Motional inductor, motional capacitor and shunt capacitor; created once in the
        /// constructor and only set up again when an edit changes values.
        /// </summary>
        private readonly Inductor ind;
        private readonly Capacitor cap;
        private readonly Capacitor cap0;
        private const double MinFrequency = 1e-18;
        private const double MinCapacitance = 1e-18;
        private const double MinQualityFactor = 1;
        bool useBackEuler = false;

        CircuitPoint[] plate1, plate2, box;

        public CrystalOscillatorElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) : 
            base(sim, xa, ya, xb, yb, f)
        {
            // Reads follow the same order dump writes them, with crystal-like defaults when a
            // token is missing.
            seriesFrequency = Math.Max(MinFrequency, st.NextDouble(32768));
            shuntCapacitance = Math.Max(MinCapacitance, st.NextDouble(1.6e-12));
            motionCapacitance = Math.Max(MinCapacitance, st.NextDouble(3.5e-15));
            qualityFactor = Math.Max(MinQualityFactor, st.NextDouble(90000));

            // Must run before ind.setup, because the inductor is given motionInductance, which is
            // only set here.
            CalculateModelParams();

            ind = new Inductor();
            cap = new Capacitor();
            cap0 = new Capacitor();

            ind.setup(motionInductance, 0, useBackEuler);
            cap.Setup(motionCapacitance, useBackEuler);
            cap0.Setup(shuntCapacitance, useBackEuler);

            allocNodes();
        }

        public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Crystal_oscillator"; } }
        public override string DescriptionText { get { return "Uses the mechanical resonance of a vibrating crystal of piezoelectric material to create an electrical signal with a very precise frequency."; } }

        public override int GetTypeId()
        {
            return 254;
        }

        public override string dump()
        {
            return base.dump() + " " + DV(seriesFrequency) + " " + DV(shuntCapacitance) + 
                                 " " + DV(motionCapacitance) + " " + DV(qualityFactor);
        }

        /// <summary>
        /// Asks for a simulation bandwidth of 16 times the series frequency, e.g. 524288 Hz for the
        /// 32768 Hz default.
        /// </summary>
        public override double MinSimBandwidth => seriesFrequency * 16;

        /// <summary>
        /// Derives L = 1/(Cm*w^2) and R = 1/(w*Cm*Q) from the series resonance. With the defaults,
        /// w = 2*pi*32768 = 205887 rad/s, so L = 1/(3.5e-15*4.239e10) = 6740 H and R =
        /// 1/(205887*3.5e-15*90000) = 15420 ohm.
        /// </summary>
        void CalculateModelParams()
        {
            var omega = 2 * Math.PI * seriesFrequency;
            // Frequencies below 1 Hz are computed as exactly 1 Hz, so tiny values down to
            // MinFrequency do not produce enormous inductances.
            if (seriesFrequency < 1)
            {
                omega = 2 * Math.PI;
            }
            var cm = Math.Max(MinCapacitance, motionCapacitance);
            motionInductance = 1 / (cm * omega * omega);
            var qFactor = Math.Max(MinQualityFactor, qualityFactor);
            motionResistance = 1 / (omega * cm * qFactor);
        }

        public override void reset()
        {
            base.reset();
            ind.reset();
            cap.Reset();
            cap0.Reset();
        }

        public override void stamp()
        {
            // Node map: 0 and 1 are the terminals; the motional path runs 0 -> cap -> 3 -> ind ->
            // 2 -> Rm -> 1, and the shunt path runs 0 -> cap0 -> 4 -> 1 ohm -> 1.
            Circuit.stampResistor(nodes[2], nodes[1], motionResistance);
            Circuit.stampResistor(nodes[4], nodes[1], shuntResistance);
            ind.stamp(Circuit, nodes[3], nodes[2]);
            cap.Stamp(Circuit, nodes[0], nodes[3]);
            cap0.Stamp(Circuit, nodes[0], nodes[4]);
        }

        public override int getInternalNodeCount()
        {
            return 3;
        }

        /// <summary>
        /// Both branches contain a capacitor, so the element reports no connection between any pair
        /// of its nodes.
        /// </summary>
        public override bool getConnection(int n1, int n2)
        {
            return false;
        }

        public override void calculateCurrent()
        {
            // The motional branch is a series path, so its current is taken from the inductor;
            // adding the shunt capacitor current gives the terminal current.
            var indcur = ind.calculateCurrent(volts[3] - volts[2]);
            cap.CalculateCurrent(volts[0], volts[3]);
            var cap0cur = cap0.CalculateCurrent(volts[0], volts[4]);
            current = indcur + cap0cur;
        }

        public override void doStep()
        {
            ind.doStep(Circuit, volts[3] - volts[2]);
            cap.DoStep(Circuit, nodes[0], nodes[3]);
            cap0.DoStep(Circuit, nodes[0], nodes[4]);
        }

        public override void startIteration()
        {
            ind.startIteration(volts[3] - volts[2]);
            cap.StartIteration();
            cap0.StartIteration();
        }

        /// <summary>
        /// After the base class stores the voltage, both capacitors are given their current node
        /// voltages; the inductor instead receives volts[3] - volts[2] directly in each call.
        /// </summary>
        public override void setNodeVoltage(int n, double c)
        {
            base.setNodeVoltage(n, c);
            cap.SetNodeVoltages(volts[0], volts[3]);
            cap0.SetNodeVoltages(volts[0], volts[4]);
        }

        public override void UpdatePoints()
        {
            base.UpdatePoints();
            // Plates sit GridSize - 20 pixels from the midpoint and the box edges 6 pixels closer
            // in; with dn = 64 and GridSize = 32, platepos = (32 - 12)/64 = 0.3125 and boxpos =
            // (32 - 6)/64 = 0.40625.
            double platepos = (dn / 2 - (Circuit.GridSize - 20)) / dn;
            double boxpos = (dn / 2 - (Circuit.GridSize - 20 - 6)) / dn;
            lead1 = interpPoint(point1, point2, platepos);
            lead2 = interpPoint(point1, point2, 1 - platepos);
            plate1 = newPointArray(2);
            plate2 = newPointArray(2);
            interpPoint2(point1, point2, plate1[0], plate1[1], platepos, 12);
            interpPoint2(point1, point2, plate2[0], plate2[1], 1 - platepos, 12);
            box = newPointArray(4);
            interpPoint2(point1, point2, box[0], box[1], boxpos, 13);
            interpPoint2(point1, point2, box[2], box[3], 1 - boxpos, 13);
            setBbox(point1, point2, 20);
        }

        protected override void draw(CrossGraphics.IGraphics g)
        {
            // Each lead is colored by the voltage of its own terminal, and the box by the mean of
            // the two terminal voltages.
            setVoltageColor(g, volts[0]);
            drawThickLine(g, point1, lead1);
            setPowerColor(g, false); 
            drawThickLine(g, plate1[0], plate1[1]);
            if (Circuit.ShowPower)
            {
                g.SetColor(CrossGraphics.Colors.Gray);
            }
            setVoltageColor(g, volts[1]);
            drawThickLine(g, point2, lead2);
            setPowerColor(g, false); 
            drawThickLine(g, plate2[0], plate2[1]);
            setVoltageColor(g, (volts[1] + volts[0]) / 2);
            g.BeginLines(true);
            drawThickLine(g, box[1], box[0]);
            drawThickLine(g, box[0], box[2]);
            drawThickLine(g, box[2], box[3]);
            drawThickLine(g, box[3], box[1]);
            g.EndLines();
            doDots(g);
            drawPosts(g);
        }

        public override void getInfo(string[] arr)
        {
            base.getInfo(arr);
            arr[0] = "Crystal Oscillator";
            getBasicInfo(arr);
            // These lines overwrite arr[3] and arr[4] after getBasicInfo has filled them, so they
            // show the derived model values.
            arr[3] = "Lm = " + getUnitText(motionInductance, "H");
            arr[4] = "Rm = " + getUnitText(motionResistance, "Ohm");
        }

        public override EditInfo getEditInfo(int n)
        {
            switch (n)
            {
                case 0:
                    return new EditInfo("Frequency (Hz)", seriesFrequency);
                case 1:
                    return new EditInfo("Shunt Capacitance (F)", shuntCapacitance);
                case 2:
                    return new EditInfo("Motion Capacitance (F)", motionCapacitance);
                case 3:
                    return new EditInfo("Quality Factor", qualityFactor, 1, 200000, 10000);
            }
            // Indices past the fourth parameter return null.
            return null;
        }
        public override void setEditValue(int n, EditInfo ei)
        {
            base.setEditValue(n, ei);
            switch (n)
            {
                case 0:
                    seriesFrequency = Math.Max(MinFrequency, ei.Value);
                    break;
                case 1:
                    shuntCapacitance = Math.Max(MinCapacitance, ei.Value);
                    break;
                case 2:
                    motionCapacitance = Math.Max(MinCapacitance, ei.Value);
                    break;
                case 3:
                    qualityFactor = Math.Max(MinQualityFactor, ei.Value);
                    break;
            }

            // Recomputed after any field changes, because every edit can affect L or R.
            CalculateModelParams();

            // The inductor is set up again with its present current, so an edit does not drop the
            // current already flowing in the motional branch.
            ind.setup(motionInductance, ind.Current, useBackEuler);
            cap.Setup(motionCapacitance, useBackEuler);
            cap0.Setup(shuntCapacitance, useBackEuler);
        }
    }
}
