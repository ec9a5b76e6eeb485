/*
 * Holds plain data records of a generated galaxy: its inputs, stars and planets, plus the master
 * design parts for stars and orbits. GalaxySnapshot ties them together. Public fields carry the
 * captured values, and internal fields carry generation state used only inside the add-on.
 * MasterStar and MasterOrbit can be cloned so edits to a copy leave the source unchanged, and
 * MasterVector converts positions between AU and universe units around an origin.
 */
using System;
using TitanWorlds.Diagnostics;
using TitanWorlds.Generation;

namespace TitanWorlds.Models
{
    public sealed class GalaxySnapshot
    {
        /// <summary>
        /// Starts at 1 for every newly created snapshot.
        /// </summary>
        public int SchemaVersion = 1;
        public GenerationInput Input;
        public int StarCount;
        public int BirthStarId;
        public int BirthPlanetId;
        public StarSnapshot[] Stars;
        public bool VirtualAnchor;
        /// <summary>
        /// These internal fields carry generation state alongside the captured public data.
        /// </summary>
        internal MasterDesign Master;
        internal CentralMultiStarContract Central;
        internal GalacticCentralContract Galactic;
        internal bool Expanded;
        internal bool UsesNaturalLayout;
        internal StarContract[] AstrophysicalSystems;
        internal string MasterStartBlockReason;
    }

    /// <summary>
    /// Keeps requested and effective theme ids apart, so the ids asked for and the ids used are
    /// both recorded.
    /// </summary>
    public sealed class GenerationInput
    {
        public int AlgorithmVersion;
        public int Seed;
        public int RequestedStarCount;
        public double ResourceMultiplier;
        public int[] RequestedThemeIds;
        public int[] EffectiveThemeIds;
        public string CreationVersion;
        public int StarNameLcid;
        public int PlayerProto;
        public bool IsPeaceMode;
        public bool IsSandboxMode;
        public CombatSnapshot Combat;
    }

    public sealed class CombatSnapshot
    {
        public double Aggressiveness;
        public double InitialLevel;
        public double InitialGrowth;
        public double InitialColonize;
        public double MaxDensity;
        public double GrowthSpeedFactor;
        public double PowerThreatFactor;
        public double BattleThreatFactor;
        public double BattleExpFactor;
    }

    /// <summary>
    /// Type and SpectralType are held as text. The Astro and GraphNode fields have Present flags
    /// that say whether the matching record existed when captured.
    /// </summary>
    public sealed class StarSnapshot
    {
        public int Id;
        public int Index;
        public int Seed;
        public bool GalaxyBackReferenceValid;
        public string Type;
        public string SpectralType;
        public double X;
        public double Y;
        public double Z;
        public double Mass;
        public double Lifetime;
        public double Age;
        public double Temperature;
        public double Luminosity;
        public double Radius;
        public double HabitableRadius;
        public double LightBalanceRadius;
        public double DysonRadius;
        public double OrbitScaler;
        public double ResourceCoefficient;
        public double SafetyFactor;
        public int InitialHiveCount;
        public int MaxHiveCount;
        public int PlanetCount;
        public int AstroId;
        public bool AstroPresent;
        public int AstroRecordId;
        public string AstroType;
        public int AstroParentId;
        public double AstroRadius;
        public bool GraphNodePresent;
        public int GraphNodeIndex;
        public double GraphNodeX;
        public double GraphNodeY;
        public double GraphNodeZ;
        /// <summary>
        /// Holds the snapshots of the planets that belong to this star.
        /// </summary>
        public PlanetSnapshot[] Planets;
    }

