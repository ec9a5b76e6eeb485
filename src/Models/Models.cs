/*
 * Keeps a frozen record of each member of a central multiple-star system, derives the combined
 * system quantities, and checks saved data against them. CentralStarMember holds one star's native
 * values, serializes them and tests them against a requested design. CentralMultiStarContract
 * validates the members, resolves their orbits through the design, and computes combined
 * brightness, radii, orbit scaling and the allowed Dyson shell range. SetPlanetLimits must run
 * after construction, because it fixes the shell maximum from the first planet.
 * GalacticCentralContract holds one system record per physical host and checks the census against
 * the world generator. Loading always rebuilds the model and requires that re-serializing it
 * reproduces the saved text exactly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TitanWorlds.Diagnostics;
using TitanWorlds.Generation;
using UnityEngine;

namespace TitanWorlds.Models
{
    // A frozen native stellar record for one member of a central multiple-star system.
    internal readonly struct CentralStarMember
    {
        internal readonly int Seed;
        internal readonly EStarType Type;
        internal readonly ESpectrType Spectr;
        internal readonly float Mass, Radius, Luminosity, Temperature, Color, Age, Level, DiskRadius;
        internal readonly float LightBalanceRadius, HabitableRadius, OrbitScaler, DysonRadius, DysonLumino;
        internal readonly float ClassFactor, Lifetime, ResourceCoef;

        /// <summary>
        /// Copies every native field, including the three extended ones, whatever the geometry;
        /// FromJson fills those three only when asked to read extended data.
        /// </summary>
        internal CentralStarMember(StarData star) : this(
            star.seed,
            star.type,
            star.spectr,
            star.mass,
            star.radius,
            star.luminosity,
            star.temperature,
            star.color,
            star.age,
            star.level,
            star.acdiskRadius,
            star.lightBalanceRadius,
            star.habitableRadius,
            star.orbitScaler,
            star.dysonRadius,
            star.dysonLumino,
            star.classFactor,
            star.lifetime,
            star.resourceCoef)
        {
        }

        private CentralStarMember(
            int seed,
            EStarType type,
            ESpectrType spectr,
            float mass,
            float radius,
            float luminosity,
            float temperature,
            float color,
            float age,
            float level,
            float diskRadius,
            float lightBalanceRadius,
            float habitableRadius,
            float orbitScaler,
            float dysonRadius,
            float dysonLumino,
            float classFactor,
            float lifetime,
            float resourceCoef)
        {
            Seed = seed;
            Type = type;
            Spectr = spectr;
            Mass = mass;
            Radius = radius;
            Luminosity = luminosity;
            Temperature = temperature;
            Color = color;
            Age = age;
            Level = level;
            DiskRadius = diskRadius;
            LightBalanceRadius = lightBalanceRadius;
            HabitableRadius = habitableRadius;
            OrbitScaler = orbitScaler;
            DysonRadius = dysonRadius;
            DysonLumino = dysonLumino;
            ClassFactor = classFactor;
            Lifetime = lifetime;
            ResourceCoef = resourceCoef;
        }

        /// <summary>
        /// Example: Radius 1 gives 1 * 1200 / 40000 = 0.03 AU.
        /// </summary>
        internal double PhysicalRadiusAu
        {
            // Native r * 1200 gives the star's surface.
            get { return Radius * 1200f / 40000d; }
        }

        /// <summary>
        /// Example: Radius 1 with DiskRadius 5 gives max(1200, 4000) / 40000 = 0.1 AU, so the disk,
        /// not the surface, sets the envelope.
        /// </summary>
        internal double OccupiedRadiusAu
        {
            // The star's disk may extend beyond its surface; an inner planet must sit outside that envelope.
            get { return Math.Max(Radius * 1200f, DiskRadius * 800f) / 40000d; }
        }

        /// <summary>
        /// Measured per member and combined with the orbits by MeasureReach to give VisualEdgeAu in
        /// galactic geometry.
        /// </summary>
        internal double VisualRadiusAu
        {
            get
            {
                // A neutron star keeps at least 0.05 AU; a black hole is drawn at r * 800 * 10.
                if (Type == EStarType.NeutronStar)
                    return Math.Max(OccupiedRadiusAu, 0.05);
                // Example: a black hole with Radius 1 is drawn at 8000 / 40000 = 0.2 AU,
                // regardless of its disk.
                if (Type == EStarType.BlackHole)
                    return Radius * 800f * 10f / 40000d;
                return OccupiedRadiusAu;
            }
        }

        /// <summary>
        /// The extended flag must match the one FromJson is given, because the contract loader
        /// compares re-serialized text with the saved text and any extra or missing field fails.
        /// </summary>
        internal JsonValue ToJson(bool extended = false)
        {
            JsonValue result = JsonValue.Object()
                .Add("seed", JsonValue.Number(Seed)).Add("type", JsonValue.Number((int) Type))
                .Add("spectr", JsonValue.Number((int) Spectr)).Add("mass", JsonValue.Number(Mass))
                .Add("radius", JsonValue.Number(Radius)).Add("luminosity", JsonValue.Number(Luminosity))
                .Add("temperature", JsonValue.Number(Temperature)).Add("color", JsonValue.Number(Color))
                .Add("age", JsonValue.Number(Age)).Add("level", JsonValue.Number(Level))
                .Add("diskRadius", JsonValue.Number(DiskRadius))
                .Add("lightBalanceRadius", JsonValue.Number(LightBalanceRadius))
                .Add("habitableRadius", JsonValue.Number(HabitableRadius))
                .Add("orbitScaler", JsonValue.Number(OrbitScaler)).Add("dysonRadius", JsonValue.Number(DysonRadius))
                .Add("dysonLumino", JsonValue.Number(DysonLumino));
            if (extended)
                result.Add("classFactor", JsonValue.Number(ClassFactor))
                    .Add("lifetime", JsonValue.Number(Lifetime))
                    .Add("resourceCoef", JsonValue.Number(ResourceCoef));
            return result;
        }

        /// <summary>
        /// Without extended data, the three extended fields read back as zero; each float field
        /// must pass Float's exact-representation check.
        /// </summary>
        internal static CentralStarMember FromJson(JsonValue member, bool extended = false)
        {
            return new CentralStarMember(
                member.Get("seed").AsInt(),
                (EStarType) member.Get("type").AsInt(),
                (ESpectrType) member.Get("spectr").AsInt(),
                Float(member, "mass"),
                Float(member, "radius"),
                Float(member, "luminosity"),
                Float(member, "temperature"),
                Float(member, "color"),
                Float(member, "age"),
                Float(member, "level"),
                Float(member, "diskRadius"),
                Float(member, "lightBalanceRadius"),
                Float(member, "habitableRadius"),
                Float(member, "orbitScaler"),
                Float(member, "dysonRadius"),
                Float(member, "dysonLumino"),
                extended ? Float(member, "classFactor") : 0f,
                extended ? Float(member, "lifetime") : 0f,
                extended ? Float(member, "resourceCoef") : 0f);
        }

        /// <summary>
        /// The native type must first equal the type the design requests; the spectrum rule then
        /// depends on the design.
        /// </summary>
        internal bool Matches(MasterStar design)
        {
            if (Type != RequestedType(design.StellarType))
                return false;
            // Compares spectra by their numeric enum order, so every value up to and including K
            // passes.
            if (design.StellarType == MasterStellarType.RedGiant)
                return (int) Spectr <= (int) ESpectrType.K;
            if (design.StellarType == MasterStellarType.BlueGiant)
                return Spectr == ESpectrType.O || Spectr == ESpectrType.B;
            // A plain Giant design accepts any spectrum once the type matches.
            if (Type == EStarType.GiantStar)
                return true;
            // White dwarfs, neutron stars and black holes must carry spectrum X.
            if (Type != EStarType.MainSeqStar)
                return Spectr == ESpectrType.X;
            // A design spectrum of 0 allows any native spectrum up to F; otherwise design value n
            // must equal native value n - 1.
            return (int) design.Spectrum == 0 ? (int) Spectr <= (int) ESpectrType.F :
                (int) design.Spectrum - 1 == (int) Spectr;
        }

        /// <summary>
        /// Every design type not listed, including the default, maps to a main-sequence star.
        /// </summary>
        internal static EStarType RequestedType(MasterStellarType type)
        {
            switch (type)
            {
                case MasterStellarType.RedGiant:
                case MasterStellarType.Giant:
                case MasterStellarType.BlueGiant:
                    return EStarType.GiantStar;
                case MasterStellarType.WhiteDwarf:
                    return EStarType.WhiteDwarf;
                case MasterStellarType.NeutronStar:
                    return EStarType.NeutronStar;
                case MasterStellarType.BlackHole:
                    return EStarType.BlackHole;
                default:
                    return EStarType.MainSeqStar;
            }
        }

        /// <summary>
        /// Rejects a saved double that a float cannot hold exactly: a value written from a float
        /// round-trips, but one like 0.1 typed as a double differs after the cast and fails, as do
        /// NaN and infinities.
        /// </summary>
        private static float Float(JsonValue source, string field)
        {
            double value = source.Get(field).AsDouble();
            float result = (float) value;
            P2Contract.Require(float.IsFinite(result) && value == result, "central.members." + field,
                "The stellar field is not a native float.");
            return result;
        }
    }

    internal sealed class CentralMultiStarContract
    {
        /// <summary>
        /// ToJson writes Version or GalacticVersion according to UsesGalacticGeometry, and FromJson
        /// accepts only the one matching the design.
        /// </summary>
        internal const string Version = "titanworlds-central-1";
        internal const string GalacticVersion = "titanworlds-central-2";
        internal bool UsesGalacticGeometry { get; }
        internal CentralStarMember[] Members { get; }
        internal MasterOrbit[] Orbits { get; }
        internal float TotalMass { get; }
        internal float TotalLuminosity { get; }
        internal float LightBalanceRadius { get; }
        internal float HabitableRadius { get; }
        internal float OrbitScaler { get; }
        internal float NominalDysonRadius { get; }
        internal double DysonLumino { get; }
        internal double CriticalRadiusAu { get; }
        internal double StellarEdgeAu { get; }
        internal double PhysicalEdgeAu { get; }
        internal double VisualEdgeAu { get; }
        /// <summary>
        /// These three values stay zero until SetPlanetLimits runs; they are serialized as they
        /// stand.
        /// </summary>
        internal double InnermostOrbitAu { get; private set; }
        internal double InnermostEdgeAu { get; private set; }
        internal double MinimumDysonAu { get; }
        internal double MaximumDysonAu { get; private set; }
        /// <summary>
        /// Orbit evaluator returned by ResolveCentralOrbits; it supplies member positions over time
        /// and measures combined reach.
        /// </summary>
        private readonly MasterDesign.OrbitEvaluator _positions;
        private readonly string _hostLabel;
        /// <summary>
        /// Upper bound on the shell from the combined native energy; in non-galactic geometry it is
        /// positive infinity, so it never limits anything.
        /// </summary>
        private readonly double _energyRadiusAu;
        private const double PlanetAvoidanceAu = 0.055;
        private const double RequiredDysonIntervalAu = 0.025;
        /// <summary>
        /// Example in galactic geometry: MinimumDysonAu 0.1 gives a shell bound of 0.1 + 0.025 +
        /// 0.055 = 0.18 AU, which wins unless the critical radius or stellar edge is larger.
        /// </summary>
        internal double PlanetaryBoundaryAu
        {
            get
            {
                double shell = UsesGalacticGeometry
                    ? MinimumDysonAu + RequiredDysonIntervalAu + PlanetAvoidanceAu : 0d;
                return Math.Max(Math.Max(CriticalRadiusAu, StellarEdgeAu), shell);
            }
        }
        /// <summary>
        /// Clamps the nominal radius into [MinimumDysonAu, MaximumDysonAu]; before SetPlanetLimits
        /// the maximum is still zero and the result is 0.
        /// </summary>
        internal float DefaultDysonRadius
        {
            get { return (float) Math.Min(MaximumDysonAu, Math.Max(MinimumDysonAu, (double) NominalDysonRadius)); }
        }

        /// <summary>
        /// Validates each member against its design star, resolves orbits, then derives combined
        /// quantities. Galactic geometry uses native-field validation, a capped orbit scaler, an
        /// energy-limited shell and extra serialized fields. members[0] is treated as the brightest
        /// star and the scaling reference.
        /// </summary>
        internal CentralMultiStarContract(MasterDesign design, int seed, CentralStarMember[] members,
            bool adaptOrbits = false, string hostLabel = null, bool externalHost = false)
        {
            P2Contract.Require(design != null && design.IsCentral && members != null &&
                members.Length == design.Stars.Length, "central.members", "Provide one frozen stellar record per central member.");
            // A copy of the array, so later changes to the caller's array do not reach Members.
            Members = (CentralStarMember[]) members.Clone();
            UsesGalacticGeometry = design.UsesGalaxyMultiplicity;
            _hostLabel = hostLabel ?? (externalHost ? "outer system" : "birth system");
            // Mass and occupied radius per member feed the orbit resolver, which uses them for the
            // critical radius and stellar edge.
            var masses = new double[members.Length];
            var occupied = new double[members.Length];
            double total = 0, luminosity = 0, innerLight = 0, habitability = 0;
            int energyMilli = 0;
            for (int index = 0; index < members.Length; index++)
            {
                CentralStarMember member = members[index];
                if (UsesGalacticGeometry)
                    ValidateNativeMember(design.Stars[index], member, index, externalHost);
                else
                    ValidateMember(design.Stars[index], member, index);
                masses[index] = member.Mass;
                occupied[index] = member.OccupiedRadiusAu;
                total += member.Mass;
                luminosity += member.Luminosity;
                // Sums of squared radii; a remnant primary in galactic geometry takes the square
                // root of these sums.
                innerLight += (double) member.LightBalanceRadius * member.LightBalanceRadius;
                habitability += (double) member.HabitableRadius * member.HabitableRadius;
                // Sum the per-member rounded kilo-unit values so stars, shell capacity and metadata agree.
                energyMilli = checked(energyMilli + CentralDysonEnergy.ToLuminosityMilli(member.DysonLumino));
            }
            // The design resolves orbits from the seed, masses and envelopes; the same seed and
            // adaptOrbits must be used on load, or the rebuilt periods will differ from the saved
            // ones.
            _positions = design.ResolveCentralOrbits(seed, masses, occupied, out MasterOrbit[] orbits,
                out double critical, out double stellarEdge, adaptOrbits, _hostLabel);
            Orbits = orbits;
            CriticalRadiusAu = critical;
            StellarEdgeAu = stellarEdge;
            // In galactic geometry the physical and visual edges come from the orbit evaluator's
            // reach over per-member radii; otherwise both equal the stellar edge.
            PhysicalEdgeAu = UsesGalacticGeometry
                ? _positions.MeasureReach(Array.ConvertAll(Members, member => member.PhysicalRadiusAu))
                : stellarEdge;
            VisualEdgeAu = UsesGalacticGeometry
                ? _positions.MeasureReach(Array.ConvertAll(Members, member => member.VisualRadiusAu))
                : stellarEdge;
            TotalMass = (float) total;
            TotalLuminosity = (float) luminosity;
            DysonLumino = energyMilli / 1000d;
            CentralStarMember brightest = members[0];
            // The brightest member's native radii are scaled by the square root of the combined luminosity ratio.
            double speedFactor = Math.Sqrt(luminosity / brightest.Luminosity);
            // Example: luminosities 1 and 0.44 give speedFactor sqrt(1.44) = 1.2, so a
            // main-sequence primary's habitable radius 1.0 becomes 1.2. A remnant primary with
            // light-balance radii 0.3 and 0.4 instead gives sqrt(0.09 + 0.16) = 0.5.
            LightBalanceRadius = (float) (UsesGalacticGeometry && brightest.Type >= EStarType.WhiteDwarf
                ? Math.Sqrt(innerLight) : brightest.LightBalanceRadius * speedFactor);
            HabitableRadius = (float) (UsesGalacticGeometry && brightest.Type >= EStarType.WhiteDwarf
                ? Math.Sqrt(habitability) : brightest.HabitableRadius * speedFactor);
            double nativeOrbitScaler = brightest.OrbitScaler * speedFactor;
            // Galactic geometry caps the scaled orbit scaler at 6.
            OrbitScaler = (float) (UsesGalacticGeometry ? Math.Min(6.0, nativeOrbitScaler) : nativeOrbitScaler);
            // Example: Radius 2 gives 3600, below 4000, so the minimum is 0.1 AU unless
            // StellarEdgeAu + 0.01 is larger; a galactic giant's base is first cut to 60%.
            float baseDysonAu = brightest.Radius * 1200f * 1.5f;
            if (UsesGalacticGeometry && brightest.Type == EStarType.GiantStar) baseDysonAu *= 0.6f;
            // Keep 4000 only where it exceeds the native 1.5r base.
            MinimumDysonAu = Math.Max(Math.Max(4000f, baseDysonAu) / 40000d,
                StellarEdgeAu + 0.01);
            // Computed from the same rounded milli sum that DysonLumino reports.
            _energyRadiusAu = UsesGalacticGeometry ? NativeEnergyRadiusLimitAu(energyMilli) : double.PositiveInfinity;
            double requiredShell = MinimumDysonAu + RequiredDysonIntervalAu;
            // Fails when even the smallest shell, minimum radius plus the required 0.025 AU
            // interval, lies beyond what native energy allows.
            P2Contract.Require(requiredShell <= _energyRadiusAu, _hostLabel + " central.dyson",
                string.Format(CultureInfo.InvariantCulture,
                    "The stellar envelope needs a shell outer edge at {0:F4} AU; native energy allows {1:F4} AU. Use a closer hierarchy or a less luminous companion.",
                    requiredShell, _energyRadiusAu));
            // A galaxy-wide companion may raise an otherwise smaller default, bounded by native energy.
            double nativeDyson = brightest.DysonRadius * speedFactor;
            // Example: native 0.12, required 0.125, energy limit 0.5 gives 0.125; a native value
            // above the energy limit is cut to it.
            NominalDysonRadius = (float) (UsesGalacticGeometry
                ? Math.Min(_energyRadiusAu, Math.Max(nativeDyson, requiredShell)) : nativeDyson);
            // Reports values that turned infinite when narrowed from double to float.
            P2Contract.Require(float.IsFinite(TotalMass) && float.IsFinite(TotalLuminosity) &&
                float.IsFinite(OrbitScaler) && float.IsFinite(NominalDysonRadius) &&
                float.IsFinite(LightBalanceRadius) && float.IsFinite(HabitableRadius),
                "central.system", "The combined stellar quantities exceed native precision.");
        }

        /// <summary>
        /// Each int division truncates before the floating steps. Example trace: a quotient of 1000
        /// gives (970 / 238 = 4, / 10 = 0), so 0 * 600 - 300 = -300, a negative radius, and the
        /// minimum keeps that negative result.
        /// </summary>
        internal static double NativeEnergyRadiusLimitAu(int milli)
        {
            // The native radius guard for the combined energy, kept within 8 AU.
            int energyUnitMilli = CentralDysonEnergy.ScaleUnit(1600L, milli);
            double nativeRadius = ((int.MaxValue / energyUnitMilli - 30) / 238 / 10 * 600.0 - 300.0) / 0.525;
            return Math.Min(8.0, nativeRadius * 0.99 / 40000d);
        }

        /// <summary>
        /// Checks a galaxy-wide member by its native fields. The primary need only be a
        /// main-sequence star unless the host is external; companions must match their design star.
        /// Failures name the host label and member index.
        /// </summary>
        private void ValidateNativeMember(MasterStar spec, CentralStarMember member, int index, bool externalHost)
        {
            string path = _hostLabel + " central.members[" + index + "]";
            bool remnant = member.Type >= EStarType.WhiteDwarf;
            // For the primary, an external host accepts any type; a birth-system primary must be
            // main-sequence.
            bool independent = index == 0 ? externalHost || member.Type == EStarType.MainSeqStar : member.Matches(spec);
            // Companions are independent draws.
            P2Contract.Require(member.Seed != int.MinValue && Enum.IsDefined(typeof(EStarType), member.Type) &&
                Enum.IsDefined(typeof(ESpectrType), member.Spectr) && independent &&
                (remnant ? member.Spectr == ESpectrType.X : member.Spectr != ESpectrType.X), path + ".type",
                "The native type or spectrum differs from this stellar design.");
            // Expected disk: 9r for a neutron star, 5r for a black hole and 0 otherwise, compared
            // exactly.
            float diskRadius = member.Type == EStarType.NeutronStar ? member.Radius * 9f :
                member.Type == EStarType.BlackHole ? member.Radius * 5f : 0f;
            // DysonLumino must equal L^0.33 rounded half-to-even at three decimals in float
            // arithmetic. Example: L = 8 gives about 1.98620, stored as 1.986.
            float expectedMilli = (float) Math.Round(
                (float) Math.Pow(member.Luminosity, 0.33f) * 1000f, MidpointRounding.ToEven) / 1000f;
            // Mass in (0, 160], radius in (0, 64] and luminosity in (0, 32], each with an
            // exclusive zero.
            bool seedBounds = InRange(member.Mass, 0f, 160f) && InRange(member.Radius, 0f, 64f) &&
                InRange(member.Luminosity, 0f, 32f) && Positive(member.DysonLumino) &&
                member.DysonLumino == expectedMilli;
            bool collapsed = member.Type == EStarType.NeutronStar || member.Type == EStarType.BlackHole;
            // A black hole's temperature must be exactly 0; neutron stars and black holes must
            // have habitable radius 0.
            bool wrappers = (member.Type == EStarType.BlackHole ? member.Temperature == 0f :
                    InRange(member.Temperature, 0f, 1e8f)) &&
                member.DiskRadius == diskRadius && Positive(member.LightBalanceRadius) &&
                Positive(member.OrbitScaler) && Positive(member.DysonRadius) &&
                float.IsFinite(member.HabitableRadius) && member.HabitableRadius >= 0f &&
                !(collapsed && member.HabitableRadius != 0f);
            // Age in (0, 1.4]: remnants need at least 1 and other stars less than 1; color and
            // level lie in [0, 1].
            bool evolution = InRange(member.Age, 0f, 1.4f) && (remnant ? member.Age >= 1f : member.Age < 1f) &&
                member.Color >= 0f && member.Color <= 1f && member.Level >= 0f && member.Level <= 1f &&
                float.IsFinite(member.ClassFactor) && Positive(member.Lifetime) && Positive(member.ResourceCoef);
            P2Contract.Require(seedBounds && wrappers && evolution, path,
                "The evolved stellar record has invalid native fields.");
        }

        private static bool InRange(float value, float exclusiveMinimum, float inclusiveMaximum)
        {
            // The NaN-false comparisons also reject NaN values.
            return value > exclusiveMinimum && value <= inclusiveMaximum;
        }

        /// <summary>
        /// Checks a member for the non-galactic design: a white-dwarf design needs a white dwarf,
        /// any other needs a main-sequence star. Companions beyond index 0 need spectrum up to F,
        /// and no member may have a disk.
        /// </summary>
        private static void ValidateMember(MasterStar design, CentralStarMember member, int index)
        {
            bool remnant = design.StellarType == MasterStellarType.WhiteDwarf;
            bool earlySpectrum = (int) member.Spectr >= 0 && (int) member.Spectr <= (int) ESpectrType.F;
            // A design spectrum of 0 accepts any value; otherwise the two enum member names must
            // be identical strings.
            bool requested = (int) design.Spectrum == 0 ||
                design.Spectrum.ToString() == member.Spectr.ToString();
            P2Contract.Require(member.Seed != int.MinValue && Enum.IsDefined(typeof(ESpectrType), member.Spectr) &&
                (remnant ? member.Type == EStarType.WhiteDwarf :
                    member.Type == EStarType.MainSeqStar && (index == 0 || earlySpectrum) && requested),
                "central.members[" + index + "].type",
                "The generated type or spectrum differs from the supported design.");
            P2Contract.Require(Positive(member.Mass) && Positive(member.Radius) && Positive(member.Luminosity) &&
                Positive(member.DysonLumino) && Positive(member.Temperature) &&
                Positive(member.LightBalanceRadius) && Positive(member.OrbitScaler) &&
                Positive(member.DysonRadius) && float.IsFinite(member.HabitableRadius) &&
                member.HabitableRadius >= 0f &&
                float.IsFinite(member.DiskRadius) && member.DiskRadius == 0f && float.IsFinite(member.Age) &&
                float.IsFinite(member.Color) && float.IsFinite(member.Level), "central.members[" + index + "]",
                "Invalid native stellar quantities or an unsupported disk.");
        }

        /// <summary>
        /// Rejects zero, negatives, NaN and infinities.
        /// </summary>
        private static bool Positive(float value)
        {
            return value > 0f && float.IsFinite(value);
        }

        /// <summary>
        /// Must run after construction, since it sets the shell maximum. The orbit must reach the
        /// critical radius, and the inner edge must stay at or inside the orbit and strictly
        /// outside the stellar edge.
        /// </summary>
        internal void SetPlanetLimits(double orbitAu, double innerEdgeAu)
        {
            P2Contract.Require(double.IsFinite(orbitAu) && double.IsFinite(innerEdgeAu) &&
                orbitAu >= innerEdgeAu && orbitAu >= CriticalRadiusAu && innerEdgeAu > StellarEdgeAu,
                "central.innermostOrbitAu", "The first planet does not clear the central stars and the critical orbit.");
            InnermostOrbitAu = orbitAu;
            InnermostEdgeAu = innerEdgeAu;
            // Example: nominal 0.3, inner edge 0.4, orbit 0.5 give min(0.6, 0.4, 0.445) = 0.4 AU;
            // with a minimum of 0.1 the interval is 0.3, above the required 0.025.
            MaximumDysonAu = Math.Min(_energyRadiusAu, Math.Min(NominalDysonRadius * 2.0,
                Math.Min(innerEdgeAu, orbitAu - PlanetAvoidanceAu)));
            P2Contract.Require(MaximumDysonAu - MinimumDysonAu >= RequiredDysonIntervalAu, UsesGalacticGeometry
                ? _hostLabel + " central.dyson" : "central.dyson",
                "No usable Dyson interval. Decrease the stellar separation or move the inside planet outward.");
        }

        /// <summary>
        /// Divides the tick count by 60 before passing it to the evaluator; the destination should
        /// hold one vector per member.
        /// </summary>
        internal void WritePositions(long tick, Span<MasterVector> destination)
        {
            _positions.WritePositions(tick / 60d, destination);
        }

        /// <summary>
        /// Allocates one vector per member and fills it through WritePositions.
        /// </summary>
        internal MasterVector[] PositionsAt(long tick)
        {
            var result = new MasterVector[Members.Length];
            WritePositions(tick, result);
            return result;
        }

        /// <summary>
        /// Sets the limits from the first planet of a frozen star record.
        /// </summary>
        internal void SetPlanetLimits(StarContract birth)
        {
            SetPlanetLimits(ReadInnermostPlanetLimits(birth, out double edge), edge);
        }

        /// <summary>
        /// Exact equality: limits read from the frozen bodies must match the stored ones bit for
        /// bit.
        /// </summary>
        internal void ValidatePlanetLimits(StarContract birth)
        {
            double edge;
            double orbit = ReadInnermostPlanetLimits(birth, out edge);
            P2Contract.Require(orbit == InnermostOrbitAu && edge == InnermostEdgeAu, "central.innermostOrbitAu",
                "The Dyson boundary does not match the first frozen planetary orbit.");
        }

        /// <summary>
        /// Walks bodies in order: the first non-moon sets the orbit, and moons whose parent index
        /// is 0 widen the reach. Moons with parent index 0 listed before that planet count too.
        /// Without any planet, orbit and edge both stay 0.
        /// </summary>
        private static double ReadInnermostPlanetLimits(StarContract birth, out double edge)
        {
            double orbit = 0, maximumEdge = 0;
            foreach (BodyContract body in birth.Bodies)
            {
                if (!body.IsMoon)
                {
                    // A second planet ends the scan, so later bodies never count.
                    if (orbit != 0) break;
                    orbit = body.OrbitRadiusAu;
                    maximumEdge = body.ActualRadius / 40000d;
                }
                else if (body.ParentIndex == 0)
                {
                    // A moon's reach is its orbit radius plus its own radius, compared with the
                    // planet radius and other moons.
                    maximumEdge = Math.Max(maximumEdge, body.OrbitRadiusAu +
                        body.ActualRadius / 40000d);
                }
            }
            // Example: orbit 0.5 AU, planet radius 400 (0.01 AU), moon at 0.02 with radius 80
            // (0.002): reach 0.022, edge 0.478 AU.
            edge = orbit - maximumEdge;
            return orbit;
        }

        /// <summary>
        /// Field order and set are fixed; FromJson compares its own output with saved text, so any
        /// change here alters which saved files load.
        /// </summary>
        internal JsonValue ToJson()
        {
            JsonValue members = JsonValue.Array();
            foreach (CentralStarMember member in Members) members.Items.Add(member.ToJson(UsesGalacticGeometry));
            JsonValue periods = JsonValue.Array();
            foreach (MasterOrbit orbit in Orbits) periods.Items.Add(JsonValue.Number(orbit.PeriodSeconds));
            JsonValue result = JsonValue.Object()
                .Add("version", JsonValue.String(UsesGalacticGeometry ? GalacticVersion : Version))
                .Add("members", members).Add("periods", periods)
                .Add("totalMass", JsonValue.Number(TotalMass))
                .Add("totalLuminosity", JsonValue.Number(TotalLuminosity))
                .Add("lightBalanceRadius", JsonValue.Number(LightBalanceRadius))
                .Add("habitableRadius", JsonValue.Number(HabitableRadius))
                .Add("orbitScaler", JsonValue.Number(OrbitScaler))
                .Add("nominalDysonRadius", JsonValue.Number(NominalDysonRadius))
                .Add("dysonLumino", JsonValue.Number(DysonLumino))
                .Add("criticalRadiusAu", JsonValue.Number(CriticalRadiusAu))
                .Add("stellarEdgeAu", JsonValue.Number(StellarEdgeAu))
                .Add("innermostOrbitAu", JsonValue.Number(InnermostOrbitAu))
                .Add("innermostEdgeAu", JsonValue.Number(InnermostEdgeAu))
                .Add("minimumDysonAu", JsonValue.Number(MinimumDysonAu))
                .Add("maximumDysonAu", JsonValue.Number(MaximumDysonAu));
            // Separations and the physical and visual edges appear only in the galactic form.
            if (UsesGalacticGeometry)
            {
                JsonValue rawSeparations = JsonValue.Array();
                foreach (MasterOrbit orbit in Orbits)
                    rawSeparations.Items.Add(JsonValue.Number(orbit.SeparationAu));
                result.Add("separations", rawSeparations)
                    .Add("physicalEdgeAu", JsonValue.Number(PhysicalEdgeAu))
                    .Add("visualEdgeAu", JsonValue.Number(VisualEdgeAu));
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the model from the saved members and limits rather than trusting saved derived
        /// values. Any derived field, period, order or extra key that differs from the rebuilt
        /// output fails the final text comparison.
        /// </summary>
        internal static CentralMultiStarContract FromJson(JsonValue doc, MasterDesign design, int seed,
            bool adaptOrbits = false, string hostLabel = null, bool externalHost = false)
        {
            string expectedVersion = design.UsesGalaxyMultiplicity ? GalacticVersion : Version;
            P2Contract.Require(doc.Get("version").AsString() == expectedVersion,
                "central.version", "Unsupported central system revision.");
            List<JsonValue> rows = doc.Get("members").AsArray();
            P2Contract.Require(rows.Count == design.Stars.Length, "central.members", "The member count differs from the design.");
            var members = new CentralStarMember[rows.Count];
            for (int index = 0; index < rows.Count; index++) members[index] =
                CentralStarMember.FromJson(rows[index], design.UsesGalaxyMultiplicity);
            var result = new CentralMultiStarContract(design, seed, members, adaptOrbits, hostLabel, externalHost);
            // Restores planet limits from the saved values, so MaximumDysonAu and the interval
            // check run again.
            result.SetPlanetLimits(doc.Get("innermostOrbitAu").AsDouble(), doc.Get("innermostEdgeAu").AsDouble());
            // Re-serializing exposes any drift from the validated model.
            P2Contract.Require(result.ToJson().ToJson(false) == doc.ToJson(false), "central",
                "The frozen central quantities differ from the validated model.");
            return result;
        }
    }

    /// <summary>
    /// Holds one system record per native host in host order, with the galaxy-wide maximum
    /// multiplicity and rule version.
    /// </summary>
    internal sealed class GalacticCentralContract
    {
        internal GalacticCentralContract(int maximum, int systemCount, bool coeval = false)
        {
            Maximum = maximum;
            Systems = new GalacticSystemContract[systemCount];
            // The coeval flag selects the second rule version; Validate and FromJson tie it to
            // UsesAstrophysicalRules.
            Version = coeval ? "titanworlds-multiplicity-2" : "titanworlds-multiplicity-1";
        }
        internal int Maximum { get; }
        internal string Version { get; }
        internal GalacticSystemContract[] Systems { get; }
        /// <summary>
        /// Null while slot 0 is empty or when the first system has no central contract.
        /// </summary>
        internal CentralMultiStarContract BirthSystem
        {
            get { return Systems[0]?.Central; }
        }
        /// <summary>
        /// counts[k] holds the number of systems with k + 1 members; member counts must lie from 1
        /// to 4 and every slot must be filled, or the loop throws.
        /// </summary>
        internal (int[] Counts, int Total) CountMembers()
        {
            int[] counts = new int[4];
            int total = 0;
            foreach (GalacticSystemContract system in Systems) { counts[system.Count - 1]++; total += system.Count; }
            return (counts, total);
        }
        /// <summary>
        /// Host IDs are one-based; an ID inside the census whose slot is unfilled returns null.
        /// </summary>
        internal GalacticSystemContract ForHost(int hostId)
        {
            P2Contract.Require(hostId > 0 && hostId <= Systems.Length, "galactic.hostId",
                "The physical host is outside the frozen system census.");
            return Systems[hostId - 1];
        }
        /// <summary>
        /// ForHost both range-checks the ID and rejects a second row for the same host.
        /// </summary>
        internal void Add(GalacticSystemContract row)
        {
            P2Contract.Require(ForHost(row.HostId) == null, row.Path, "Duplicate physical host.");
            Systems[row.HostId - 1] = row;
        }
        /// <summary>
        /// Checks rule version, maximum and census length against the world. Each slot must hold
        /// its own host with the native seed, a valid draw and, under astrophysical rules, matching
        /// evolution.
        /// </summary>
        internal void Validate(P2Contract world)
        {
            P2Contract.Require(Version == (world.UsesAstrophysicalRules ?
                    "titanworlds-multiplicity-2" : "titanworlds-multiplicity-1"),
                "galactic.version", "The multiplicity rule differs from the world generator.");
            P2Contract.Require(Maximum == world.Master.Stars.Length && Systems.Length == world.Stars.Length,
                "galactic.systems", "The census must cover each native host with the selected maximum.");
            for (int index = 0; index < Systems.Length; index++)
            {
                GalacticSystemContract row = Systems[index];
                P2Contract.Require(row != null && row.HostId == index + 1 && row.NativeSeed == world.Stars[index].Seed,
                    "galactic.systems[" + index + "]", "The physical host record is missing, duplicated or in the wrong slot.");
                // Repeats the row's draw check with the world seed and maximum.
                row.CheckDraw(world.Input.Seed, Maximum);
                if (world.UsesAstrophysicalRules) P2Contract.Require(
                    row.Evolution == world.Stars[index].Evolution, row.Path + ".evolution",
                    "Frozen resource evolution must match A and all central companions.");
                // Only rows with a central system check planet limits against their host's frozen
                // bodies.
                row.Central?.ValidatePlanetLimits(world.Stars[index]);
            }
        }
        internal JsonValue ToJson()
        {
            JsonValue systems = JsonValue.Array();
            foreach (GalacticSystemContract row in Systems) systems.Items.Add(row.ToJson());
            return JsonValue.Object().Add("version", JsonValue.String(Version))
                .Add("maximum", JsonValue.Number(Maximum)).Add("systems", systems);
        }
        /// <summary>
        /// Accepts 1 to 80 systems, each matching a native host.
        /// </summary>
        internal static GalacticCentralContract FromJson(JsonValue doc, P2Contract world)
        {
            string expectedVersion = world.UsesAstrophysicalRules ?
                "titanworlds-multiplicity-2" : "titanworlds-multiplicity-1";
            P2Contract.Require(doc.Get("version").AsString() == expectedVersion,
                "galactic.version", "Unknown galaxy-wide multiplicity rule.");
            int maximum = doc.Get("maximum").AsInt();
            List<JsonValue> systems = doc.Get("systems").AsArray();
            P2Contract.Require(maximum == world.Master.Stars.Length && systems.Count == world.Stars.Length &&
                systems.Count >= 1 && systems.Count <= 80,
                "galactic.systems", "The census is incomplete or exceeds the number of physical hosts.");
            var result = new GalacticCentralContract(maximum, systems.Count, world.UsesAstrophysicalRules);
            // Rows are placed by host ID, so a duplicate fails in Add.
            foreach (JsonValue system in systems) result.Add(GalacticSystemContract.FromJson(system, world));
            // Text comparison rejects rows saved out of host order, missing fields or extra
            // fields.
            P2Contract.Require(result.ToJson().ToJson(false) == doc.ToJson(false), "galactic",
                "The census must use native host order with the canonical fields.");
            return result;
        }
    }
}
