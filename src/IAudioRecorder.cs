/*
 * Audio capture that pulls one sample per call from a simulation.
 */
namespace Circuit
{
    public interface IAudioRecorder
    {
        int SimFrequency { get; }
        double NextSample(CirSim circuit);
        void Stop();
    }
}
