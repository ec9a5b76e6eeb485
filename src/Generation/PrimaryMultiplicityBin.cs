/*
 * Primary-star mass bins with fixed values, from nearby M dwarfs at 0 up to O type at 5.
 */
namespace TitanWorlds.Generation
{
    /// <summary>
    /// Mass bins of the primary star used when conditioning stellar multiplicity.
    /// </summary>
    internal enum PrimaryMultiplicityBin
    {
        NearbyMDwarf = 0,
        SolarType = 1,
        ALateB = 2,
        MidB = 3,
        EarlyB = 4,
        OType = 5,
    }
}
