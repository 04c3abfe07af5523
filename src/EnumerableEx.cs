/*
 * Returns a shuffled copy of the input, leaving the source unchanged; an empty input gives an
 * empty list.
 */
using System;
using System.Collections.Generic;

namespace Circuit
{
    public static class EnumerableEx
    {
        public static List<T> Randomized<T>(this IEnumerable<T> e)
        {
            var list = new List<T>(e);
            var rand = new Random();
            var count = list.Count;
            // Each position is swapped with an index drawn by Next() % count, using a new Random
            // on every call.
            for (var i = 0; i < count; i++)
            {
                var randomIndex = rand.Next()%count;
                var temp = list[i];
                list[i] = list[randomIndex];
                list[randomIndex] = temp;
            }
            return list;
        }
    }
}
