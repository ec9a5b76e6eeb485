/*
 * Enums for generation mode, planet size category and Mixed Star System spectral and stellar-type
 * choices, each with fixed integer values starting at 0.
 */
using TitanWorlds.Configuration;

namespace TitanWorlds.Models
{
    /// <summary>
    /// The generation mode. Wide Star System has been retired and is not a mode.
    /// </summary>
    public enum GenerationMode
    {
        Simple = 0,
        Expert = 1,
        Master = 2,
    }

    public enum PlanetSizeCategory
    {
        /// <summary>
        /// An unset category defaults to Unknown rather than to a real planet type.
        /// </summary>
        Unknown = 0,
        Rocky = 1,
        GasGiant = 2,
        IceGiant = 3,
    }

    /// <summary>
    /// One selectable spectral class for Mixed Star System.
    /// Vanilla means no stellar-type override; the others are the classes M through O.
    /// </summary>
    public enum MasterSpectrum
    {
        Vanilla = 0,
        M = 1,
        K = 2,
        G = 3,
        F = 4,
        A = 5,
        B = 6,
        O = 7,
    }

    public enum MasterStellarType
    {
        /// <summary>
        /// Vanilla at 0 makes "no override" the default value.
        /// </summary>
        Vanilla = 0,
        RedGiant = 1,
        WhiteDwarf = 2,
        NeutronStar = 3,
        BlackHole = 4,
        Giant = 5,
        BlueGiant = 6,
    }

}
