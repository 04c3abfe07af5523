/*
 * Base class for simulated logic chips. SetOff reads the supply and ground pins and stores the
 * ground voltage and supply span in shared state. If the span is below the family minimum, it
 * forces every output pin low and reports the chip as off. The family subclasses supply the three
 * voltage thresholds, and CmosIC's output level reads the span stored here. The static helpers
 * pack and unpack groups of pins as small binary numbers.
 */
using CrossGraphics;

namespace Circuit.Elements
{
    public abstract class DigitalIC
    {
        public bool NeedsAnalysis = false;

        /// <summary>
        /// Supply span from the last SetOff call; it stays 0 until then.
        /// </summary>
        protected double powerDifferentialVoltage = 0;

        protected DigitalIC()
        {
        }

        /// <summary>
        /// Type name with its first two characters dropped.
        /// </summary>
        public string Name => GetType().Name.Substring(2);

        public abstract string Description { get; }
        public virtual string DataSheet => "";

        public abstract int NumPins { get; }
        public abstract void SetupPins(ChipElm.Pin[] pins);
        public virtual void Reset()
        {
        }
        public abstract void Execute(ChipElm.Pin[] pins);

        public double GroundVoltage { get; private set; }

        /// <summary>
        /// Returns true when the chip counts as unpowered. For example, a TTL chip with 4 V across
        /// its supply pins is below the 4.5 V minimum, so all its outputs go false.
        /// </summary>
        protected bool SetOff(int vccPin, int gndPin, ChipElm.Pin[] pins)
        {
            GroundVoltage = pins[gndPin].Voltage;
            var powerVoltage = pins[vccPin].Voltage;
            powerDifferentialVoltage = powerVoltage - GroundVoltage;
            if (powerDifferentialVoltage < MinPowerDifferentialVoltage) {
                foreach (var pin in pins) {
                    if (pin.output) {
                        pin.value = false;
                    }
                }
                return true;
            }
            return false;
        }

        public abstract double HighOutputDifferentialVoltage { get; }
        public abstract double MinPowerDifferentialVoltage { get; }
        public abstract double MinTrueDifferentialVoltage { get; }

        /// <summary>
        /// Pin d is the most significant bit. With only a and c true, the result is 1 | 4 = 5.
        /// </summary>
        protected static int Read4BitBinary(int a, int b, int c, int d, ChipElm.Pin[] pins)
        {
            return (pins[d].value ? 8 : 0) |
                   (pins[c].value ? 4 : 0) |
                   (pins[b].value ? 2 : 0) |
                   (pins[a].value ? 1 : 0);
        }

        /// <summary>
        /// Only the low four bits are written. For val 6, a is false, b and c are true and d is
        /// false; bits from 16 upward are ignored.
        /// </summary>
        protected static void Write4BitBinary(int val, int a, int b, int c, int d, ChipElm.Pin[] pins)
        {
            pins[a].value = (val & 1) != 0;
            pins[b].value = (val & 2) != 0;
            pins[c].value = (val & 4) != 0;
            pins[d].value = (val & 8) != 0;
        }

        /// <summary>
        /// Same as Write4BitBinary but for the low three bits; bits from 8 upward are ignored.
        /// </summary>
        protected static void Write3BitBinary(int val, int a, int b, int c, ChipElm.Pin[] pins)
        {
            pins[a].value = (val & 1) != 0;
            pins[b].value = (val & 2) != 0;
            pins[c].value = (val & 4) != 0;
        }
    }
}
