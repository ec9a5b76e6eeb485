// Stand-in for the game's galaxy data types (Assembly-CSharp); not the game's code.
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a seeded model of a galaxy and its planets and keeps it loaded, saved and reloaded. The
/// generator draws star positions from one seeded random sequence, then gives each star its planets
/// and each planet its orbit and theme from their own seeds. The star and planet records share one
/// table, where a star's slot is its id times 100 and a planet's slot is that plus its number. A
/// save holds a marker string and the game descriptor, and loading rebuilds the galaxy from that
/// descriptor instead of reading it back.
/// </summary>
public enum EStarType { MainSeqStar, GiantStar, WhiteDwarf, NeutronStar, BlackHole }
public enum ESpectrType { M, K, G, F, A, B, O, X }
public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }
[Flags]
public enum EPlanetSingularity { None = 0, TidalLocked = 1, TidalLocked2 = 2, TidalLocked4 = 4, LaySide = 8, ClockwiseRotate = 16, MultipleSatellites = 32 }
public enum EVeinType { None, Iron, Copper, Silicium, Titanium, Stone, Coal, Oil, Fireice, Diamond, Fractal, Crysrub, Grat, Bamboo, Mag, Max }
public enum EAstroType { None, Star, Planet }
public enum EThemeDistribute { Default, Birth, Interstellar, Rare }

