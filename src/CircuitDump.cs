/*
 * Holds a circuit dump string and the app id it belongs to, both starting empty; ToString shows
 * only the id.
 */
namespace Circuit
{
    public class CircuitDump
    {
        public CircuitDump ()
        {
            RepositoryAppId = "";
            Dump = "";
        }
        public string RepositoryAppId { get; set; }
        public string Dump { get; set; }

        public override string ToString()
        {
            return string.Format ("[CircuitDump: RepositoryAppId={0}]", RepositoryAppId);
        }
    }
}
