/*
 * Converts a float luminosity to integer thousandths and scales a vanilla integer unit by it. For
 * example, 1.5 gives 1500, and a unit of 2000 then becomes 3000. Checked arithmetic throws on
 * overflow instead of wrapping, and negative inputs throw.
 */
using System;

namespace TitanWorlds.Generation
{
    /// <summary>Owns the central host fraction shared with native Dyson rendering.</summary>
    internal static class CentralDysonEnergy
    {
        internal static int ToLuminosityMilli(float luminosity)
        {
            return checked((int)Math.Round(luminosity * 1000.0, MidpointRounding.ToEven));
        }

        internal static int ScaleUnit(long vanillaUnit, int luminosityMilli)
        {
            if (vanillaUnit < 0 || luminosityMilli < 0) throw new ArgumentOutOfRangeException(nameof(vanillaUnit));
            return checked((int)(vanillaUnit * (long)luminosityMilli / 1000L));
        }
    }
}
