/*
 * Sets a planet's size fields from a body description and works out foundation floor heights on
 * terraformed ground. ApplyExpandedPlanetSize picks one of three geometries, then copies
 * realRadius into the galaxy's cached astro data. The foundation helpers read precision and the
 * packed modData levels from PlanetRawData.
 */
using System;
using HarmonyLib;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    internal static class SizePatches
    {
        internal static void ApplyExpandedPlanetSize(
            PlanetData planet, BodyContract body, bool useSizeMultipliers,
            bool preserveGenOneTerrain = false)
        {
            if (body.Gas)
            {
                // Gas giants keep the native 80 u base radius; the configured
                // size is carried by the scale.
                planet.type = EPlanetType.Gas;
                planet.radius = 80;
                // With multipliers, scale is ActualRadius / 80, so 240 gives 3. Otherwise GasScale
                // is used directly.
                planet.scale = useSizeMultipliers
                    ? (float)(body.ActualRadius / planet.radius)
                    : body.GasScale;
                planet.precision = 64;
                planet.segment = 2;
            }
            else if (preserveGenOneTerrain)
            {
                // An exact source body keeps its own radius at unit scale.
                planet.radius = (float)body.Radius;
                planet.scale = 1;
                planet.precision = body.Radius;
                planet.segment = 5;
            }
            else
            {
                // The non-unit scale carries the body's radius over the
                // stock 200 u native geometry.
                planet.radius = 200;
                // For example, a radius of 800 gives scale 4.
                planet.scale = (float)((useSizeMultipliers
                    ? body.ActualRadius
                    : body.Radius) / planet.radius);
                planet.precision = 200;
                planet.segment = 5;
            }

            // Newly spawned planets cache their AstroData while native
            // factories are constructed. Keep that cached geometry in the same
            // coordinate space as PlanetData for save-independent systems.
            var astrosData = planet.star?.galaxy?.astrosData;
            if (astrosData != null &&
                planet.id >= 0 && planet.id < astrosData.Length)
                astrosData[planet.id].uRadius = planet.realRadius;
        }

        // The foundation surface lies 20 cm above PlanetRawData.precision and
        // rises 133 cm per terraformed level. Derive the geometry from that
        // field rather than PlanetData.precision: production can stay
        // constructed after data is removed, while the latter then reports
        // zero.
        internal static float FoundationPlaneCm(PlanetRawData data, int index)
        {
            if (data == null || data.modData == null) return 0f;
            // For example, precision 200 at level 2 gives 20000 + 20 + 266 = 20286 cm.
            return data.precision * 100f + 20f + ModPlaneLevel(data.modData, index) * 133f;
        }

        // The native value is a short, so saturate the projection at the
        // short range, as native visuals already do.
        internal static short ExpandedModPlane(PlanetRawData data, int index)
        {
            if (data == null) return 0;
            int value = data.precision * 100 + 20;
            // Checking the base first skips adding levels to a value that is already saturated.
            if (value > 32767) return 32767;
            return (short)Math.Min(32767, value + ModPlaneLevel(data.modData, index) * 133);
        }

        private static int ModPlaneLevel(byte[] modData, int index)
        {
            // Each byte packs two 4-bit entries, and an odd index takes the high one. Bits 2–3 of
            // the entry give a level from 0 to 3. For example, index 3 with byte 0xB0 shifts right
            // by 6 and yields 2.
            return modData[index >> 1] >> ((index & 1) << 2) + 2 & 3;
        }
    }
}
