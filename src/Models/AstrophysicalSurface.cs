/*
 * Holds five surface multipliers of a planet and checks that they fit whether its rock is
 * enlarged.
 */
namespace TitanWorlds.Models
{
    /// <summary>
    /// Surface multipliers of a planet: non-identity geothermal and terrain multipliers require enlarged rock.
    /// </summary>
    internal sealed class AstrophysicalSurface
    {
        internal readonly float WindStrength;
        internal readonly float GeothermalFactor;
        internal readonly float TerrainFrequency;
        internal readonly float TerrainLandRelief;
        internal readonly float TerrainSeabedRelief;

        internal AstrophysicalSurface(float windStrength, float geothermalFactor, float terrainFrequency,
            float terrainLandRelief, float terrainSeabedRelief)
        {
            WindStrength = windStrength;
            GeothermalFactor = geothermalFactor;
            TerrainFrequency = terrainFrequency;
            TerrainLandRelief = terrainLandRelief;
            TerrainSeabedRelief = terrainSeabedRelief;
        }

        /// <summary>
        /// Wind must be finite and non-negative, and the negated comparison also rejects NaN.
        /// Without enlarged rock every other factor must be exactly 1. With it, geothermal lies in
        /// (1, 2], frequency in (1, 2) and both reliefs in (0, 1). For example, frequency 1.5 with
        /// land relief 0.8 passes, while frequency 2 fails.
        /// </summary>
        internal bool IsValid(bool enlargedRock)
        {
            if (!(WindStrength >= 0f && WindStrength < float.PositiveInfinity)) return false;
            if (!enlargedRock)
                return GeothermalFactor == 1f && TerrainFrequency == 1f &&
                    TerrainLandRelief == 1f && TerrainSeabedRelief == 1f;
            return GeothermalFactor > 1f && GeothermalFactor <= 2f &&
                TerrainFrequency > 1f && TerrainFrequency < 2f &&
                TerrainLandRelief > 0f && TerrainLandRelief < 1f &&
                TerrainSeabedRelief > 0f && TerrainSeabedRelief < 1f;
        }
    }
}
