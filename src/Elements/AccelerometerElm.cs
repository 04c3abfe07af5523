/*
 * A chip element with three output pins, X, Y and Z, on its east side, each driven by its own
 * voltage source. On every simulation step it asks the circuit's GetCurrentAccel callback to fill
 * a three-value array. It then sets each pin's voltage to that component times a scale factor. The
 * scale is written after the base chip fields in dump and is edited as dialog field 2.
 */
namespace Circuit.Elements
{
    public class AccelerometerElm : ChipElm
    {
        private static string[] _names = new[] {"X", "Y", "Z"};
        private double _peakAmplitude = 5;
        /// <summary>
        /// This buffer is reused and filled in place each step. If no callback is set, it keeps its
        /// last values, which are zeros at start.
        /// </summary>
        private readonly double[] _accel = new double[3];

        public AccelerometerElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st) : base(sim, xa, ya, xb, yb, f, st)
        {
            _peakAmplitude = 5;
            // Any exception while reading the scale from the saved text is swallowed, which leaves
            // the default of 5.
            try
            {
                _peakAmplitude = st.NextDouble(5);
            }
            catch (System.Exception)
            { }
        }

        public override string DescriptionText { get { return "Measures the proper acceleration of the simulator."; } }
        public override string WikipediaUrl { get { return "http://en.wikipedia.org/wiki/Accelerometer"; } }

        public override string dump()
        {
            return base.dump() + " " + DV(_peakAmplitude);
        }

        public override string getChipName()
        {
            return "Accelerometer";
        }

        protected override bool needsBits()
        {
            return false;
        }

        protected override void CreatePins()
        {
            sizeX = 2;
            sizeY = 3;
            pins = new Pin[3];
            for (var i = 0; i < 3; i++)
            {
                pins[i] = new Pin(i, SIDE_E, _names[i]) {output = true};
            }
        }

        public override void doStep()
        {
            // Example: with a scale of 5 and an X reading of 0.5, the X pin is driven to 2.5.
            Circuit.GetCurrentAccel?.Invoke(_accel);
            Circuit.updateVoltageSource(0, nodes[0], pins[0].voltSource, (_peakAmplitude * _accel[0]));
            Circuit.updateVoltageSource(0, nodes[1], pins[1].voltSource, (_peakAmplitude * _accel[1]));
            Circuit.updateVoltageSource(0, nodes[2], pins[2].voltSource, (_peakAmplitude * _accel[2]));
        }

        public override int getVoltageSourceCount()
        {
            return 3;
        }

        public override int getPostCount()
        {
            return 3;
        }

        public override int GetTypeId()
        {
            return 201;
        }

        public override EditInfo getEditInfo(int n)
        {
            // Field index 2 is claimed for the scale, and every other index is passed to the chip
            // base class.
            if (n == 2)
            {
                return new EditInfo("Voltage @ 1g", _peakAmplitude);
            }
            return base.getEditInfo(n);
        }

        public override void setEditValue(int n, EditInfo ei)
        {
            if (n == 2)
            {
                _peakAmplitude = ei.Value;
            }
            else
            {
                base.setEditValue(n, ei);
            }
        }
    }
}
