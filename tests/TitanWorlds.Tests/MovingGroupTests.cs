/*
 * The constructor builds and saves one two-member moving world, and each test loads that save
 * again and checks member motion, navigation handover, the star map controls, logistics, and
 * refusal when the experiment is off. Setup writes shared state in a fixed order: profile,
 * experiment flag, then the private static master field, and only after those NewGame, the save,
 * and destroying the data. Load therefore always starts from the saved file rather than from the
 * world still in memory.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using TitanWorlds.GameIntegration;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TitanWorlds.Tests
{
    /// <summary>
    /// A legacy wide two-star world (a moving group) loaded from its save. New games refuse wide
    /// designs, so the save is made as the earlier generator made it: the wide design handed to
    /// the generator through the selected-master field, in Peace mode, with the experiment on.
    /// </summary>
    public class MovingGroupTests : IDisposable
    {
        /// <summary>
        /// Returned by SelectedProfile.Load and used both for the config binding and for cleanup in
        /// Dispose.
        /// </summary>
        private readonly BaseUnityPlugin plugin;

        public MovingGroupTests()
        {
            plugin = SelectedProfile.Load(P2Profile.CreateNewGeneration(), "Wide");
            // The experiment flag must be on before NewGame, or the wide design would not generate
            // as a moving world.
            MovingStars = true;
            // The private static field is set by reflection to a template with 2 members,
            // bypassing the public selection.
            typeof(P2Runtime).GetField("_selectedMaster", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, MasterDesign.CreateNewTemplate(2));
            GameMain.data = new GameData();
            Assert.True(GameMain.data.NewGame(new GameDesc { galaxyAlgo = UniverseGen.algoVersion, galaxySeed = 42, starCount = 20, resourceMultiplier = 1f, isPeaceMode = true }));
            Assert.True(GameSave.SaveCurrentGame("wide"));
            // The in-memory game is destroyed so that each test builds its state only from the
            // saved file.
            GameMain.data.Destroy();
        }

        public void Dispose()
        {
            GameMain.data = null;
            UnityEngine.Object.Destroy(plugin.gameObject);
        }

        /// <summary>
        /// Write-only; Bind returns the plugin's existing entry for this section and key, and the
        /// new value is stored on it.
        /// </summary>
        private bool MovingStars { set => plugin.Config.Bind("Experimental", "EnableMovingStarSystems", false, "").Value = value; }

        private static GalaxyData Load()
        {
            // If the load fails, the assert message shows LastFailure.
            Assert.True(GameSave.LoadCurrentGame("wide"), TitanWorldsPlugin.LastFailure);
            return GameMain.data.galaxy;
        }

        [Fact]
        public void MembersMoveBetweenTicksAndCarryAPlayerLandedOnTheirPlanet()
        {
            GalaxyData galaxy = Load();
            Assert.True(MasterGalaxyAdapter.TryGetMemberCount(galaxy, out int members));
            Assert.Equal(2, members);
            // The player is placed on the first planet of star 1, which is one of the moving
            // members.
            PlanetData landed = galaxy.stars[1].planets[0];
            GameMain.data.localPlanet = landed;
            GameMain.data.mainPlayer = new Player { planetId = landed.id, uPosition = landed.uPosition };
            // After this first short tick, the baseline positions of the member, of star 2 (a
            // fixed star), and of the player are recorded.
            galaxy.GameTick(GameMain.data, 60, 60);
            VectorLF3 member = galaxy.stars[1].uPosition, fixedStar = galaxy.stars[2].uPosition, player = GameMain.data.mainPlayer.uPosition;

            galaxy.GameTick(GameMain.data, 3600 * 60, 3600 * 60);
            VectorLF3 moved = galaxy.stars[1].uPosition - member;
            // After a long tick the member has moved more than 1000, star 2 has not moved, and the
            // player has moved by the same distance as the member.
            Assert.True(moved.magnitude > 1000.0);
            Assert.Equal(fixedStar, galaxy.stars[2].uPosition);
            Assert.Equal(moved.magnitude, (GameMain.data.mainPlayer.uPosition - player).magnitude, 3);
            // The astro table must track the star's new position.
            Assert.Equal(galaxy.stars[1].uPosition, galaxy.astrosData[galaxy.stars[1].astroId].uPos);
            // A member's planets keep their orbit around where the star will be one tick on.
            Assert.Equal(landed.orbitRadius * 40000.0, (landed.uPositionNext - galaxy.astrosData[galaxy.stars[1].astroId].uPosNext).magnitude, 3);
        }

        [Fact]
        public void NavigationHandsOverToAMemberStarOnlyWhenItIsClearlyNearer()
        {
            GalaxyData galaxy = Load();
            galaxy.GameTick(GameMain.data, 60, 60);
            StarData first = galaxy.stars[0], second = galaxy.stars[1];
            GameMain.data.localStar = first;
            GameMain.data.mainPlayer = new Player();
            VectorLF3 across = second.uPosition - first.uPosition;
            StarData nearest = null; PlanetData planet = null;

            // Just past the midpoint (0.502) the current star is still kept; at 0.9 of the way the
            // second star takes over, which shows a margin before handover.
            GameMain.data.mainPlayer.uPosition = first.uPosition + across * 0.502;
            GameMain.data.GetNearestStarPlanet(ref nearest, ref planet);
            Assert.Same(first, nearest);

            GameMain.data.mainPlayer.uPosition = first.uPosition + across * 0.9;
            // Nearest is set back to the first star so that the second lookup starts from the same
            // current star.
            nearest = first;
            GameMain.data.GetNearestStarPlanet(ref nearest, ref planet);
            Assert.Same(second, nearest);
        }

        [Fact]
        public void StarMapShowsAButtonPerMemberAndOneFocusesItsStar()
        {
            GalaxyData galaxy = Load();
            GameMain.data.localStar = galaxy.stars[0];
            UIStarmap map = CustomWorldTests.OpenStarmap();
            try
            {
                // The star map shows a header for the starting system with its star count, and one
                // button per member labelled with a letter and the star's name.
                Assert.Contains(map.screenCanvas.GetComponentsInChildren<Text>(), t => t.text == "Starting system · 2 stars");
                map.screenCanvas.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == "B · " + galaxy.stars[1].displayName).onClick.Invoke();
                Assert.Same(galaxy.stars[1], map.focusStar.star);
            }
            finally { CustomWorldTests.Close(map); }
        }

        [Fact]
        public void LogisticsVesselsDoNotDispatchToOrFromAMovingStar()
        {
            GalaxyData galaxy = Load();
            var member = new StationComponent { planetId = galaxy.stars[1].planets[0].id };
            var fixedA = new StationComponent { planetId = galaxy.stars[2].planets[0].id };
            var fixedB = new StationComponent { planetId = galaxy.stars[3].planets[0].id };
            // A station on a member planet can neither send nor receive ships, while a dispatch
            // between two fixed-star stations still goes through.
            Assert.False(member.DispatchSupplyShip(fixedA));
            Assert.False(fixedA.DispatchDemandShip(member));
            Assert.True(fixedA.DispatchSupplyShip(fixedB));
        }

        [Fact]
        public void WithoutTheExperimentTheMovingWorldIsRefused()
        {
            // With the flag turned off before loading, the saved moving world is refused and the
            // failure names the setting.
            MovingStars = false;
            Assert.ThrowsAny<Exception>(() => GameSave.LoadCurrentGame("wide"));
            Assert.Contains("EnableMovingStarSystems", TitanWorldsPlugin.LastFailure);
        }
    }
}
