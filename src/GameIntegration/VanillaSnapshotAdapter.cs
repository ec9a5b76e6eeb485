/*
 * Copies a game's generation settings and generated galaxy into plain snapshot objects.
 * CaptureInput records the descriptor before generation, and CaptureResult pairs it with the
 * galaxy, walking stars and then their planets. Values are read as they are. Enum names come from
 * per-thread caches, and astro records and graph nodes are added when they exist. Flags also
 * record whether the objects' back-references point where expected. Failures while reading come
 * out as TitanWorldsGenerationException.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.GameIntegration {
	public static class VanillaSnapshotAdapter {
		/// <summary>
		/// ThreadStatic gives each thread its own dictionaries so they need no locks; a field
		/// initializer would run on one thread only, so Names creates the caches on first use.
		/// </summary>
		[ThreadStatic]
		private static EnumNameCaches _enumNames;
		private sealed class EnumNameCaches {
			internal readonly Dictionary<EStarType, string> StarType = new Dictionary<EStarType, string>();
			internal readonly Dictionary<ESpectrType, string> Spectr = new Dictionary<ESpectrType, string>();
			internal readonly Dictionary<EAstroType, string> Astro = new Dictionary<EAstroType, string>();
			internal readonly Dictionary<EPlanetType, string> PlanetType = new Dictionary<EPlanetType, string>();
			internal readonly Dictionary<EPlanetSingularity, string> Singularity = new Dictionary<EPlanetSingularity, string>();
		}

		private static EnumNameCaches Names => _enumNames ?? (_enumNames = new EnumNameCaches());

		/// <summary>
		/// Calls ToString once per enum value per thread and serves later calls from the cache.
		/// </summary>
		private static string NameOf<TEnum>(Dictionary<TEnum, string> cache, TEnum value) where TEnum : struct, Enum {
			string name;
			if (!cache.TryGetValue(value, out name)) {
				name = value.ToString();
				cache[value] = name;
			}
			return name;
		}

		/// <summary>
		/// The theme ids are cloned, so later changes to the descriptor don't reach the snapshot.
		/// </summary>
		public static GenerationInput CaptureInput(GameDesc gameDesc) {
			if (gameDesc == null) {
				throw new TitanWorldsGenerationException("Input", "gameDesc", "generation descriptor is missing.");
			}
			return new GenerationInput {
				AlgorithmVersion = gameDesc.galaxyAlgo,
				Seed = gameDesc.galaxySeed,
				RequestedStarCount = gameDesc.starCount,
				ResourceMultiplier = gameDesc.resourceMultiplier,
				RequestedThemeIds = gameDesc.savedThemeIds == null ? null : (int[])gameDesc.savedThemeIds.Clone(),
				CreationVersion = gameDesc.creationVersion.ToFullString(),
				StarNameLcid = gameDesc.starNameLCID,
				PlayerProto = gameDesc.playerProto,
				IsPeaceMode = gameDesc.isPeaceMode,
				IsSandboxMode = gameDesc.isSandboxMode,
				Combat = CaptureCombat(gameDesc.combatSettings)
			};
		}

		/// <summary>
		/// Input is checked before the galaxy; a null star array gives an empty star list, and null
		/// entries stay null at the same index.
		/// </summary>
		public static GalaxySnapshot CaptureResult(GalaxyData galaxy, GenerationInput input) {
			if (input == null) {
				throw new TitanWorldsGenerationException("Capture", "input", "generation input snapshot is missing.");
			}
			if (galaxy == null) {
				throw new TitanWorldsGenerationException("Capture", "galaxy", "generation returned no galaxy.");
			}
			try {
				EnumNameCaches names = Names;
				StarData[] sourceStars = galaxy.stars;
				StarSnapshot[] stars = new StarSnapshot[sourceStars?.Length ?? 0];
				AstroData[] astros = galaxy.astrosData;
				StarGraphNode[] graphNodes = galaxy.graphNodes;
				for (int starIndex = 0; starIndex < stars.Length; starIndex++) {
					StarData source = sourceStars[starIndex];
					if (source != null) {
						stars[starIndex] = CaptureStar(galaxy, source, starIndex, astros, graphNodes, names);
					}
				}
				return new GalaxySnapshot {
					Input = input,
					StarCount = galaxy.starCount,
					BirthStarId = galaxy.birthStarId,
					BirthPlanetId = galaxy.birthPlanetId,
					Stars = stars
				};
			} catch (TitanWorldsGenerationException) {
				throw;
			} catch (Exception exception) {
				throw new TitanWorldsGenerationException("Capture", "galaxy", "could not read the generated vanilla objects (" + exception.GetType().Name + ").", exception);
			}
		}

		/// <summary>
		/// index is the star's position in the galaxy array, and the graph node is looked up by
		/// that position, not by star.index.
		/// </summary>
		private static StarSnapshot CaptureStar(GalaxyData galaxy, StarData star, int index, AstroData[] astros, StarGraphNode[] nodes, EnumNameCaches names) {
			StarSnapshot snapshot = new StarSnapshot {
				Id = star.id,
				Index = star.index,
				Seed = star.seed,
				GalaxyBackReferenceValid = ReferenceEquals(star.galaxy, galaxy),
				AstroId = star.astroId,
				Type = NameOf(names.StarType, star.type),
				SpectralType = NameOf(names.Spectr, star.spectr),
				X = star.position.x,
				Y = star.position.y,
				Z = star.position.z,
				Mass = star.mass,
				Lifetime = star.lifetime,
				Age = star.age,
				Temperature = star.temperature,
				Luminosity = star.luminosity,
				Radius = star.radius,
				HabitableRadius = star.habitableRadius,
				LightBalanceRadius = star.lightBalanceRadius,
				DysonRadius = star.dysonRadius,
				OrbitScaler = star.orbitScaler,
				ResourceCoefficient = star.resourceCoef,
				SafetyFactor = star.safetyFactor,
				InitialHiveCount = star.initialHiveCount,
				MaxHiveCount = star.maxHiveCount,
				PlanetCount = star.planetCount
			};
			AstroData starAstro;
			// The star's astro record is looked up by its astroId, and the record's own id is
			// stored separately for comparison.
			if (TryAstro(astros, star.astroId, out starAstro)) {
				snapshot.AstroPresent = true; snapshot.AstroRecordId = starAstro.id; snapshot.AstroType = NameOf(names.Astro, starAstro.type); snapshot.AstroParentId = starAstro.parentId; snapshot.AstroRadius = starAstro.uRadius;
			}
			if (nodes != null && index < nodes.Length && nodes[index] != null) {
				snapshot.GraphNodePresent = true;
				snapshot.GraphNodeIndex = nodes[index].index;
				snapshot.GraphNodeX = nodes[index].pos.x;
				snapshot.GraphNodeY = nodes[index].pos.y;
				snapshot.GraphNodeZ = nodes[index].pos.z;
			}
			PlanetData[] planets = star.planets;
			// A null planet array gives an empty list; null planets stay null at their positions.
			PlanetSnapshot[] planetSnapshots = new PlanetSnapshot[planets?.Length ?? 0];
			for (int planetIndex = 0; planetIndex < planetSnapshots.Length; planetIndex++) {
				PlanetData planet = planets[planetIndex];
				if (planet != null) {
					planetSnapshots[planetIndex] = CapturePlanet(galaxy, star, planet, planets, planetIndex, astros, names);
				}
			}
			snapshot.Planets = planetSnapshots;
			return snapshot;
		}

		/// <summary>
		/// HostStarId is -1 with no host star and ParentPlanetId is 0 with no parent planet; the
		/// astro record is looked up by the planet's id.
		/// </summary>
		private static PlanetSnapshot CapturePlanet(GalaxyData galaxy, StarData star, PlanetData planet, PlanetData[] planets, int index, AstroData[] astros, EnumNameCaches names) {
			PlanetSnapshot snapshot = new PlanetSnapshot {
				Id = planet.id,
				Index = planet.index,
				Seed = planet.seed,
				InfoSeed = planet.infoSeed,
				HostStarId = planet.star == null ? -1 : planet.star.id,
				ParentPlanetId = planet.orbitAroundPlanet == null ? 0 : planet.orbitAroundPlanet.id,
				Number = planet.number,
				OrbitAround = planet.orbitAround,
				OrbitIndex = planet.orbitIndex,
				Type = NameOf(names.PlanetType, planet.type),
				Singularity = NameOf(names.Singularity, planet.singularity),
				Theme = planet.theme,
				ThemeResolvable = ThemeResolvable(planet.theme),
				AlgorithmId = planet.algoId,
				Style = planet.style,
				Precision = planet.precision,
				Segment = planet.segment,
				Radius = planet.radius,
				Scale = planet.scale,
				RealRadius = planet.realRadius,
				SunDistance = planet.sunDistance,
				OrbitRadius = planet.orbitRadius,
				OrbitInclination = planet.orbitInclination,
				OrbitLongitude = planet.orbitLongitude,
				OrbitalPeriod = planet.orbitalPeriod,
				OrbitPhase = planet.orbitPhase,
				Obliquity = planet.obliquity,
				RotationPeriod = planet.rotationPeriod,
				RotationPhase = planet.rotationPhase,
				ModX = planet.mod_x,
				ModY = planet.mod_y,
				WindStrength = planet.windStrength,
				Luminosity = planet.luminosity,
				WaterHeight = planet.waterHeight,
				WaterItemId = planet.waterItemId,
				GasTotalHeat = planet.gasTotalHeat,
				GasItems = planet.gasItems == null ? null : (int[])planet.gasItems.Clone(),
				GasSpeeds = ToDoubleArray(planet.gasSpeeds),
				GasHeatValues = ToDoubleArray(planet.gasHeatValues),
				HostStarBackReferenceValid = ReferenceEquals(planet.star, star),
				GalaxyBackReferenceValid = ReferenceEquals(planet.galaxy, galaxy),
				ParentPlanetReferenceNull = planet.orbitAroundPlanet == null,
				ParentPlanetBackReferenceValid = HasExpectedParentReference(planet, planets, index)
			};
			AstroData astro;
			if (TryAstro(astros, planet.id, out astro)) {
				snapshot.AstroPresent = true; snapshot.AstroRecordId = astro.id; snapshot.AstroType = NameOf(names.Astro, astro.type); snapshot.AstroParentId = astro.parentId; snapshot.AstroRadius = astro.uRadius;
			}
			return snapshot;
		}

		/// <summary>
		/// orbitAround 0 means orbiting the star, which is consistent only with no parent
		/// reference. Otherwise the parent must be an earlier planet in the same array that orbits
		/// the star, has the number orbitAround and is the same object. For example, a moon at
		/// index 3 with orbitAround 2 needs such a planet numbered 2 among indexes 0 to 2.
		/// </summary>
		private static bool HasExpectedParentReference(PlanetData planet, PlanetData[] planets, int index) {
			if (planet.orbitAround == 0) {
				return planet.orbitAroundPlanet == null;
			}
			if (planet.orbitAroundPlanet == null) {
				return false;
			}
			for (int i = 0; i < index; i++) {
				PlanetData parent = planets[i];
				if (parent != null && parent.orbitAround == 0 && parent.number == planet.orbitAround && ReferenceEquals(parent, planet.orbitAroundPlanet)) {
					return true;
				}
			}
			return false;
		}

		private static CombatSnapshot CaptureCombat(CombatSettings settings) {
			return new CombatSnapshot {
				Aggressiveness = settings.aggressiveness,
				InitialLevel = settings.initialLevel,
				InitialGrowth = settings.initialGrowth,
				InitialColonize = settings.initialColonize,
				MaxDensity = settings.maxDensity,
				GrowthSpeedFactor = settings.growthSpeedFactor,
				PowerThreatFactor = settings.powerThreatFactor,
				BattleThreatFactor = settings.battleThreatFactor,
				BattleExpFactor = settings.battleExpFactor
			};
		}

		/// <summary>
		/// Ids of zero or less are not resolvable, and any exception while looking up the theme
		/// counts as not resolvable.
		/// </summary>
		private static bool ThemeResolvable(int themeId) {
			try {
				return themeId > 0 && LDB.themes != null && LDB.themes.Select(themeId) != null;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Accepts any id inside the array, including 0; on failure astro is left at its default
		/// and false is returned.
		/// </summary>
		private static bool TryAstro(AstroData[] astros, int id, out AstroData astro) {
			astro = default;
			if (astros == null || id < 0 || id >= astros.Length) {
				return false;
			}
			astro = astros[id];
			return true;
		}

		/// <summary>
		/// A null array stays null; widening each float to double keeps its value exactly.
		/// </summary>
		private static double[] ToDoubleArray(float[] values) {
			if (values == null) {
				return null;
			}
			double[] output = new double[values.Length];
			for (int i = 0; i < values.Length; i++) {
				output[i] = values[i];
			}
			return output;
		}
	}
}
