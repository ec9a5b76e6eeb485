/*
 * Builds a read-only view of one planet or moon for the galaxy preview. It copies the snapshot's
 * orbit values and works out the gas, moon, birth-planet and size-category flags once, in the
 * constructor.
 */
using System;
using TitanWorlds.Models;

namespace TitanWorlds.Preview
{
    public sealed class OrbitPreview
    {
        internal OrbitPreview(PlanetSnapshot body, int birthPlanetId)
        {
            Id = body.Id;
            OrbitIndex = body.OrbitIndex;
            ParentId = body.ParentPlanetId;
            // The match is ordinal and case-sensitive, so a type of "gas" does not count as gas.
            IsGas = string.Equals(body.Type, "Gas", StringComparison.Ordinal);
            // Any positive OrbitAround marks a moon; zero or a negative value leaves IsMoon false.
            IsMoon = body.OrbitAround > 0;
            IsBirth = body.Id == birthPlanetId;
            Radius = body.RealRadius;
            SizeCategory = SizeChoices.Classify(body.Type, body.GasItems);
            // The real radius is divided by the radius SizeChoices gives for the category and
            // rounded to three places; for example, 300 over 200 gives 1.5.
            SizeMultiplier = Math.Round(Radius / SizeChoices.EffectiveRadius(SizeCategory, 2), 3);
            OrbitRadius = body.OrbitRadius;
            Inclination = body.OrbitInclination;
            WindStrength = body.WindStrength;
        }

        public int Id { get; }
        public int OrbitIndex { get; }
        public int ParentId { get; }
        public bool IsGas { get; }
        public bool IsMoon { get; }
        public bool IsBirth { get; }
        public double Radius { get; }
        public PlanetSizeCategory SizeCategory { get; }
        public double? SizeMultiplier { get; }
        public double OrbitRadius { get; }
        public double Inclination { get; }
        public double WindStrength { get; }
    }
}
