/*
 * Starts worlds through the plug-in's setup window, then drives the game's own code on them: Dyson
 * sphere creation, star lights, terrain and vein generation, the universe simulator, the star map
 * and player gravity. InWorldStartedFromWindow is the shared frame. It loads the plug-in, applies
 * an edit to the window, presses start and picks the first goal, then runs the checks and resets
 * the game statics. The edits only press labelled controls, so the tests depend on the window's
 * English captions. The save-and-load cases compare the snapshot hash before and after to show the
 * galaxy rebuilds the same.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TitanWorlds.GameIntegration;
using TitanWorlds.Plugin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TitanWorlds.Tests
{
    /// <summary>Worlds started from the setup window, run through the game's ticks and simulators.</summary>
    public class RuntimeTests
    {
        /// <summary>Loads the plug-in, starts a new game from the setup window after the edit, runs the checks, then quits the world.</summary>
        private static void InWorldStartedFromWindow(System.Action<Canvas> edit, System.Action checks)
        {
            TempFolder.UseForGame();
            BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
            try
            {
                StartFromWindow(edit);
                checks();
            }
            finally
            {
                // The GameMain statics outlive the test, so the data, tick and camera that these
                // checks set are reset here, even when a check throws.
                GameMain.data = null;
                GameMain.gameTick = 0;
                GameCamera.main = null;
                Object.Destroy(plugin.gameObject);
            }
        }

        /// <summary>
        /// The three presses follow the window's path to the option: the advanced section, then
        /// master mode, then central binary.
        /// </summary>
        private static void CentralBinary(Canvas canvas)
        {
            SetupWindowTests.Press(canvas, "▸ Advanced & experimental");
            SetupWindowTests.Press(canvas, "Master mode");
            SetupWindowTests.Press(canvas, "Central binary");
        }

        private static void StartFromWindow(System.Action<Canvas> edit)
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            UIGalaxySelect screen = SetupWindowTests.OpenWindow(canvas);
            edit(canvas);
            // Sixty frames run after the edit, so the game that starts follows the edited draft.
            for (int frame = 0; frame < 60; frame++) { screen._Update(); FrameLoop.RunFrame(); }
            SetupWindowTests.Press(canvas, "Start new game ▶");
            // Choosing goal 0 is the click that starts the new world; only after it are the window
            // closed and its canvas destroyed.
            screen.GoalSetting.OnGoalButtonClick(0);
            screen._Close();
            Object.Destroy(canvas.gameObject);
        }

        [Fact]
        public void RogueStartAnchorStarGivesNoLightGetsNoDysonSphereAndLoadsBackFromItsSave()
        {
            InWorldStartedFromWindow(canvas =>
            {
                SetupWindowTests.Press(canvas, "▸ Advanced & experimental");
                // The label is found by its exact text, then parents are climbed until one holds a
                // Toggle switch child, and that child's button is clicked.
                Transform row = canvas.GetComponentsInChildren<Text>().Single(t => t.text == "Rogue start (experimental)").transform;
                while (row.Find("Toggle switch") == null) row = row.parent;
                row.Find("Toggle switch").GetComponentInChildren<Button>().onClick.Invoke();
            }, () =>
            {
                // Single requires exactly one anchor star in the galaxy.
                StarData anchor = GameMain.data.galaxy.stars.Single(VirtualAnchorRuntime.IsAnchor);
                StarData other = GameMain.data.galaxy.stars.First(star => star != anchor);
                // The anchor gets no Dyson sphere, while another star does.
                Assert.Null(GameMain.data.CreateDysonSphere(anchor.index));
                Assert.NotNull(GameMain.data.CreateDysonSphere(other.index));

                var anchorLight = new GameObject("Anchor star").AddComponent<StarSimulator>();
                anchorLight.starData = anchor;
                anchorLight.sunLight = new GameObject("Anchor sun").AddComponent<Light>();
                var otherLight = new GameObject("Other star").AddComponent<StarSimulator>();
                otherLight.starData = other;
                otherLight.sunLight = new GameObject("Other sun").AddComponent<Light>();
                // After one frame the anchor's light is disabled and the other star's light stays
                // on.
                FrameLoop.RunFrame();
                Assert.False(anchorLight.sunLight.enabled);
                Assert.True(otherLight.sunLight.enabled);

                // The anchor world loads back from its save and sidecar as the same galaxy.
                string generated = TitanWorldsPlugin.LastSnapshotHash;
                // LastFailure is passed as the assertion message, so a failed load shows its
                // reason.
                Assert.True(GameSave.SaveCurrentGame("rogue"));
                Assert.True(GameSave.LoadCurrentGame("rogue"), TitanWorldsPlugin.LastFailure);
                Assert.Equal(generated, TitanWorldsPlugin.LastSnapshotHash);
                Assert.Single(GameMain.data.galaxy.stars, VirtualAnchorRuntime.IsAnchor);
            });
        }

        [Fact]
        public void ABirthWorldSizeChosenInTheWindowMakesTheStartingPlanetThatLarge()
        {
            InWorldStartedFromWindow(canvas =>
            {
                SetupWindowTests.Press(canvas, "Expert");
                SetupWindowTests.Press(canvas, "More planets");
                SetupWindowTests.Press(canvas, "3×");
            }, () =>
            {
                PlanetData birth = GameMain.data.galaxy.PlanetById(GameMain.data.galaxy.birthPlanetId);
                // The birth planet's real radius must match SizeChoices' rocky radius for choice 6
                // to three decimal places.
                Assert.Equal(TitanWorlds.Models.SizeChoices.EffectiveRadius(TitanWorlds.Models.PlanetSizeCategory.Rocky, 6), birth.realRadius, 3);
            });
        }

        /// <summary>Loads a planet as the game does: a height map over a spiral of surface directions, raised by the planet's own algorithm.</summary>
        private static PlanetAlgorithm LoadTerrain(PlanetData planet, double modX, double modY)
        {
            // Builds 400 unit directions. y steps by 1/200 from 0.9975 down to -0.9975, r keeps
            // each point on the unit sphere, and the angle grows by 2.4 radians per point, so the
            // points wind around in a spiral.
            Vector3[] directions = Enumerable.Range(0, 400).Select(i => { float y = 1f - (i + 0.5f) / 200f, r = Mathf.Sqrt(1f - y * y); return new Vector3(Mathf.Cos(i * 2.4f) * r, y, Mathf.Sin(i * 2.4f) * r); }).ToArray();
            // Heights start at zero, one per direction, and PlanetAuxData is built before the
            // algorithm is fetched and run.
            planet.data = new PlanetRawData(200) { vertices = directions, heightData = new ushort[directions.Length] };
            planet.aux = new PlanetAuxData(planet);
            PlanetAlgorithm algorithm = PlanetModelingManager.Algorithm(planet);
            algorithm.GenerateTerrain(modX, modY);
            return algorithm;
        }

        [Fact]
        public void AnEnlargedWorldGetsMoreVeinClustersThanTheNativeGroups()
        {
            InWorldStartedFromWindow(canvas => SetupWindowTests.Press(canvas, "Large worlds"), () =>
            {
                // Takes the first planet with algorithm id 1 at scale 3 or more.
                PlanetData planet = GameMain.data.galaxy.stars.SelectMany(star => star.planets).First(p => p.algoId == 1 && p.scale >= 3f);
                // Veins are placed after the terrain, on the same loaded data. The assertion reads
                // veinCursor less one as the number of veins.
                LoadTerrain(planet, planet.mod_x, planet.mod_y).GenerateVeins();
                // The stand-in game's own generator makes at most one vein per group, six in all.
                Assert.True(planet.data.veinCursor - 1 > 6);
            });
        }

        [Fact]
        public void AnEnlargedRockyWorldUnderAstrophysicalRulesGetsGentlerTerrainThanTheSameWorldUnregistered()
        {
            InWorldStartedFromWindow(canvas => SetupWindowTests.Press(canvas, "Large worlds"), () =>
            {
                GalaxyData galaxy = GameMain.data.galaxy;
                // Chooses a solid planet enlarged past 1.5×, not the birth planet and with no
                // water.
                PlanetData planet = galaxy.stars.SelectMany(star => star.planets).First(p => p.type != EPlanetType.Gas && p.scale > 1.5f && p.id != galaxy.birthPlanetId && p.waterItemId == 0);
                // A new PlanetData with the same seed, radius, scale and algorithm is not the
                // object held in the galaxy, so only the registration differs.
                var unregistered = new PlanetData { seed = planet.seed, radius = planet.radius, scale = planet.scale, algoId = planet.algoId };
                float Relief(PlanetData world)
                {
                    // Both worlds use the original planet's mod_x and mod_y, so the terrain input
                    // is the same for both.
                    LoadTerrain(world, planet.mod_x, planet.mod_y);
                    // Relief is the span between the highest and the lowest height.
                    return world.data.heightData.Max() - (float)world.data.heightData.Min();
                }
                Assert.True(Relief(planet) < Relief(unregistered));
            });
        }

        [Fact]
        public void CentralBinaryMembersMoveBetweenUniverseTicksAndItsHostGivesTheSystemsDysonLuminosityAndIntervalMemberBadgeAndMapCard()
        {
            InWorldStartedFromWindow(CentralBinary, () =>
            {
                GalaxyData galaxy = GameMain.data.galaxy;
                // The host becomes the local star, the player stands at its position, and a camera
                // is made, all before the simulator is created.
                CentralMultiStarSystem system = CentralMultiStarRuntime.Enumerate(galaxy).First();
                GameMain.data.localStar = system.Host;
                GameMain.data.mainPlayer = new Player { uPosition = system.Host.uPosition };
                GameCamera.main = new GameObject("Main camera").AddComponent<Camera>();
                GameMain.CreateUniverseSimulator(galaxy);
                UniverseSimulator universe = GameMain.universeSimulator;
                GameMain.gameTick = 0;
                // The tick at time 0 fixes the companion's starting position. The jump to tick
                // 36,000 at 600.0 s, sixty ticks per second, must then move both its universe
                // position and its drawn position.
                universe.GameTick(0.0);
                StarSimulator companion = universe.GetComponentsInChildren<StarSimulator>().Single(star => star.starData == system.VisualMembers[1]);
                VectorLF3 before = system.VisualMembers[1].uPosition;
                Vector3 drawn = companion.transform.position;
                GameMain.gameTick = 36000;
                universe.GameTick(600.0);
                Assert.NotEqual(before, system.VisualMembers[1].uPosition);
                Assert.NotEqual(drawn, companion.transform.position);

                // The host's Dyson luminosity is the whole system's, not its own star's.
                float own = (float)System.Math.Round(System.Math.Pow(system.Host.luminosity, 0.33) * 1000.0) / 1000f;
                // own is the host's luminosity raised to 0.33 and rounded to three decimals, the
                // figure the host would have on its own.
                Assert.Equal((float)system.Contract.DysonLumino, system.Host.dysonLumino);
                Assert.True(system.Host.dysonLumino > own);
                // Its Dyson sphere spans the system's frozen Dyson interval.
                DysonSphere sphere = GameMain.data.CreateDysonSphere(system.Host.index);
                // Orbit radii are AU times 40,000, rounded inward: ceiling for the minimum and
                // floor for the maximum. For example, 0.51234 AU gives 20,493.6, which becomes a
                // minimum of 20,494.
                Assert.Equal(System.Math.Ceiling(system.Contract.MinimumDysonAu * 40000d), sphere.minOrbitRadius);
                Assert.Equal(System.Math.Floor(system.Contract.MaximumDysonAu * 40000d), sphere.maxOrbitRadius);

                // On the star map the host's label carries the member count, and a card heads the members.
                UIStarmap map = CustomWorldTests.OpenStarmap();
                try
                {
                    Text host = map.starUIs.Single(label => label.star == system.Host).nameText;
                    // A system of two members shows 2S in the badge caption, while a star outside
                    // any system has no badge.
                    Assert.Equal(system.VisualMembers.Length + "S", host.transform.Find("Titan Worlds starmap badge").Find("Caption").GetComponent<Text>().text);
                    Assert.Null(map.starUIs.First(label => !CentralMultiStarRuntime.TryGet(label.star, out _)).nameText.transform.Find("Titan Worlds starmap badge"));
                    Assert.Contains(map.screenCanvas.GetComponentsInChildren<Text>(), t => t.text == "Central system · " + system.VisualMembers.Length + " stars");
                }
                finally { CustomWorldTests.Close(map); }
            });
        }

        [Fact]
        public void ACentralBinaryWorldLoadsBackFromItsSaveAsTheSameGalaxy()
        {
            InWorldStartedFromWindow(CentralBinary, () =>
            {
                string generated = TitanWorldsPlugin.LastSnapshotHash;
                Assert.True(GameSave.SaveCurrentGame("binary"));
                // Beyond the hash, the loaded galaxy must still hold at least one central system.
                Assert.True(GameSave.LoadCurrentGame("binary"), TitanWorldsPlugin.LastFailure);
                Assert.Equal(generated, TitanWorldsPlugin.LastSnapshotHash);
                Assert.NotEmpty(CentralMultiStarRuntime.Enumerate(GameMain.data.galaxy));
            });
        }

        [Fact]
        public void APlayerBesideACentralBinarysCompanionIsPulledByTheMembersNotTheHostAlone()
        {
            InWorldStartedFromWindow(CentralBinary, () =>
            {
                CentralMultiStarSystem system = CentralMultiStarRuntime.Enumerate(GameMain.data.galaxy).First();
                StarData companion = system.VisualMembers[1];
                Assert.True(CentralMultiStarRuntime.TryGetMembers(system.Host, out CentralStarKinematics members));
                // beside turns the host-to-companion vector by a right angle in the x-z plane, (x,
                // z) to (-z, x), and scales it to twice the companion's physics radius.
                VectorLF3 across = companion.uPosition - system.Host.uPosition;
                VectorLF3 beside = new VectorLF3(-across.z, 0.0, across.x).normalized * (companion.physicsRadius * 2.0);
                GameMain.data.localStar = system.Host;
                var controller = new PlayerController { gameData = GameMain.data, player = new Player { uPosition = companion.uPosition + beside } };
                controller.ApplyGravity();

                // The controller's gravity must exactly equal the member set's Gravity at the
                // player's position.
                Assert.Equal(members.Gravity(controller.player.uPosition), controller.universalGravity);
                VectorLF3 pull = controller.universalGravity.normalized;
                // Comparing dot products of unit vectors shows the pull points more toward the
                // companion than toward the host.
                double towardCompanion = VectorLF3.Dot(pull, (companion.uPosition - controller.player.uPosition).normalized);
                Assert.True(towardCompanion > VectorLF3.Dot(pull, (system.Host.uPosition - controller.player.uPosition).normalized));
            });
        }
    }
}
