/*
 * Abstract base for sinks that take one voltage sample per call at a fixed SimFrequency;
 * subclasses implement EmitSample and Stop.
 */
namespace Circuit
{
    public abstract class AudioPlayer
    {
        private const double ToSample = 32767.0;
        private const double ToRaw = 3.051850947599719e-05;

        public abstract void EmitSample(CirSim circuit, double volts);
        public abstract void Stop();

        public AudioPlayer(int simFrequency)
        {
            SimFrequency = simFrequency;
        }

        public virtual int SimFrequency { get; private set; }

        /// <summary>
        /// Scales by 32767 and clamps to ±32767, e.g. 0.5 V gives 16383 after truncation and 2 V
        /// gives 32767.
        /// </summary>
        protected static short GetSampleValueFromVoltage(double volts)
        {
            var sample = (int)(volts * ToSample);
            if (sample > 32767)
            {
                sample = 32767;
            }
            else if (sample < -32767)
            {
                sample = -32767;
            }
            return (short)sample;
        }
    }
}
