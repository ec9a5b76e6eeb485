// Stand-in for the game's galaxy data types (Assembly-CSharp); not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum EStarType { MainSeqStar, GiantStar, WhiteDwarf, NeutronStar, BlackHole }
public enum ESpectrType { M, K, G, F, A, B, O, X }
public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }
[Flags]
public enum EPlanetSingularity { None = 0, TidalLocked = 1, TidalLocked2 = 2, TidalLocked4 = 4 }
public enum EVeinType { None, Iron, Copper, Silicium, Titanium, Stone, Coal, Oil, Fireice, Diamond, Fractal, Crysrub, Grat, Bamboo, Mag, Max }
public enum EAstroType { None, Star, Planet }
public enum EThemeDistribute { Default, Birth, Interstellar, Rare }

public struct VectorLF3
{
    public double x;
    public double y;
    public double z;
}

public struct VeinData { }
public struct AstroData { }
public class AstroOrbitData { }

public class GameMain : MonoBehaviour { }
public class GameData { }
public class GalaxyData { }
public class StarData
{
    public int id;
    public int index;
    public int seed;
    public string name = "";
    public GalaxyData galaxy;
    public VectorLF3 uPosition;
    public EStarType type;
    public ESpectrType spectr;
    public float mass;
    public float radius;
    public float luminosity;
    public float temperature;
    public float color;
    public float age;
    public float lifetime;
    public int level;
    public float acdiskRadius;
    public float lightBalanceRadius;
    public float habitableRadius;
    public float orbitScaler;
    public float dysonRadius;
    public float dysonLumino;
    public float classFactor;
    public float resourceCoef;
    public float safetyFactor;
    public int planetCount;
    public PlanetData[] planets = new PlanetData[0];
    public int astroId => id * 100;
}
public class PlanetData { }
public class PlanetRawData { }
public class PlanetAuxData { }
public class GameDesc
{
    public int galaxyAlgo;
    public int galaxySeed;
    public int starCount;
    public float resourceMultiplier = 1f;
    public int playerProto;
    public bool isPeaceMode;
    public bool isSandboxMode;
    public int[] savedThemeIds;
    public CombatSettings combatSettings;
}
public static class UniverseGen { }
public static class StarGen { }
public static class PlanetGen { }
public class DotNet35Random { }
public class SimplexNoise { }
public class GameSave { }
public static class GameConfig
{
    /// <summary>Stand-in: the game build this stand-in plays; a host may set another.</summary>
    public static Version gameVersion = new Version(0, 10, 33, 27026);
}

public struct Version
{
    public int Major;
    public int Minor;
    public int Release;
    public int Build;

    public Version(int major, int minor, int release, int build)
    {
        Major = major;
        Minor = minor;
        Release = release;
        Build = build;
    }

    public string ToFullString() => Major + "." + Minor + "." + Release + "." + Build;

    public override string ToString() => ToFullString();
}
public class Configs { }
public static class LDB { }
public class PrefabDesc { }
public class Proto { }
public class ThemeProto : Proto { }
public class VeinProto : Proto { }
public static class Localization { }
public class DSPGame { }
public class GameHistoryData { }
public class SpaceSector { }
public class HashSystem { }
public static class PlanetModelingManager { }
public struct CombatSettings { }

public abstract class PlanetAlgorithm { }
public class PlanetAlgorithm0 : PlanetAlgorithm { }
public class PlanetAlgorithm1 : PlanetAlgorithm { }
public class PlanetAlgorithm2 : PlanetAlgorithm { }
public class PlanetAlgorithm3 : PlanetAlgorithm { }
public class PlanetAlgorithm4 : PlanetAlgorithm { }
public class PlanetAlgorithm5 : PlanetAlgorithm { }
public class PlanetAlgorithm6 : PlanetAlgorithm { }
public class PlanetAlgorithm7 : PlanetAlgorithm { }
public class PlanetAlgorithm8 : PlanetAlgorithm { }
public class PlanetAlgorithm9 : PlanetAlgorithm { }
public class PlanetAlgorithm10 : PlanetAlgorithm { }
public class PlanetAlgorithm11 : PlanetAlgorithm { }
public class PlanetAlgorithm12 : PlanetAlgorithm { }
public class PlanetAlgorithm13 : PlanetAlgorithm { }
public class PlanetAlgorithm14 : PlanetAlgorithm { }
