/*
 * Flags and filter values of the star-map finder. The filter enums follow the order of the
 * finder drawer's option lists, which cast the chosen index straight to them.
 */
using System;

namespace TitanWorlds.Models
{
    [Flags]
    public enum StarmapStarFeatureFlags
    {
        None = 0,
        BlackHole = 1,
        NeutronStar = 2,
        WhiteDwarf = 4,
        BlueGiant = 8,
        RedGiant = 16,
        OType = 32,
    }

    [Flags]
    public enum StarmapSingularityFlags
    {
        None = 0,
        TidalLocked1To1 = 1,
        TidalLocked2 = 2,
        TidalLocked4 = 4,
        LaySide = 8,
        ClockwiseRotate = 16,
        MultipleSatellites = 32,
    }

    public enum StarmapBodyKindFilter { All, Rocky, RockyPrimary, RockyMoon, GasGiant, IceGiant, MultiStarHost }

    public enum StarmapWaterFilter { Any, Water, SulfuricAcid, Lava, Ice, Dry }

    public enum StarmapSortMode { SizeDesc, DistanceAsc, MoonsDesc, LuminosityDesc, NameAsc }
}
