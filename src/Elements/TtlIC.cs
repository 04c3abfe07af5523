/*
 * TTL-family thresholds for DigitalIC: at least 4.5 V of supply span, a fixed 5 V high output, and
 * inputs read true above 2.5 V.
 */
using CrossGraphics;

namespace Circuit.Elements
{
    public abstract class TtlIC : DigitalIC
    {
        protected TtlIC()
        {
        }

        public override double MinPowerDifferentialVoltage
        {
            get { return 4.5; }
        }

        public override double MinTrueDifferentialVoltage
        {
            get { return 2.5; }
        }

        public override double HighOutputDifferentialVoltage
        {
            get { return 5; }
        }
    }
}