public struct VectorLF3
{
    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static VectorLF3 zero => new VectorLF3(0, 0, 0);
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public VectorLF3 normalized { get { double m = magnitude; return m > 1e-300 ? new VectorLF3(x / m, y / m, z / m) : zero; } }
    public static double Dot(VectorLF3 a, VectorLF3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator -(VectorLF3 a) => new VectorLF3(-a.x, -a.y, -a.z);
    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public static VectorLF3 operator *(double d, VectorLF3 a) => a * d;
    public static VectorLF3 operator /(VectorLF3 a, double d) => new VectorLF3(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(VectorLF3 a, VectorLF3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(VectorLF3 a, VectorLF3 b) => !(a == b);
    public override bool Equals(object obj) => obj is VectorLF3 v && v == this;
    public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() * 31 ^ z.GetHashCode() * 17;
    public static implicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static explicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public double x;
    public double y;
    public double z;
}

public struct VeinData
{
    public int id;
    public EVeinType type;
    public short modelIndex;
    public short groupIndex;
    public int amount;
    public int productId;
    public Vector3 pos;
    public int minerCount;
    public int minerId0;
    public int minerId1;
    public int minerId2;
    public int minerId3;
    public int colliderId;
    public int hashAddress;
    public int minerBaseModelId;
    public int minerCircleModelId0;
    public int minerCircleModelId1;
    public int minerCircleModelId2;
    public int minerCircleModelId3;
}
public struct AstroData
{
    public void VelocityU(ref Vector3 localPos, ref Vector3 uVel) { uVel = (Vector3)(uPosNext - uPos) * 60f; }
    public int id;
    public EAstroType type;
    public int parentId;
    public float uRadius;
    public VectorLF3 uPos;
    public VectorLF3 uPosNext;
    public Quaternion uRot;
    public Quaternion uRotNext;
}
public class AstroOrbitData
{
    public float orbitRadius;
    public float orbitInclination;
    public float orbitLongitude;
    public double orbitalPeriod;
    public float orbitPhase;
    public VectorLF3 orbitNormal;
    public Quaternion orbitRotation;
}

public class GameMain : MonoBehaviour
{
    public static GameData data;
    public static long gameTick;
    public static bool isRunning;
    public static bool sandboxToolsEnabled;
    public static GalaxyData galaxy => data?.galaxy;
    public static GameHistoryData history => data?.history;
    public static PlanetData localPlanet => data?.localPlanet;
    public static StarData localStar => data?.localStar;
    public static Player mainPlayer => data?.mainPlayer;
    public static UniverseSimulator universeSimulator;
    /// <summary>Stand-in: the universe simulator of the current game, made from its galaxy.</summary>
    public static void CreateUniverseSimulator(GalaxyData galaxy)
    {
        universeSimulator = new GameObject("Universe").AddComponent<UniverseSimulator>();
        universeSimulator.galaxyData = galaxy;
        // Stand-in: a star prefab with its sun light as a child, and one simulator made from it per star.
        StarSimulator prefab = new GameObject("Star prefab").AddComponent<StarSimulator>();
        prefab.sunLight = new GameObject("Sun light").AddComponent<Light>();
        prefab.sunLight.transform.SetParent(prefab.transform, false);
        prefab.gameObject.SetActive(false);
        universeSimulator.starPrefab = prefab;
        universeSimulator.starSimulators = new StarSimulator[galaxy.starCount];
        for (int i = 0; i < galaxy.starCount; i++)
        {
            StarSimulator star = Instantiate(prefab, universeSimulator.transform);
            star.universeSimulator = universeSimulator;
            star.sunLight = star.GetComponentInChildren<Light>(true);
            star.SetStarData(galaxy.stars[i]);
            star.gameObject.SetActive(true);
            universeSimulator.starSimulators[i] = star;
        }
    }
    private void OnDestroy()
    {
        if (mainPlayer != null && mainPlayer.controller != null)
            mainPlayer.controller.player = null;
    }
}
public class GameData
{
    public GameDesc gameDesc;
    public GalaxyData galaxy;
    public GameHistoryData history;
    public PlanetData localPlanet { get; set; }
    public StarData localStar;
    public Player mainPlayer;
    public bool guideRunning;
    public bool disableController;
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public DysonSphere[] dysonSpheres = new DysonSphere[0];
    public bool NewGame(GameDesc _gameDesc)
    {
        gameDesc = _gameDesc;
        galaxy = UniverseGen.CreateGalaxy(_gameDesc);
        // Stand-in: one Dyson sphere slot per star.
        if (galaxy != null) dysonSpheres = new DysonSphere[galaxy.starCount];
        return galaxy != null;
    }
    public void Export(BinaryWriter w) { gameDesc.Export(w); }
    /// <summary>Stand-in: the planet's factory, made on first use in the next free slot.</summary>
    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        if (planet.factory != null) return planet.factory;
        if (factoryCount >= factories.Length) Array.Resize(ref factories, Math.Max(4, factories.Length * 2));
        var factory = new PlanetFactory { planet = planet, index = factoryCount };
        factories[factoryCount++] = factory;
        planet.factory = factory;
        planet.factoryIndex = factory.index;
        return factory;
    }
    public void Destroy()
    {
        if (history != null) history.UnregEvents();
        galaxy?.Free();
        galaxy = null;
    }
    public void Import(BinaryReader r)
    {
        gameDesc = new GameDesc();
        gameDesc.Import(r);
        galaxy = UniverseGen.CreateGalaxy(gameDesc);
        if (galaxy != null) dysonSpheres = new DysonSphere[galaxy.starCount];
    }
    /// <summary>Stand-in: the star nearest the player and, within it, the nearest planet.</summary>
    public void GetNearestStarPlanet(ref StarData nearestStar, ref PlanetData nearestPlanet)
    {
        nearestStar = localStar;
        nearestPlanet = localPlanet;
    }
    public DysonSphere CreateDysonSphere(int starIndex)
    {
        var sphere = new DysonSphere();
        sphere.Init(this, galaxy.stars[starIndex]);
        return dysonSpheres[starIndex] = sphere;
    }
}
public class GalaxyData
{
    public int seed;
    public int starCount;
    public StarData[] stars;
    public int birthStarId;
    public int birthPlanetId;
    public AstroData[] astrosData;
    public StarGraphNode[] graphNodes;
    public StarData StarById(int starId) { int i = starId - 1; return stars != null && i >= 0 && i < stars.Length ? stars[i] : null; }
    public PlanetData PlanetById(int planetId)
    {
        StarData star = StarById(planetId / 100);
        int i = planetId % 100 - 1;
        return star != null && i >= 0 && i < star.planets.Length ? star.planets[i] : null;
    }
    /// <summary>Stand-in: each planet's pose on its orbit, now and one tick on, around its star (a moon around its planet), kept in its astro record.</summary>
    public void UpdatePoses(double time)
    {
        for (int i = 0; stars != null && i < starCount; i++)
            foreach (PlanetData planet in stars[i].planets)
            {
                PlanetData parent = planet.orbitAroundPlanet;
                planet.uPosition = planet.OrbitPosition(time, parent != null ? parent.uPosition : stars[i].uPosition);
                planet.uPositionNext = planet.OrbitPosition(time + 1.0 / 60.0, parent != null ? parent.uPositionNext : stars[i].uPosition);
                astrosData[planet.id].uPos = planet.uPosition;
                astrosData[planet.id].uPosNext = planet.uPositionNext;
            }
    }
    public void GameTick(GameData data, long gameTick, long frame) { UpdatePoses(gameTick / 60.0); }
    public void Free() { stars = null; astrosData = null; graphNodes = null; }
}
public class StarData
{
    public string overrideName = "";
    public string displayName => string.IsNullOrEmpty(overrideName) ? name : overrideName;
    public VectorLF3 position;
    public float physicsRadius => radius * 1200f;
    public float viewRadius => radius * 800f;
    public string typeString => type == EStarType.MainSeqStar ? spectr + "-type star" : type.ToString();
    public float asterBelt1OrbitIndex;
    public float asterBelt1Radius;
    public float asterBelt2OrbitIndex;
    public float asterBelt2Radius;
    public AstroOrbitData[] hiveAstroOrbits;
    public int initialHiveCount;
    public int maxHiveCount;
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
    public float level;
    public float acdiskRadius;
    public float lightBalanceRadius;
    public float habitableRadius;
    public float orbitScaler;
    public float dysonRadius;
    public float dysonLumino => (float)Math.Round(Math.Pow(luminosity, 0.33) * 1000.0) / 1000f;
    public float classFactor;
    public float resourceCoef;
    public float safetyFactor;
    public int planetCount;
    public PlanetData[] planets = new PlanetData[0];
    public int astroId => id * 100;
}
public class PlanetData
{
    public float reformOverlayDiameter;
    public int raisedVertexCount;
    public bool modeled;
    public float[] meshHeights;
    /// <summary>Stand-in: a vertex's mesh height is its terrain height plus its foundation plane.</summary>
    private void UpdateDirtyMeshVertices(int index)
    {
        if (meshHeights == null || meshHeights.Length != data.dataLength) meshHeights = new float[data.dataLength];
        meshHeights[index] = data.heightData[index] * 0.01f + data.GetModPlane(index) * 1.3333333f;
    }
    public void RefreshVertex(int index) => UpdateDirtyMeshVertices(index);
    /// <summary>Stand-in: the position on its orbit at a time, in universe space.</summary>
    public void PredictUPose(double time, ref VectorLF3 uPos, ref Quaternion uRot)
    {
        uPos = OrbitPosition(time, orbitAroundPlanet != null ? orbitAroundPlanet.uPosition : star != null ? star.uPosition : VectorLF3.zero);
        uRot = Quaternion.identity;
    }
    /// <summary>Stand-in: the point of its orbit at a time around a centre.</summary>
    internal VectorLF3 OrbitPosition(double time, VectorLF3 center)
    {
        double angle = orbitalPeriod > 0 ? time / orbitalPeriod * 2.0 * Math.PI + orbitPhase * Math.PI / 180.0 : 0.0;
        return center + new VectorLF3(Math.Cos(angle) * orbitRadius * 40000.0, 0.0, Math.Sin(angle) * orbitRadius * 40000.0);
    }
    public AmbientDesc ambientDesc;
    public PlanetPhysics physics;
    public Vector3 runtimeLocalSunDirection;
    public bool scanned;
    public string typeString = "";
    public int id;
    public int index;
    public int seed;
    public int infoSeed;
    public int number;
    public int orbitAround;
    public int orbitIndex;
    public int theme;
    public int algoId;
    public int style;
    public string name = "";
    public string overrideName = "";
    public string displayName => string.IsNullOrEmpty(overrideName) ? name : overrideName;
    public GalaxyData galaxy;
    public StarData star;
    public PlanetData orbitAroundPlanet;
    public EPlanetType type;
    public EPlanetSingularity singularity;
    public float orbitRadius;
    public double orbitInclination;
    public double orbitLongitude;
    public double orbitalPeriod;
    public double orbitPhase;
    public double obliquity;
    public double rotationPeriod;
    public double rotationPhase;
    public float radius = 200f;
    public float scale = 1f;
    public float sunDistance;
    public double mod_x;
    public double mod_y;
    public float luminosity;
    public float temperatureBias;
    public float windStrength;
    public float waterHeight;
    public int waterItemId;
    public int precision = 200;
    public int segment = 5;
    public int[] gasItems;
    public float[] gasSpeeds;
    public float[] gasHeatValues;
    public double gasTotalHeat;
    public float realRadius => radius * scale;
    public int astroId => id;
    public Vector3 birthPoint;
    public Vector3 birthResourcePoint0;
    public Vector3 birthResourcePoint1;
    public VectorLF3 uPosition;
    public VectorLF3 uPositionNext;
    public Quaternion runtimeRotation = Quaternion.identity;
    public PlanetRawData data;
    public PlanetAuxData aux;
    public PlanetFactory factory;
    public int factoryIndex = -1;
    public byte[] modData;
    public Material terrainMaterial;
    public Material oceanMaterial;
    public Material atmosMaterial;
    public Material atmosMaterialLate;
    public Material reformMaterial0;
    public Material reformMaterial1;
    public Material nephogramMaterial;
    public static PlanetData GetUnloadedCopy(PlanetData planet) { return (PlanetData)planet.MemberwiseClone(); }
    public static void ReleaseCopy(PlanetData copy) { if (copy != null) copy.data = null; }
    public void RegenerateRawDataTerrainOnlyImmediately() { }
    /// <summary>
    /// Stand-in: the start site. A seeded direction, moved up to 0.1 off, is kept when eight probes
    /// 0.03 around it stand above the dry threshold (0.2 over the radius); the capsule lands on the
    /// ground or 1.45 over the datum, whichever is higher, and the two resource points sit a small
    /// jittered offset to either side.
    /// </summary>
    public void GenBirthPoints(PlanetRawData rawData, int _birthSeed)
    {
        var random = new DotNet35Random(_birthSeed);
        Vector3 up = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f).normalized;
        Vector2 shift = new Vector2((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f) * 0.1f;
        Vector3 right = Vector3.Cross(up, Mathf.Abs(up.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
        Vector3 forward = Vector3.Cross(right, up);
        up = (up + right * shift.x + forward * shift.y).normalized;
        float dry = realRadius + 0.2f;
        Vector3[] probes = { up + right * 0.03f, up - right * 0.03f, up + forward * 0.03f, up - forward * 0.03f,
            up + (right + forward) * 0.03f, up + (right - forward) * 0.03f, up - (right + forward) * 0.03f, up - (right - forward) * 0.03f };
        int dryProbes = 0;
        foreach (Vector3 probe in probes)
            if (rawData.QueryHeight(probe.normalized) > dry) dryProbes++;
        float ground = Mathf.Max(rawData.QueryHeight(up), dryProbes == probes.Length ? dry : 0f);
        birthPoint = up * Mathf.Max(ground, realRadius + 0.2f + 1.45f);
        Vector2 copper = new Vector2((float)random.NextDouble() * 0.06f, 0f);
        float lift = (float)random.NextDouble() * 0.06f;
        copper.y += lift;
        float height = birthPoint.magnitude;
        birthResourcePoint0 = (up + right * copper.x + forward * copper.y).normalized * height;
        birthResourcePoint1 = (up - right * copper.x - forward * copper.y).normalized * height;
    }
    public void SummarizeVeinAmountsByFilter(ref long[] amounts, HashSet<int> hashes, int filter) { }
}
public class PlanetRawData
{
    public int precision;
    public ushort[] heightData;
    public int dataLength => heightData != null ? heightData.Length : 0;
    public Vector3[] vertices;
    public int[] indexMap;
    public byte[] modData;
    public VeinData[] veinPool = new VeinData[1];
    public int veinCursor = 1;
    public PlanetRawData(int precision) { this.precision = precision; }
    /// <summary>Stand-in: the foundation plane level stored for a vertex.</summary>
    public short GetModPlane(int index) { return (short)(modData != null && index >= 0 && index < modData.Length ? modData[index] : 0); }
    /// <summary>Stand-in: the height (in units) stored at the vertex nearest a direction; without height data, the base of 200.</summary>
    public float QueryHeight(Vector3 position)
    {
        int index = IndexOf(position);
        return index < 0 ? 200f : heightData[index] * 0.01f;
    }
    /// <summary>Stand-in: the terrain height plus the foundation plane raised at that vertex.</summary>
    public float QueryModifiedHeight(Vector3 position)
    {
        int index = IndexOf(position);
        return index < 0 ? 200f : heightData[index] * 0.01f + GetModPlane(index) * 1.3333333f;
    }
    public int IndexOf(Vector3 position)
    {
        if (heightData == null || vertices == null) return -1;
        Vector3 direction = position.normalized;
        int best = -1;
        float bestDot = float.MinValue;
        for (int i = 0; i < vertices.Length && i < heightData.Length; i++)
        {
            float dot = Vector3.Dot(vertices[i], direction);
            if (dot > bestDot) { bestDot = dot; best = i; }
        }
        return best;
    }
    public int AddVeinData(VeinData vein)
    {
        if (veinCursor >= veinPool.Length) Array.Resize(ref veinPool, veinPool.Length * 2);
        vein.id = veinCursor;
        veinPool[veinCursor] = vein;
        return veinCursor++;
    }
    public void EraseVegetableAtPoint(Vector3 position) { }
}
public class PlanetAuxData
{
    public PlanetData planet;
    /// <summary>Stand-in: snaps a position to the build grid: onto the grid sphere (the radius raised to whole units), or onto the surface.</summary>
    public Vector3 Snap(Vector3 pos, bool onTerrain)
    {
        float grid = planet.radius + 0.2f;
        float step = Mathf.PI * planet.radius / activeGrid.segment;
        Vector3 snapped = pos.normalized * (Mathf.Round(pos.magnitude / step) * step + (planet.radius - grid) * 0f);
        return onTerrain ? snapped.normalized * planet.realRadius : snapped.normalized * grid;
    }
    public Vector3 Snap(Vector3 pos, bool onTerrain, int layer)
    {
        float grid = planet.radius + 0.2f + layer * 1.3333333f;
        float step = Mathf.PI * planet.radius / activeGrid.segment;
        Vector3 snapped = pos.normalized * (Mathf.Round(pos.magnitude / step) * step + planet.radius * 0f);
        return onTerrain ? snapped.normalized * planet.realRadius : snapped.normalized * grid;
    }
    /// <summary>Stand-in: snaps the points of a line to the grid sphere, writing them into snaps; returns how many.</summary>
    public int SnapLineNonAlloc(Vector3 begin, Vector3 end, ref Vector3[] snaps)
    {
        float grid = planet.radius + 0.2f;
        float step = Mathf.PI * planet.radius / activeGrid.segment;
        int count = Mathf.Min(snaps.Length, Mathf.Max(1, Mathf.CeilToInt(Vector3.Angle(begin, end) * Mathf.Deg2Rad * grid / step)));
        for (int i = 0; i < count; i++) snaps[i] = Vector3.Slerp(begin, end, count == 1 ? 0f : i / (float)(count - 1)).normalized * grid;
        return count;
    }
    public PlanetAuxData(PlanetData _planet)
    {
        planet = _planet;
        mainGrid = new PlanetGrid { segment = (int)(_planet.radius / 4f + 0.1f) * 4 };
        activeGrid = mainGrid;
    }
    public PlanetGrid mainGrid;
    public PlanetGrid[] customGrids;
    public PlanetGrid activeGrid;
}
public class GameDesc
{
    public Version creationVersion = GameConfig.gameVersion;
    public bool isCombatMode => !isPeaceMode;
    public int starNameLCID;
    public void CopyTo(GameDesc other)
    {
        other.galaxyAlgo = galaxyAlgo; other.galaxySeed = galaxySeed; other.starCount = starCount;
        other.resourceMultiplier = resourceMultiplier; other.playerProto = playerProto; other.isPeaceMode = isPeaceMode;
        other.isSandboxMode = isSandboxMode; other.savedThemeIds = savedThemeIds; other.combatSettings = combatSettings;
        other.creationVersion = creationVersion; other.starNameLCID = starNameLCID;
    }
    public int galaxyAlgo;
    public int galaxySeed;
    public int starCount;
    public float resourceMultiplier = 1f;
    public int playerProto;
    public bool isPeaceMode;
    public bool isSandboxMode;
    public int[] savedThemeIds = ThemeProto.themeIds;
    public CombatSettings combatSettings;
    public void Export(BinaryWriter w)
    {
        w.Write(galaxyAlgo); w.Write(galaxySeed); w.Write(starCount); w.Write(resourceMultiplier); w.Write(playerProto);
        w.Write(isPeaceMode); w.Write(isSandboxMode); w.Write(starNameLCID);
        combatSettings.Export(w);
    }
    public void Import(BinaryReader r)
    {
        galaxyAlgo = r.ReadInt32(); galaxySeed = r.ReadInt32(); starCount = r.ReadInt32(); resourceMultiplier = r.ReadSingle(); playerProto = r.ReadInt32();
        isPeaceMode = r.ReadBoolean(); isSandboxMode = r.ReadBoolean(); starNameLCID = r.ReadInt32();
        combatSettings.Import(r);
    }
}
public static class UniverseGen
{
    public static int algoVersion = 20200403;
    /// <summary>
    /// Stand-in galaxy generator, seeded by the descriptor: the birth star at the centre, the
    /// others scattered 3 to 3 + count/4 light years out and at least 2 apart, each star's planets
    /// from its own seed.
    /// </summary>
    public static GalaxyData CreateGalaxy(GameDesc gameDesc)
    {
        var random = new DotNet35Random(gameDesc.galaxySeed);
        int count = Math.Max(1, gameDesc.starCount);
        var galaxy = new GalaxyData { seed = gameDesc.galaxySeed, starCount = count, stars = new StarData[count], astrosData = new AstroData[(count + 1) * 100] };
        for (int i = 0; i < count; i++)
        {
            VectorLF3 pos = VectorLF3.zero;
            for (int attempt = 0; i > 0 && attempt < 100; attempt++)
            {
                double distance = 3.0 + random.NextDouble() * count / 4.0;
                double angle = random.NextDouble() * Math.PI * 2.0;
                double height = (random.NextDouble() - 0.5) * 2.0;
                pos = new VectorLF3(Math.Cos(angle) * distance, height, Math.Sin(angle) * distance);
                bool clear = true;
                for (int j = 0; j < i && clear; j++) clear = (galaxy.stars[j].position - pos).magnitude >= 2.0;
                if (clear) break;
            }
            EStarType type = i == 0 || random.NextDouble() > 0.1 ? EStarType.MainSeqStar : EStarType.GiantStar;
            galaxy.stars[i] = StarGen.CreateStar(galaxy, pos, gameDesc, i + 1, random.Next(), type, i == 0 ? ESpectrType.G : ESpectrType.X);
        }
        foreach (StarData star in galaxy.stars) StarGen.CreateStarPlanets(galaxy, star, gameDesc);
        galaxy.birthStarId = 1;
        // The birth world is the birth star's first moon, or without moons its first rocky planet.
        PlanetData birth = Array.Find(galaxy.stars[0].planets, planet => planet.orbitAroundPlanet != null)
            ?? Array.Find(galaxy.stars[0].planets, planet => planet.type != EPlanetType.Gas);
        galaxy.birthPlanetId = birth != null ? birth.id : 0;
        foreach (StarData star in galaxy.stars)
        {
            galaxy.astrosData[star.astroId] = new AstroData { id = star.astroId, type = EAstroType.Star, uRadius = star.physicsRadius, uPos = star.uPosition, uPosNext = star.uPosition, uRot = Quaternion.identity, uRotNext = Quaternion.identity };
            foreach (PlanetData planet in star.planets)
                galaxy.astrosData[planet.astroId] = new AstroData { id = planet.astroId, type = EAstroType.Planet, parentId = star.astroId, uRadius = planet.realRadius, uPos = planet.uPosition, uPosNext = planet.uPosition, uRot = Quaternion.identity, uRotNext = Quaternion.identity };
        }
        CreateGalaxyStarGraph(galaxy);
        return galaxy;
    }
    /// <summary>Stand-in: links each star to the stars within 5 light years.</summary>
    public static void CreateGalaxyStarGraph(GalaxyData galaxy)
    {
        galaxy.graphNodes = new StarGraphNode[galaxy.stars.Length];
        for (int i = 0; i < galaxy.stars.Length; i++) galaxy.graphNodes[i] = new StarGraphNode { index = i, pos = galaxy.stars[i].position };
        for (int i = 0; i < galaxy.stars.Length; i++)
            for (int j = i + 1; j < galaxy.stars.Length; j++)
                if ((galaxy.stars[i].position - galaxy.stars[j].position).magnitude < 5.0) { galaxy.graphNodes[i].conns.Add(galaxy.graphNodes[j]); galaxy.graphNodes[j].conns.Add(galaxy.graphNodes[i]); }
    }
}
public static class StarGen
{
    public static bool[] hiveOrbitCondition = new bool[8];
    public static float[] hiveOrbitRadius = new float[8];
    public static int[] planet2HiveOrbitTable = new int[0];
    /// <summary>Stand-in: a star of the needed type; its spectral class, if not given, drawn from its seed, and its mass, size and light from the class.</summary>
    public static StarData CreateStar(GalaxyData galaxy, VectorLF3 pos, GameDesc gameDesc, int id, int seed, EStarType needtype, ESpectrType needSpectr = ESpectrType.X)
    {
        var random = new DotNet35Random(seed);
        var star = new StarData { galaxy = galaxy, id = id, index = id - 1, seed = seed, position = pos, uPosition = pos * 2400000.0, type = needtype, name = "Star " + id };
        star.spectr = needSpectr != ESpectrType.X ? needSpectr : (ESpectrType)random.Next(0, 5);
        float[] masses = { 0.4f, 0.7f, 1f, 1.4f, 2.1f, 6f, 20f };
        star.mass = masses[(int)star.spectr] * (0.9f + (float)random.NextDouble() * 0.2f) * (needtype == EStarType.GiantStar ? 1.5f : 1f);
        star.luminosity = Mathf.Pow(star.mass, 2f) * (needtype == EStarType.GiantStar ? 2f : 1f);
        star.radius = Mathf.Pow(star.mass, 0.8f) * (needtype == EStarType.GiantStar ? 5f : 1f);
        star.temperature = 5800f * Mathf.Pow(star.luminosity / (star.radius * star.radius), 0.25f);
        star.age = 0.05f + 0.9f * (float)random.NextDouble();
        star.lifetime = 10000f / Mathf.Pow(star.mass, 2.5f);
        star.habitableRadius = Mathf.Sqrt(star.luminosity);
        star.lightBalanceRadius = star.habitableRadius * 1.7f;
        star.orbitScaler = 1f;
        star.dysonRadius = star.habitableRadius * 0.8f;
        star.classFactor = (int)star.spectr - 2;
        star.resourceCoef = 1f;
        star.safetyFactor = 1f;
        star.level = (float)random.NextDouble();
        return star;
    }
    /// <summary>Stand-in: two to six planets on widening orbits, outer ones more often gas giants.</summary>
    public static void CreateStarPlanets(GalaxyData galaxy, StarData star, GameDesc gameDesc)
    {
        var random = new DotNet35Random(star.seed);
        int count = random.Next(2, 7);
        star.planetCount = count;
        star.planets = new PlanetData[count];
        for (int i = 0; i < count; i++)
        {
            bool gas = i > 0 && random.NextDouble() < 0.15 + i * 0.1;
            star.planets[i] = PlanetGen.CreatePlanet(galaxy, star, gameDesc, ThemeProto.themeIds, i, 0, i + 1, i + 1, gas, random.Next(), random.Next());
        }
        // Stand-in: the eight dark-fog hive slots orbit beyond the planets.
        star.hiveAstroOrbits = new AstroOrbitData[8];
        for (int h = 0; h < 8; h++)
        {
            float radius = star.orbitScaler * (0.3f + (count + 1 + h) * 0.45f) * Mathf.Sqrt(star.mass);
            star.hiveAstroOrbits[h] = new AstroOrbitData { orbitRadius = radius, orbitInclination = (float)(random.NextDouble() * 20.0), orbitLongitude = (float)(random.NextDouble() * 360.0), orbitPhase = (float)(random.NextDouble() * 360.0), orbitalPeriod = 3600.0 * Math.Pow(radius, 1.5) / Math.Sqrt(star.mass) };
        }
    }
}
public static class PlanetGen
{
    public static float gasCoef = 1f;
    /// <summary>Stand-in: the planet takes a theme drawn from those of its kind (gas or not).</summary>
    public static void SetPlanetTheme(PlanetData planet, int[] themeIds, double rand1, double rand2, double rand3, double rand4, int theme_seed)
    {
        var candidates = new List<int>();
        foreach (int id in themeIds)
        {
            ThemeProto proto = LDB.themes.Select(id);
            if (proto != null && (planet.type == EPlanetType.Gas) == (proto.PlanetType == EPlanetType.Gas)) candidates.Add(id);
        }
        if (candidates.Count == 0) return;
        int index = (int)(rand1 * candidates.Count) % candidates.Count;
        planet.theme = candidates[index];
        ThemeProto theme = LDB.themes.Select(planet.theme);
        planet.type = theme.PlanetType;
    }
    /// <summary>Stand-in: a planet (radius 200, or a gas giant of radius 80 at scale 10) on its star's orbitIndex-th orbit, or a moon of the primary numbered orbitAround, with a theme of its kind.</summary>
    public static PlanetData CreatePlanet(GalaxyData galaxy, StarData star, GameDesc desc, int[] themeIds, int index, int orbitAround, int orbitIndex, int number, bool gasGiant, int infoSeed, int genSeed)
    {
        var random = new DotNet35Random(infoSeed);
        var planet = new PlanetData { galaxy = galaxy, star = star, index = index, id = star.id * 100 + index + 1, seed = genSeed, infoSeed = infoSeed, orbitAround = orbitAround, orbitIndex = orbitIndex, number = number };
        planet.name = star.name + " " + (char)('a' + index);
        planet.type = gasGiant ? EPlanetType.Gas : EPlanetType.Ocean;
        planet.radius = gasGiant ? 80f : 200f;
        planet.scale = gasGiant ? 10f : 1f;
        if (orbitAround > 0 && star.planets != null)
            foreach (PlanetData primary in star.planets)
                if (primary != null && primary.orbitAround == 0 && primary.number == orbitAround) { planet.orbitAroundPlanet = primary; break; }
        PlanetData parent = planet.orbitAroundPlanet;
        planet.orbitRadius = parent != null ? 0.05f + orbitIndex * 0.03f : star.orbitScaler * (0.3f + orbitIndex * 0.45f) * Mathf.Sqrt(star.mass);
        planet.sunDistance = parent != null ? parent.orbitRadius : planet.orbitRadius;
        planet.orbitalPeriod = 3600.0 * Math.Pow(planet.orbitRadius, 1.5) / Math.Sqrt(star.mass);
        planet.orbitInclination = (random.NextDouble() - 0.5) * 10.0;
        planet.orbitLongitude = random.NextDouble() * 360.0;
        planet.orbitPhase = random.NextDouble() * 360.0;
        planet.obliquity = (random.NextDouble() - 0.5) * 40.0;
        planet.rotationPeriod = 600.0 + random.NextDouble() * 1800.0;
        planet.luminosity = star.luminosity / (planet.orbitRadius * planet.orbitRadius);
        planet.temperatureBias = Mathf.Clamp(1f - planet.orbitRadius / Mathf.Max(0.1f, star.habitableRadius), -1f, 1f);
        planet.mod_x = random.NextDouble();
        planet.mod_y = random.NextDouble();
        double angle = planet.orbitPhase * Math.PI / 180.0;
        planet.uPosition = (parent != null ? parent.uPosition : star.uPosition) + new VectorLF3(Math.Cos(angle) * planet.orbitRadius * 40000.0, 0.0, Math.Sin(angle) * planet.orbitRadius * 40000.0);
        planet.uPositionNext = planet.uPosition;
        SetPlanetTheme(planet, themeIds ?? new int[0], random.NextDouble(), random.NextDouble(), random.NextDouble(), random.NextDouble(), random.Next());
        planet.algoId = gasGiant ? 0 : 1 + planet.theme % 13;
        if (gasGiant)
        {
            planet.gasItems = planet.theme == 3 ? new[] { 1120, 1011 } : new[] { 1120, 1121 };
            planet.gasSpeeds = new[] { 0.5f + (float)random.NextDouble() * 0.5f, 0.1f + (float)random.NextDouble() * 0.1f };
            planet.gasHeatValues = new[] { 4000000f, 9000000f };
        }
        planet.typeString = planet.type.ToString();
        return planet;
    }
}
/// <summary>Stand-in: the subtractive seeded generator of the .NET 3.5 class library's Random, so a seed gives the same sequence on every runtime.</summary>
public class DotNet35Random
{
    private const int Big = int.MaxValue;
    private const int SeedBase = 161803398;
    private readonly int[] seeds = new int[56];
    private int next;
    private int nextPrime = 21;
    public DotNet35Random(int seed)
    {
        int value = SeedBase - (seed == int.MinValue ? int.MaxValue : Math.Abs(seed));
        seeds[55] = value;
        int previous = 1;
        for (int i = 1; i < 55; i++)
        {
            int index = 21 * i % 55;
            seeds[index] = previous;
            previous = value - previous;
            if (previous < 0) previous += Big;
            value = seeds[index];
        }
        for (int round = 1; round < 5; round++)
            for (int i = 1; i < 56; i++)
            {
                seeds[i] -= seeds[1 + (i + 30) % 55];
                if (seeds[i] < 0) seeds[i] += Big;
            }
    }
    private int Sample()
    {
        if (++next >= 56) next = 1;
        if (++nextPrime >= 56) nextPrime = 1;
        int result = seeds[next] - seeds[nextPrime];
        if (result == Big) result--;
        if (result < 0) result += Big;
        seeds[next] = result;
        return result;
    }
    public int Next() => Sample();
    /// <summary>
    /// Unlike System.Random, which throws ArgumentOutOfRangeException for a negative max, this stub
    /// has no check. A negative max scales a sample in [0, 1), so max = -5 gives values from -4 to
    /// 0.
    /// </summary>
    public int Next(int max) => (int)(NextDouble() * max);
    /// <summary>
    /// Unlike System.Random, this stub has no check when min exceeds max, where System.Random
    /// throws ArgumentOutOfRangeException. Here min = 5, max = 2 gives values from 3 to 5.
    /// System.Random also draws a separate large-range sample when max - min exceeds int.MaxValue,
    /// but this stub always scales one NextDouble. Below that width both give the same value for
    /// the same seed and call sequence.
    /// </summary>
    public int Next(int min, int max) => min + (int)(NextDouble() * ((long)max - min));
    public double NextDouble() => Sample() * (1.0 / Big);
}
public class SimplexNoise
{
    public int seed;
    public SimplexNoise() { }
    public SimplexNoise(int seed) { this.seed = seed; }
    /// <summary>Stand-in (not the game's algorithm): smooth seeded value noise in -1..1, blended between the values hashed at the eight lattice corners around the point.</summary>
    public double Noise(double x, double y, double z)
    {
        int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y), zi = (int)Math.Floor(z);
        double u = Fade(x - xi), v = Fade(y - yi), w = Fade(z - zi), sum = 0.0;
        for (int corner = 0; corner < 8; corner++)
        {
            int dx = corner & 1, dy = (corner >> 1) & 1, dz = corner >> 2;
            sum += (dx == 1 ? u : 1 - u) * (dy == 1 ? v : 1 - v) * (dz == 1 ? w : 1 - w) * Lattice(xi + dx, yi + dy, zi + dz);
        }
        return sum;
    }
    public double Noise3DFBM(double x, double y, double z, int octaves, double deltaAmp = 0.5, double deltaWLen = 2.0) => Noise3DFBMInitialAmp(x, y, z, octaves, deltaAmp, deltaWLen, 1.0);
    /// <summary>Stand-in: octaves of noise, each at deltaWLen times the frequency and deltaAmp times the amplitude of the last.</summary>
    public double Noise3DFBMInitialAmp(double x, double y, double z, int octaves, double deltaAmp, double deltaWLen, double initialAmp)
    {
        double sum = 0.0, amplitude = initialAmp, frequency = 1.0;
        for (int i = 0; i < octaves; i++, amplitude *= deltaAmp, frequency *= deltaWLen) sum += amplitude * Noise(x * frequency, y * frequency, z * frequency);
        return sum;
    }
    /// <summary>Stand-in: octaves of ridges (one less the folded noise, squared).</summary>
    public double RidgedNoise(double x, double y, double z, int octaves, double deltaAmp, double deltaWLen, double startAmp)
    {
        double sum = 0.0, amplitude = startAmp, frequency = 1.0;
        for (int i = 0; i < octaves; i++, amplitude *= deltaAmp, frequency *= deltaWLen)
        {
            double ridge = 1.0 - Math.Abs(Noise(x * frequency, y * frequency, z * frequency));
            sum += amplitude * ridge * ridge;
        }
        return sum;
    }
    private static double Fade(double t) => t * t * (3.0 - 2.0 * t);
    private double Lattice(int x, int y, int z)
    {
        uint h = unchecked((uint)(x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ seed * 668265263));
        h ^= h >> 13; h = unchecked(h * 1274126177u); h ^= h >> 16;
        return h / (double)uint.MaxValue * 2.0 - 1.0;
    }
}
public class GameSave
{
    public static string SavePath(string saveName) { return System.IO.Path.Combine(GameConfig.gameSaveFolder, saveName + GameSave.saveExt); }
    public const string saveExt = ".dsv";
    public const string saveMagic = "TWSTANDINSAVE";
    /// <summary>Stand-in save file: a marker, then the game data (its descriptor).</summary>
    public static bool SaveCurrentGame(string saveName)
    {
        if (GameMain.data == null) return false;
        Directory.CreateDirectory(GameConfig.gameSaveFolder);
        using (var w = new BinaryWriter(File.Create(SavePath(saveName))))
        {
            w.Write(saveMagic);
            GameMain.data.Export(w);
        }
        return true;
    }
    public static bool LoadCurrentGame(string saveName)
    {
        string path = SavePath(saveName);
        if (!File.Exists(path)) return false;
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            if (r.ReadString() != saveMagic) return false;
            GameMain.data = new GameData();
            GameMain.data.Import(r);
        }
        return true;
    }
    public static GameDesc LoadGameDesc(string saveName)
    {
        string path = SavePath(saveName);
        if (!File.Exists(path)) return null;
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            if (r.ReadString() != saveMagic) return null;
            var desc = new GameDesc();
            desc.Import(r);
            return desc;
        }
    }
    /// <summary>Stand-in: an autosave is written to a temporary slot, then the four slots rotate (the oldest dropped) and the new one becomes slot 0.</summary>
    public static bool AutoSave()
    {
        string temp = SavePath("_autosave_tmp");
        string slot0 = SavePath("_autosave_0");
        string slot1 = SavePath("_autosave_1");
        string slot2 = SavePath("_autosave_2");
        string slot3 = SavePath("_autosave_3");
        if (!SaveCurrentGame("_autosave_tmp")) return false;
        if (File.Exists(slot3)) File.Delete(slot3);
        if (File.Exists(slot2)) File.Move(slot2, slot3);
        if (File.Exists(slot1)) File.Move(slot1, slot2);
        if (File.Exists(slot0)) File.Move(slot0, slot1);
        File.Move(temp, slot0);
        return true;
    }
}
public static class GameConfig
{
    public static string gameSaveFolder = "";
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
public class Configs
{
    public static Configs builtin;
    public static ModeConfig freeMode = new ModeConfig();
    public UIButtonTip uiButtonTipPrefab;
}
public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    /// <summary>Stand-in theme table: a few surface kinds and giants, with the temperatures the theme rules read.</summary>
    public static ProtoSet<ThemeProto> themes = new ProtoSet<ThemeProto>
    {
        dataArray = new[]
        {
            new ThemeProto { ID = 1, Name = "Temperate ocean", PlanetType = EPlanetType.Ocean, Distribute = EThemeDistribute.Birth, Temperature = 0f },
            new ThemeProto { ID = 2, Name = "Gas giant", PlanetType = EPlanetType.Gas, Temperature = 2f },
            new ThemeProto { ID = 3, Name = "Ice giant", PlanetType = EPlanetType.Gas, Temperature = -2f },
            new ThemeProto { ID = 6, Name = "Arid desert", PlanetType = EPlanetType.Desert, Temperature = 2f },
            new ThemeProto { ID = 8, Name = "Ocean", PlanetType = EPlanetType.Ocean, Temperature = 0f },
            new ThemeProto { ID = 9, Name = "Lava", PlanetType = EPlanetType.Vocano, Temperature = 5f },
            new ThemeProto { ID = 10, Name = "Ice field", PlanetType = EPlanetType.Ice, Temperature = -5f },
            new ThemeProto { ID = 13, Name = "Volcanic ash", PlanetType = EPlanetType.Vocano, Temperature = 4f },
        }
    };
    public static ProtoSet<VeinProto> veins = new ProtoSet<VeinProto>();
}
public class PrefabDesc
{
    public long workEnergyPerTick;
    public bool isBelt;
    public bool isInserter;
    public bool isVeinCollector;
    public bool isCollectStation;
    public bool isSpraycoater;
    public bool veinMiner;
    public bool oilMiner;
    public bool geothermal;
    public bool multiLevel;
    public bool isEjector;
    public bool isSilo;
    public bool gammaRayReceiver;
    public EMinerType minerType;
    public EAddonType addonType;
    public Vector3 lapJoint;
    public float turretMuzzleY;
    public ColliderData[] colliders = new ColliderData[0];
}
public class Proto
{
    public int ID;
    public string Name = "";
}
public class ThemeProto : Proto
{
    public Material[] atmosMat;
    public static int[] themeIds = { 1, 2, 3, 6, 8, 9, 10, 13 };
    public EPlanetType PlanetType;
    public EThemeDistribute Distribute;
    public float Temperature;
    public float Wind = 1f;
}
public class VeinProto : Proto
{
    public int MinerBaseModelIndex;
    public int MinerCircleModelIndex;
    public PrefabDesc prefabDesc;
}
public static class Localization
{
    public static int CurrentLanguageLCID = 1033;
    public static Action OnLanguageChange;
    public static string Translate(string key) { return key; }
}
public class DSPGame
{
    public static bool IsMenuDemo;
    /// <summary>Stand-in: the game's handler for the application's quit; the host hooks it to Application.quitting.</summary>
    public static void HandleMonoApplicationQuit() { }
}
public class GameHistoryData
{
    public bool eventsRegistered;
    public void UnregEvents() => eventsRegistered = false;
    public GameData gameData;
    public int universeObserveLevel;
}
public class SpaceSector
{
    public SkillSystem skillSystem;
    public GalaxyData galaxy;
    public AstroData[] galaxyAstros;
    public static bool IsGalaxyAstro(int astroId) { return astroId > 0 && astroId < 1000000; }
    /// <summary>Stand-in: an astro-frame position in universe space (the astro's position added).</summary>
    public void TransformFromAstro_ref(int astroId, ref VectorLF3 upos, ref VectorLF3 lpos) { upos = galaxyAstros[astroId].uPos + lpos; }
    /// <summary>Stand-in: the star's planet nearest a position given in the star's frame, with its distance from the surface-less centre.</summary>
    public PlanetData GetNearestPlanet(int starAstroId, ref double distance, ref VectorLF3 localPos, bool includeMoons)
    {
        StarData star = galaxy.StarById(starAstroId / 100);
        PlanetData nearest = null;
        distance = double.MaxValue;
        VectorLF3 upos = galaxyAstros[starAstroId].uPos + localPos;
        foreach (PlanetData planet in star.planets)
        {
            if (!includeMoons && planet.orbitAroundPlanet != null) continue;
            double d = (upos - galaxyAstros[planet.astroId].uPos).magnitude;
            if (d < distance) { distance = d; nearest = planet; }
        }
        return nearest;
    }
    public void InverseTransformToAstro_ref(int astroId, ref VectorLF3 upos, ref VectorLF3 lpos) { }
    /// <summary>Stand-in: a universe pose as seen from an astro (its position offset removed).</summary>
    public void InverseTransformToAstro_ref(int astroId, ref VectorLF3 upos, ref Quaternion urot, ref VectorLF3 lpos, ref Quaternion lrot)
    {
        lpos = upos - galaxyAstros[astroId].uPos;
        lrot = urot;
    }
}
public class HashSystem
{
    public int UpdateObjectHashAddress(int hashAddress, int objId, Vector3 pos, EObjectType type) { return hashAddress; }
    /// <summary>Stand-in: objects kept as id and position; a query marks the ids within range as active.</summary>
    public List<int> ids = new List<int>();
    public List<Vector3> positions = new List<Vector3>();
    public int[] activeIds = new int[0];
    public int activeCount;
    public void AddObject(int objId, Vector3 pos) { ids.Add(objId); positions.Add(pos); }
    public void ClearActiveBuckets() { activeCount = 0; }
    public void GetBucketIdxesInArea(Vector3 center, float radius)
    {
        var found = new List<int>();
        for (int i = 0; i < ids.Count; i++) if ((positions[i] - center).sqrMagnitude <= radius * radius) found.Add(ids[i]);
        activeIds = found.ToArray();
        activeCount = activeIds.Length;
    }
}
public static class PlanetModelingManager
{
    public static Camera heightmapCamera;
    public static RenderTexture heightmapTexture;
    /// <summary>Stand-in: models a planet: counts its foundation-raised vertices, sizes the reform overlay sphere and captures its heightmap.</summary>
    internal static void ModelingPlanetMain(PlanetData planet)
    {
        PlanetRawData data = planet.data;
        planet.reformOverlayDiameter = (planet.realRadius + 0.2f + 0.025f) * 2f;
        planet.raisedVertexCount = 0;
        for (int i = 0; i < data.dataLength; i++) if (data.GetModPlane(i) > 0) planet.raisedVertexCount++;
        if (heightmapCamera != null && heightmapTexture != null) heightmapCamera.RenderToCubemap(heightmapTexture, 63);
        planet.modeled = true;
    }
    public static void ModelingPlanet(PlanetData planet) => ModelingPlanetMain(planet);
    public static int[] veinModelIndexs = new int[16];
    public static int[] veinModelCounts = new int[16];
    public static int[] veinProducts = new int[16];
    private static readonly Func<PlanetAlgorithm>[] Algorithms =
    {
        () => new PlanetAlgorithm0(), () => new PlanetAlgorithm1(), () => new PlanetAlgorithm2(), () => new PlanetAlgorithm3(), () => new PlanetAlgorithm4(),
        () => new PlanetAlgorithm5(), () => new PlanetAlgorithm6(), () => new PlanetAlgorithm7(), () => new PlanetAlgorithm8(), () => new PlanetAlgorithm9(),
        () => new PlanetAlgorithm10(), () => new PlanetAlgorithm11(), () => new PlanetAlgorithm12(), () => new PlanetAlgorithm13(), () => new PlanetAlgorithm14()
    };
    /// <summary>Stand-in: the planet's own algorithm (by its algorithm id), bound to the planet.</summary>
    public static PlanetAlgorithm Algorithm(PlanetData planet)
    {
        PlanetAlgorithm algorithm = Algorithms[planet.algoId >= 0 && planet.algoId < Algorithms.Length ? planet.algoId : 0]();
        algorithm.planet = planet;
        return algorithm;
    }
    public static void RequestScanStar(StarData star) { }
}
public struct CombatSettings
{
    public float aggressiveness;
    public float initialLevel;
    public float initialGrowth;
    public float initialColonize;
    public float maxDensity;
    public float growthSpeedFactor;
    public float powerThreatFactor;
    public float battleThreatFactor;
    public float battleExpFactor;
    public static bool operator ==(CombatSettings a, CombatSettings b) => a.Equals(b);
    public static bool operator !=(CombatSettings a, CombatSettings b) => !a.Equals(b);
    public override bool Equals(object obj) => obj is CombatSettings o && aggressiveness == o.aggressiveness && initialLevel == o.initialLevel && initialGrowth == o.initialGrowth && initialColonize == o.initialColonize && maxDensity == o.maxDensity && growthSpeedFactor == o.growthSpeedFactor && powerThreatFactor == o.powerThreatFactor && battleThreatFactor == o.battleThreatFactor && battleExpFactor == o.battleExpFactor;
    public override int GetHashCode() => aggressiveness.GetHashCode() ^ maxDensity.GetHashCode();
    public void Export(BinaryWriter w) { foreach (float value in new[] { aggressiveness, initialLevel, initialGrowth, initialColonize, maxDensity, growthSpeedFactor, powerThreatFactor, battleThreatFactor, battleExpFactor }) w.Write(value); }
    public void Import(BinaryReader r) { aggressiveness = r.ReadSingle(); initialLevel = r.ReadSingle(); initialGrowth = r.ReadSingle(); initialColonize = r.ReadSingle(); maxDensity = r.ReadSingle(); growthSpeedFactor = r.ReadSingle(); powerThreatFactor = r.ReadSingle(); battleThreatFactor = r.ReadSingle(); battleExpFactor = r.ReadSingle(); }
    public void SetDefault() { aggressiveness = 1f; initialLevel = 0f; initialGrowth = 1f; initialColonize = 1f; maxDensity = 1f; growthSpeedFactor = 1f; powerThreatFactor = 1f; battleThreatFactor = 1f; battleExpFactor = 1f; }
}

public abstract class PlanetAlgorithm
{
    public PlanetData planet;
    protected const int VeinGroups = 6;
    /// <summary>Stand-in: each algorithm raises the terrain from the planet's radius by its own sum of noise samples; modX scales the relief and modY lifts it.</summary>
    public virtual void GenerateTerrain(double modX, double modY) { }
    protected Vector3[] veinVectors = new Vector3[512];
    protected EVeinType[] veinVectorTypes = new EVeinType[512];
    protected int veinVectorCount;
    protected List<Vector2> tmpVectors = new List<Vector2>();
    protected List<Vector2> tmpGroupVectors = new List<Vector2>();
    protected List<Vector2> tmpPlacedVectors = new List<Vector2>();
    /// <summary>Stand-in: one vein group per kind at a random direction where the ground stands at or above the planet's radius; the centres are kept in veinVectors.</summary>
    public virtual void GenerateVeins()
    {
        PlanetRawData data = planet.data;
        var random = new DotNet35Random(planet.seed);
        veinVectorCount = 0;
        for (int group = 1; group <= VeinGroups; group++)
        {
            Vector3 direction = RandomDirection(random);
            if (data.QueryHeight(direction) < planet.radius) continue;
            veinVectors[veinVectorCount] = direction;
            veinVectorTypes[veinVectorCount] = (EVeinType)(1 + (group - 1) % 6);
            veinVectorCount++;
        }
        tmpVectors.Clear();
        for (int i = 0; i < veinVectorCount; i++)
        {
            tmpVectors.Add(new Vector2(veinVectors[i].x, veinVectors[i].z));
            Vector3 pos = veinVectors[i] * data.QueryHeight(veinVectors[i]);
            data.AddVeinData(NewVein(i + 1, veinVectorTypes[i], pos));
            data.EraseVegetableAtPoint(pos);
        }
        tmpGroupVectors.Clear();
        tmpPlacedVectors.Clear();
    }
    protected static Vector3 RandomDirection(DotNet35Random random) => new Vector3((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f).normalized;
    protected static VeinData NewVein(int group, EVeinType type, Vector3 pos) => new VeinData { type = type, groupIndex = (short)group, amount = 1000, pos = pos };
}
public class PlanetAlgorithm0 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 0);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm1 : PlanetAlgorithm
{
    public int vegetableCount;
    /// <summary>Stand-in: plants grow where the ground stands more than 0.15 over the planet's sea-level radius.</summary>
    public void GenerateVegetables()
    {
        PlanetRawData data = planet.data;
        vegetableCount = 0;
        for (int i = 0; data != null && i < data.dataLength; i++)
            if (data.heightData[i] * 0.01f > planet.radius + 0.15f) vegetableCount++;
    }
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 1);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise3DFBM(x * 0.008, y * 0.008, z * 0.008, 4) * 4.0;
            height += noise.RidgedNoise(x * 0.016, y * 0.016, z * 0.016, 3, 0.5, 2.0, 0.8) * 2.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.024, y * 0.024, z * 0.024, 3, 0.5, 2.0, 0.6) * 1.333;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm2 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 2);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.RidgedNoise(x * 0.012, y * 0.012, z * 0.012, 3, 0.5, 2.0, 0.8) * 4.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.024, y * 0.024, z * 0.024, 3, 0.5, 2.0, 0.6) * 2.0;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm3 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 3);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.004, y * 0.004, z * 0.004, 3, 0.5, 2.0, 0.6) * 4.0;
            height += noise.Noise(x * 0.008, y * 0.008, z * 0.008) * 2.0;
            height += noise.Noise3DFBM(x * 0.012, y * 0.012, z * 0.012, 4) * 1.333;
            height += noise.RidgedNoise(x * 0.016, y * 0.016, z * 0.016, 3, 0.5, 2.0, 0.8) * 1.0;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm4 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 4);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise(x * 0.008, y * 0.008, z * 0.008) * 4.0;
            height += noise.Noise3DFBM(x * 0.016, y * 0.016, z * 0.016, 4) * 2.0;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm5 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 5);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise3DFBM(x * 0.012, y * 0.012, z * 0.012, 4) * 4.0;
            height += noise.RidgedNoise(x * 0.024, y * 0.024, z * 0.024, 3, 0.5, 2.0, 0.8) * 2.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.036, y * 0.036, z * 0.036, 3, 0.5, 2.0, 0.6) * 1.333;
            height += noise.Noise(x * 0.048, y * 0.048, z * 0.048) * 1.0;
            height += noise.Noise3DFBM(x * 0.06, y * 0.06, z * 0.06, 4) * 0.8;
            height += noise.RidgedNoise(x * 0.072, y * 0.072, z * 0.072, 3, 0.5, 2.0, 0.8) * 0.667;
            height += noise.Noise3DFBMInitialAmp(x * 0.084, y * 0.084, z * 0.084, 3, 0.5, 2.0, 0.6) * 0.571;
            height += noise.Noise(x * 0.096, y * 0.096, z * 0.096) * 0.5;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm6 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 6);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.RidgedNoise(x * 0.004, y * 0.004, z * 0.004, 3, 0.5, 2.0, 0.8) * 4.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.008, y * 0.008, z * 0.008, 3, 0.5, 2.0, 0.6) * 2.0;
            height += noise.Noise(x * 0.012, y * 0.012, z * 0.012) * 1.333;
            height += noise.Noise3DFBM(x * 0.016, y * 0.016, z * 0.016, 4) * 1.0;
            height += noise.RidgedNoise(x * 0.02, y * 0.02, z * 0.02, 3, 0.5, 2.0, 0.8) * 0.8;
            height += noise.Noise3DFBMInitialAmp(x * 0.024, y * 0.024, z * 0.024, 3, 0.5, 2.0, 0.6) * 0.667;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm7 : PlanetAlgorithm
{
    protected new Vector3[] veinVectors = new Vector3[512];
    protected new EVeinType[] veinVectorTypes = new EVeinType[512];
    protected new int veinVectorCount;
    /// <summary>Stand-in: vein groups anywhere but the pole of a dry world.</summary>
    public override void GenerateVeins()
    {
        PlanetRawData data = planet.data;
        var random = new DotNet35Random(planet.seed);
        veinVectorCount = 0;
        for (int group = 1; group <= VeinGroups; group++)
        {
            Vector3 direction = RandomDirection(random);
            if (planet.waterItemId == 0 && direction.y > 0.9f) continue;
            if (data.QueryHeight(direction) < planet.realRadius) continue;
            veinVectors[veinVectorCount] = direction;
            veinVectorTypes[veinVectorCount] = (EVeinType)(1 + (group - 1) % 6);
            veinVectorCount++;
        }
        tmpVectors.Clear();
        for (int i = 0; i < veinVectorCount; i++)
        {
            tmpVectors.Add(new Vector2(veinVectors[i].x, veinVectors[i].z));
            Vector3 pos = veinVectors[i] * data.QueryHeight(veinVectors[i]);
            data.AddVeinData(NewVein(i + 1, veinVectorTypes[i], pos));
            data.EraseVegetableAtPoint(pos);
        }
        tmpGroupVectors.Clear();
        tmpPlacedVectors.Clear();
    }
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 7);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.008, y * 0.008, z * 0.008, 3, 0.5, 2.0, 0.6) * 4.0;
            height += noise.Noise(x * 0.016, y * 0.016, z * 0.016) * 2.0;
            height += noise.Noise3DFBM(x * 0.024, y * 0.024, z * 0.024, 4) * 1.333;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm8 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 8);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise(x * 0.012, y * 0.012, z * 0.012) * 4.0;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm9 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 9);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise3DFBM(x * 0.004, y * 0.004, z * 0.004, 4) * 4.0;
            height += noise.RidgedNoise(x * 0.008, y * 0.008, z * 0.008, 3, 0.5, 2.0, 0.8) * 2.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.012, y * 0.012, z * 0.012, 3, 0.5, 2.0, 0.6) * 1.333;
            height += noise.Noise(x * 0.016, y * 0.016, z * 0.016) * 1.0;
            height += noise.Noise3DFBM(x * 0.02, y * 0.02, z * 0.02, 4) * 0.8;
            height += noise.RidgedNoise(x * 0.024, y * 0.024, z * 0.024, 3, 0.5, 2.0, 0.8) * 0.667;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm10 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 10);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.RidgedNoise(x * 0.008, y * 0.008, z * 0.008, 3, 0.5, 2.0, 0.8) * 4.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.016, y * 0.016, z * 0.016, 3, 0.5, 2.0, 0.6) * 2.0;
            height += noise.Noise(x * 0.024, y * 0.024, z * 0.024) * 1.333;
            height += noise.Noise3DFBM(x * 0.032, y * 0.032, z * 0.032, 4) * 1.0;
            height += noise.RidgedNoise(x * 0.04, y * 0.04, z * 0.04, 3, 0.5, 2.0, 0.8) * 0.8;
            height += noise.Noise3DFBMInitialAmp(x * 0.048, y * 0.048, z * 0.048, 3, 0.5, 2.0, 0.6) * 0.667;
            height += noise.Noise(x * 0.056, y * 0.056, z * 0.056) * 0.571;
            height += noise.Noise3DFBM(x * 0.064, y * 0.064, z * 0.064, 4) * 0.5;
            height += noise.RidgedNoise(x * 0.072, y * 0.072, z * 0.072, 3, 0.5, 2.0, 0.8) * 0.444;
            height += noise.Noise3DFBMInitialAmp(x * 0.08, y * 0.08, z * 0.08, 3, 0.5, 2.0, 0.6) * 0.4;
            height += noise.Noise(x * 0.088, y * 0.088, z * 0.088) * 0.364;
            height += noise.Noise3DFBM(x * 0.096, y * 0.096, z * 0.096, 4) * 0.333;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm14 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 14);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.RidgedNoise(x * 0.012, y * 0.012, z * 0.012, 3, 0.5, 2.0, 0.8) * 4.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.024, y * 0.024, z * 0.024, 3, 0.5, 2.0, 0.6) * 2.0;
            height += noise.Noise(x * 0.036, y * 0.036, z * 0.036) * 1.333;
            height += noise.Noise3DFBM(x * 0.048, y * 0.048, z * 0.048, 4) * 1.0;
            height += noise.RidgedNoise(x * 0.06, y * 0.06, z * 0.06, 3, 0.5, 2.0, 0.8) * 0.8;
            height += noise.Noise3DFBMInitialAmp(x * 0.072, y * 0.072, z * 0.072, 3, 0.5, 2.0, 0.6) * 0.667;
            height += noise.Noise(x * 0.084, y * 0.084, z * 0.084) * 0.571;
            height += noise.Noise3DFBM(x * 0.096, y * 0.096, z * 0.096, 4) * 0.5;
            height += noise.RidgedNoise(x * 0.108, y * 0.108, z * 0.108, 3, 0.5, 2.0, 0.8) * 0.444;
            height += noise.Noise3DFBMInitialAmp(x * 0.12, y * 0.12, z * 0.12, 3, 0.5, 2.0, 0.6) * 0.4;
            height += noise.Noise(x * 0.132, y * 0.132, z * 0.132) * 0.364;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
}
public class PlanetAlgorithm11 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 11);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise3DFBMInitialAmp(x * 0.012, y * 0.012, z * 0.012, 3, 0.5, 2.0, 0.6) * 4.0;
            height += noise.Noise(x * 0.024, y * 0.024, z * 0.024) * 2.0;
            height += noise.Noise3DFBM(x * 0.036, y * 0.036, z * 0.036, 4) * 1.333;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
    protected new Vector3[] veinVectors = new Vector3[512];
    protected new EVeinType[] veinVectorTypes = new EVeinType[512];
    protected new int veinVectorCount;
    /// <summary>Stand-in: vein groups on the northern half only.</summary>
    public override void GenerateVeins()
    {
        PlanetRawData data = planet.data;
        var random = new DotNet35Random(planet.seed);
        veinVectorCount = 0;
        for (int group = 1; group <= VeinGroups; group++)
        {
            Vector3 direction = RandomDirection(random);
            if (direction.y < 0f) continue;
            if (data.QueryHeight(direction) < planet.radius) continue;
            veinVectors[veinVectorCount] = direction;
            veinVectorTypes[veinVectorCount] = (EVeinType)(1 + (group - 1) % 6);
            veinVectorCount++;
        }
        tmpVectors.Clear();
        for (int i = 0; i < veinVectorCount; i++)
        {
            tmpVectors.Add(new Vector2(veinVectors[i].x, veinVectors[i].z));
            Vector3 pos = veinVectors[i] * data.QueryHeight(veinVectors[i]);
            data.AddVeinData(NewVein(i + 1, veinVectorTypes[i], pos));
            data.EraseVegetableAtPoint(pos);
        }
        tmpGroupVectors.Clear();
        tmpPlacedVectors.Clear();
    }
}
public class PlanetAlgorithm12 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 12);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise(x * 0.004, y * 0.004, z * 0.004) * 4.0;
            height += noise.Noise3DFBM(x * 0.008, y * 0.008, z * 0.008, 4) * 2.0;
            height += noise.RidgedNoise(x * 0.012, y * 0.012, z * 0.012, 3, 0.5, 2.0, 0.8) * 1.333;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
    protected new Vector3[] veinVectors = new Vector3[512];
    protected new EVeinType[] veinVectorTypes = new EVeinType[512];
    protected new int veinVectorCount;
    /// <summary>Stand-in: vein groups near the equator only.</summary>
    public override void GenerateVeins()
    {
        PlanetRawData data = planet.data;
        var random = new DotNet35Random(planet.seed);
        veinVectorCount = 0;
        for (int group = 1; group <= VeinGroups; group++)
        {
            Vector3 direction = RandomDirection(random);
            if (Mathf.Abs(direction.y) > 0.5f) continue;
            if (data.QueryHeight(direction) < planet.radius) continue;
            veinVectors[veinVectorCount] = direction;
            veinVectorTypes[veinVectorCount] = (EVeinType)(1 + (group - 1) % 6);
            veinVectorCount++;
        }
        tmpVectors.Clear();
        for (int i = 0; i < veinVectorCount; i++)
        {
            tmpVectors.Add(new Vector2(veinVectors[i].x, veinVectors[i].z));
            Vector3 pos = veinVectors[i] * data.QueryHeight(veinVectors[i]);
            data.AddVeinData(NewVein(i + 1, veinVectorTypes[i], pos));
            data.EraseVegetableAtPoint(pos);
        }
        tmpGroupVectors.Clear();
        tmpPlacedVectors.Clear();
    }
}
public class PlanetAlgorithm13 : PlanetAlgorithm
{
    public override void GenerateTerrain(double modX, double modY)
    {
        PlanetRawData data = planet.data;
        var noise = new SimplexNoise(planet.seed + 13);
        for (int i = 0; i < data.dataLength; i++)
        {
            Vector3 v = data.vertices[i];
            double x = v.x * planet.radius, y = v.y * planet.radius, z = v.z * planet.radius;
            double height = 0.0;
            height += noise.Noise3DFBM(x * 0.008, y * 0.008, z * 0.008, 4) * 4.0;
            data.heightData[i] = (ushort)Math.Max(0.0, (planet.radius + height * modX + modY) * 100.0);
        }
    }
    protected new Vector3[] veinVectors = new Vector3[512];
    protected new EVeinType[] veinVectorTypes = new EVeinType[512];
    protected new int veinVectorCount;
    /// <summary>Stand-in: vein groups on the southern half only.</summary>
    public override void GenerateVeins()
    {
        PlanetRawData data = planet.data;
        var random = new DotNet35Random(planet.seed);
        veinVectorCount = 0;
        for (int group = 1; group <= VeinGroups; group++)
        {
            Vector3 direction = RandomDirection(random);
            if (direction.y > 0f) continue;
            if (data.QueryHeight(direction) < planet.radius) continue;
            veinVectors[veinVectorCount] = direction;
            veinVectorTypes[veinVectorCount] = (EVeinType)(1 + (group - 1) % 6);
            veinVectorCount++;
        }
        tmpVectors.Clear();
        for (int i = 0; i < veinVectorCount; i++)
        {
            tmpVectors.Add(new Vector2(veinVectors[i].x, veinVectors[i].z));
            Vector3 pos = veinVectors[i] * data.QueryHeight(veinVectors[i]);
            data.AddVeinData(NewVein(i + 1, veinVectorTypes[i], pos));
            data.EraseVegetableAtPoint(pos);
        }
        tmpGroupVectors.Clear();
        tmpPlacedVectors.Clear();
    }
}

public class ModeConfig
{
    public long solarSailEnergyPerTick;
    public long dysonNodeEnergyPerTick;
    public long dysonFrameEnergyPerTick;
    public long dysonShellEnergyPerTick;
}
public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    public int Length => dataArray.Length;
    public T Select(int id) { foreach (T proto in dataArray) if (proto.ID == id) return proto; return null; }
}
public class ItemProto : Proto
{
    public PrefabDesc prefabDesc;
}
