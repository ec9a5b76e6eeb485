/*
 * Evolution markers stored as byte bit flags; for example, Remnant | GiantCompanion is stored as
 * 9.
 */
using System;

namespace TitanWorlds.Models
{
    [Flags]
    internal enum StellarEvolution : byte
    {
        None = 0,
        Remnant = 1,
        Exposed = 2,
        WhiteDwarfCompanion = 4,
        GiantCompanion = 8,
    }
}
