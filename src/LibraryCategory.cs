/*
 * Flag set of library categories; All combines the five named categories, so masks can be tested
 * bitwise.
 */
using System;
using CrossGraphics;

namespace Circuit
{
    [Flags]
    public enum LibraryCategory
    {
        None = 0,
        Source = 1 << 0,
        Analog = 1 << 1,
        Silicon = 1 << 2,
        Digital = 1 << 3,
        Circuit = 1 << 4,

        All = Source | Analog | Silicon | Digital | Circuit
    }
}