    /// <summary>
    /// The back-reference flags record whether each planet's links to its host star, galaxy and
    /// parent planet were consistent when captured.
    /// </summary>
    public sealed class PlanetSnapshot
    {
        public int Id;
        public int Index;
        public int Seed;
        public int InfoSeed;
        public int HostStarId;
        public int ParentPlanetId;
        public int Number;
        public int OrbitAround;
        public int OrbitIndex;
        public string Type;
        public string Singularity;
        public int Theme;
        public int AlgorithmId;
        public int Style;
        public int Precision;
        public int Segment;
        public bool ThemeResolvable;
        public double Radius;
        public double Scale;
        public double RealRadius;
        public double SunDistance;
        public double OrbitRadius;
        public double OrbitInclination;
        public double OrbitLongitude;
        public double OrbitalPeriod;
        public double OrbitPhase;
        public double Obliquity;
        public double RotationPeriod;
        public double RotationPhase;
        public double ModX;
        public double ModY;
        public double WindStrength;
        public double Luminosity;
        public double WaterHeight;
        public double GasTotalHeat;
        public int WaterItemId;
        /// <summary>
        /// GasItems, GasSpeeds and GasHeatValues are kept as separate parallel arrays.
        /// </summary>
        public int[] GasItems;
        public double[] GasSpeeds;
        public double[] GasHeatValues;
        public bool HostStarBackReferenceValid;
        public bool GalaxyBackReferenceValid;
        public bool ParentPlanetReferenceNull;
        public bool ParentPlanetBackReferenceValid;
        public bool AstroPresent;
        public int AstroRecordId;
        public string AstroType;
        public int AstroParentId;
        public double AstroRadius;
    }

    public sealed class MasterStar
    {
        public int Id;
        public MasterSpectrum Spectrum;
        public MasterStellarType StellarType;
        /// <summary>
        /// Defaults to 1.0 so a star built without setting it carries unit weight.
        /// </summary>
        public double MassWeight = 1.0;

        public P2Profile Layout = P2Profile.CreateDefault();

        /// <summary>
        /// MemberwiseClone copies the reference to Layout, so Layout is cloned separately to keep
        /// the copy's layout independent. A null Layout stays null.
        /// </summary>
        internal MasterStar Clone()
        {
            MasterStar copy = (MasterStar)MemberwiseClone();
            copy.Layout = Layout != null ? Layout.Clone() : null;
            return copy;
        }
    }

    public sealed class MasterOrbit
    {
        public int Id;
        public int LeftId;
        public int RightId;
        public double SeparationAu;
        public double PeriodSeconds;
        public double InclinationDegrees;
        public double PhaseDegrees;
        /// <summary>
        /// Defaults to 1.0 so an orbit built without setting it keeps its period unscaled.
        /// </summary>
        public double PeriodMultiplier = 1.0;

        /// <summary>
        /// A shallow copy is a full copy here because every field is a value type.
        /// </summary>
        internal MasterOrbit Clone() { return (MasterOrbit)MemberwiseClone(); }
    }

    public readonly struct MasterVector
    {
        private const double UniversalUnitsPerAu = 40000.0;

        public MasterVector(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// Euclidean length, so (3, 4, 0) gives 5.
        /// </summary>
        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        /// <summary>
        /// Scales AU to universe units and then offsets by the origin. For example, (1, 0, 0) AU
        /// around origin (100, 0, 0) gives (40100, 0, 0).
        /// </summary>
        public MasterVector FromAuRelativeTo(MasterVector universeOrigin)
        {
            return universeOrigin + this * UniversalUnitsPerAu;
        }

        /// <summary>
        /// The inverse of FromAuRelativeTo: (40100, 0, 0) around origin (100, 0, 0) gives back (1,
        /// 0, 0) AU.
        /// </summary>
        public MasterVector ToAuRelativeTo(MasterVector universeOrigin)
        {
            return (this - universeOrigin) * (1.0 / UniversalUnitsPerAu);
        }

        public static MasterVector operator +(MasterVector left, MasterVector right)
        {
            return new MasterVector(
                left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }

        public static MasterVector operator -(MasterVector left, MasterVector right)
        {
            return new MasterVector(
                left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        }

        public static MasterVector operator *(MasterVector vector, double scale)
        {
            return new MasterVector(vector.X * scale, vector.Y * scale, vector.Z * scale);
        }
    }
}
