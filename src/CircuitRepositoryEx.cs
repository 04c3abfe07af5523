using System;
namespace Circuit
{
    public static class CircuitRepositoryEx
    {
        public static bool DumpContainsPorts(string dump)
        {
            // Ports are lines starting with "O "; a match at index 0 is not counted because a
            // newline must precede it.
            return dump.IndexOf ("\nO ") > 0;
        }
    }
}
