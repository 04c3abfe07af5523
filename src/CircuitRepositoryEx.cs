using System;
namespace Circuit
{
    public static class CircuitRepositoryEx
    {
        public static bool DumpContainsPorts(string dump)
        {
            // Ports are lines starting with "O "; a newline must precede one.
            return dump.IndexOf ("\nO ") >= 0;
        }
    }
}
