/*
 * Holds no state; Read returns without touching text or circuit.
 */
namespace Circuit
{
    public class SpiceReader
    {
        public SpiceReader()
        {
        }

        public void Read(string text, CirSim circuit)
        {
        }
    }
}
