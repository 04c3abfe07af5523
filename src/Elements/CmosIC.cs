/*
 * CMOS-family thresholds for DigitalIC. A chip needs at least 3 V of supply span. Outputs drive to
 * that span, capped at 18 V, and inputs read true above 70% of it. For example, a 24 V span gives
 * 18 V high and a 12.6 V threshold.
 */
using System;
using System.Linq;

namespace Circuit.Elements
{
    public abstract class CmosIC : DigitalIC
    {
        protected CmosIC()
        {
        }

        public override double MinPowerDifferentialVoltage
        {
            get { return 3; }
        }

        public override double MinTrueDifferentialVoltage
        {
            get { return HighOutputDifferentialVoltage * 0.7; }
        }

        public override double HighOutputDifferentialVoltage
        {
            get { return Math.Min(18, powerDifferentialVoltage); }
        }
    }
}
