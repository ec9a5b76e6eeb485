/*
 * Tests that install the plugin's enlarged-planet patches by loading the plugin assembly through
 * BepInEx's Chainloader, then call the game's own methods on hand-built planets and tools. Each
 * test instance points BepInEx at a new temporary root before loading, so configuration is written
 * there, and Dispose destroys the plugin object afterwards.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TitanWorlds.Plugin;
using UnityEngine;
using Xunit;

namespace TitanWorlds.Tests
{
    /// <summary>The enlarged-planet patches as the start installs them, called through the game's methods.</summary>
    public class EnlargedPlanetTests : System.IDisposable
    {
        private readonly BaseUnityPlugin plugin;

        public EnlargedPlanetTests()
        {
            // The root must be set before the plugin loads so that its config file is created in
            // the temporary folder.
            Paths.SetRoot(Path.Combine(TempFolder.Create(), "BepInEx"));
            // The first plugin that LoadPlugins returns from this assembly is taken as the Titan
            // Worlds plugin.
            plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
        }

        public void Dispose() => Object.Destroy(plugin.gameObject);

        [Fact]
        public void PathGridWidthFollowsALargePlanetsRadiusAndStaysVanillaOnANativeOne()
        {
            var native = new BuildTool_Path { planet = new PlanetData() };
            var large = new BuildTool_Path { planet = new PlanetData { scale = 2f } };
            Vector3 pole = Vector3.up, middle = new Vector3(1f, 1f, 0f).normalized;
            // The native planet keeps the game's own width at the pole, and a planet of scale 2
            // doubles it.
            Assert.Equal(1.254f, native.GetGridWidth(pole, pole), 4);
            Assert.Equal(2.508f, large.GetGridWidth(pole, pole), 4);
            // At 45° the large planet's width is twice the native one, to three decimal places.
            Assert.Equal(2f * native.GetGridWidth(middle, middle), large.GetGridWidth(middle, middle), 3);
        }

        [Fact]
        public void CollectorsOffTheEquatorFollowTheOption()
        {
            var giant = new PlanetData { type = EPlanetType.Gas, radius = 800f };
            // The collector sits on the surface of a gas giant of radius 800 (the direction is
            // normalized, then scaled by 800), well north of the equator.
            var preview = new BuildPreview { desc = new PrefabDesc { isCollectStation = true }, lpos = new Vector3(0f, 150f, 780f).normalized * 800f };
            var tool = new BuildTool_Click { planet = giant, cursorTarget = preview.lpos };
            tool.buildPreviews.Add(preview);
            // With the option left at its default, the off-equator collector passes its build
            // check.
            Assert.True(tool.CheckBuildConditions());
            Assert.Equal(EBuildCondition.Ok, preview.condition);

            // Bind returns the plugin's existing entry, and setting it to false makes the next
            // check refuse with NeedEquator.
            plugin.Config.Bind("Gameplay", "AllowCollectorsOffEquator", true, "").Value = false;
            Assert.False(tool.CheckBuildConditions());
            Assert.Equal(EBuildCondition.NeedEquator, preview.condition);
        }

        [Fact]
        public void StartSiteResourcesAndCapsuleOnAnEnlargedBirthPlanetKeepTheVanillaTravelAndLift()
        {
            var galaxy = new GalaxyData { birthPlanetId = 101 };
            var birth = new PlanetData { id = 101, galaxy = galaxy, scale = 2.5f };
            // Twenty seeds are tried so that the distance bound is checked across many generated
            // start sites.
            for (int seed = 1; seed <= 20; seed++)
            {
                birth.GenBirthPoints(new PlanetRawData(200), seed);
                // Even on a planet of scale 2.5, the first resource point stays between 15.5 and
                // 34.5 from the birth point.
                Assert.InRange((birth.birthResourcePoint0 - birth.birthPoint).magnitude, 15.5f, 34.5f);
                Assert.True(birth.birthPoint.magnitude > birth.realRadius);
            }

            // The opening guide sets the landing capsule down on the same lifted datum.
            var guide = new GuideMissionStandardMode { localPlanet = birth };
            guide.CreateSpaceCapsuleVegetable();
            // The capsule sits at realRadius + 0.2 × scale, which for scale 2.5 is realRadius +
            // 0.5.
            Assert.Equal(birth.realRadius + 0.2f * birth.scale, guide.capsuleLPos.magnitude, 3);
        }
    }
}
