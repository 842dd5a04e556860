/*
 * Version numbers a GUID can carry, from 1 for time-based through 4 for random.
 */
using System;

namespace Allabex.Smev3Producer.Addin
{
    public enum GuidVersion
    {
        TimeBased = 0x1,
        Reserved = 0x2,
        NameBased = 0x3,
        Random = 0x4
    }
}
