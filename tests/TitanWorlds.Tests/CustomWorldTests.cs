/*
 * Tests that load a selected profile and generate a 20-star Peace-mode galaxy from seed 42, then
 * check the resulting world. The checks cover the world's contract and its JSON round trip, save
 * and load with a sidecar metadata file, the star map finder, and the size badges on planets. The
 * constructor and Dispose set and clear the shared static GameMain.data, and xUnit builds a new
 * instance for each test, so every test starts from a freshly generated game. OpenStarmap and
 * Close build and tear down a star map; MovingGroupTests uses them too and must call them as a
 * pair.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using TitanWorlds.Diagnostics;
using TitanWorlds.GameIntegration;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TitanWorlds.Tests
{
    /// <summary>A Titan Worlds world: the globally selected profile (a natural layout) shapes the new game.</summary>
    public class CustomWorldTests : IDisposable
    {
        /// <summary>
        /// Returned by SelectedProfile.Load and kept only so that Dispose can destroy its game
        /// object.
        /// </summary>
        private readonly BaseUnityPlugin plugin;

        public CustomWorldTests()
        {
            // The profile is loaded before NewGame runs, so it is already selected when the galaxy
            // is generated.
            plugin = SelectedProfile.Load(P2Profile.CreateNewGeneration(PlanetaryLayout.CreatePeripheral()), "World");
            GameMain.data = new GameData();
            // NewGame reports success as a bool, so a failed generation stops the test here
            // instead of failing later.
            Assert.True(GameMain.data.NewGame(new GameDesc { galaxyAlgo = UniverseGen.algoVersion, galaxySeed = 42, starCount = 20, resourceMultiplier = 1f, isPeaceMode = true }));
        }

        public void Dispose()
        {
            // Cleared so that no game data outlives this test instance.
            GameMain.data = null;
            UnityEngine.Object.Destroy(plugin.gameObject);
        }

        [Fact]
        public void SelectedProfileBuildsAWorldWithEnlargedPlanetsFromAContractThatSurvivesJson()
        {
            // The contract is looked up from the generated galaxy, so a null here means the
            // profile was not applied.
            P2Contract contract = P2Runtime.ContractFor(GameMain.data.galaxy);
            Assert.NotNull(contract);
            // A radius above 200 counts as enlarged; the badge tests below use the same base of
            // 200 when they compute size ratios.
            Assert.Contains(GameMain.data.galaxy.stars, star => System.Array.Exists(star.planets, planet => planet.type != EPlanetType.Gas && planet.realRadius > 200f));
            Assert.True(P2Contract.DescriptorIsCustom(GameMain.data.gameDesc));
            string json = P2ContractJson.ToCanonicalJson(contract);
            // The parse and re-serialize must reproduce the same canonical text, and the SHA-256
            // of the rebuilt contract must match the original's.
            P2Contract back = P2ContractJson.FromJson(JsonValue.Parse(json));
            Assert.Equal(json, P2ContractJson.ToCanonicalJson(back));
            Assert.Equal(P2ContractJson.ComputeContractSha256(contract), P2ContractJson.ComputeContractSha256(back));
        }

        [Fact]
        public void SavedWorldLoadsBackWithItsSidecarAndATamperedSidecarIsRefused()
        {
            // This is the hash recorded when the constructor generated the world, and loading the
            // save must reproduce it.
            string generated = TitanWorldsPlugin.LastSnapshotHash;
            Assert.True(GameSave.SaveCurrentGame("custom"));
            // The sidecar path is derived from the save path, and the sidecar must exist as soon
            // as the save succeeds.
            string sidecar = TitanWorlds.Persistence.SaveMetadataStore.SidecarPath(GameSave.SavePath("custom"));
            Assert.True(File.Exists(sidecar));
            Assert.True(GameSave.LoadCurrentGame("custom"));
            Assert.Equal(generated, TitanWorldsPlugin.LastSnapshotHash);

            // Renaming the "seed" key to "seeds" leaves the JSON valid but breaks the metadata, so
            // the load must throw and record a failure that mentions metadata.
            File.WriteAllText(sidecar, File.ReadAllText(sidecar).Replace("\"seed\"", "\"seeds\""));
            Assert.ThrowsAny<Exception>(() => GameSave.LoadCurrentGame("custom"));
            Assert.Contains("metadata", TitanWorldsPlugin.LastFailure);
        }

        [Fact]
        public void WorldWhoseSaveChangedAfterItsSidecarWasWrittenIsRefused()
        {
            Assert.True(GameSave.SaveCurrentGame("changed"));
            // Only the save file changes here while the sidecar stays as written, so the two no
            // longer agree and the load is refused.
            File.AppendAllText(GameSave.SavePath("changed"), "edited elsewhere");
            Assert.ThrowsAny<Exception>(() => GameSave.LoadCurrentGame("changed"));
            Assert.Contains("metadata", TitanWorldsPlugin.LastFailure);
        }

        /// <summary>The game's star map on the world, as its UI opens it: a 1920×1080 screen canvas, a camera and the game UI's star detail.</summary>
        internal static UIStarmap OpenStarmap()
        {
            // UIRoot and UIGame are created first because Close later finds the root through
            // UIRoot.instance and destroys it.
            UIRoot root = new GameObject("UI Root").AddComponent<UIRoot>();
            root.uiGame = new GameObject("Game UI").AddComponent<UIGame>();
            root.uiGame.starDetail = new GameObject("Star detail").AddComponent<UIStarDetail>();
            root.uiGame.starDetail.typeText = new GameObject("Type", typeof(RectTransform)).AddComponent<Text>();
            var map = new GameObject("Starmap", typeof(RectTransform)).AddComponent<UIStarmap>();
            // A child of the map with a 1920×1080 RectTransform that acts as the screen; the mouse
            // positions in the camera test are given in this space.
            map.starmapScreenUI = new GameObject("Starmap screen", typeof(RectTransform));
            map.starmapScreenUI.transform.SetParent(map.transform, false);
            ((RectTransform)map.starmapScreenUI.transform).sizeDelta = new Vector2(1920f, 1080f);
            map.screenCanvas = map.starmapScreenUI.AddComponent<Canvas>();
            map.screenCameraController = new GameObject("Starmap camera").AddComponent<StarmapCamera>();
            map.screenCameraController.uiStarmap = map;
            // The map is opened and then given one late update, so that its labels and children
            // exist before callers query them.
            map._Open();
            map._LateUpdate();
            return map;
        }

        internal static void Close(UIStarmap map)
        {
            // The root goes first, then the map is closed, freed and destroyed, and the separate
            // camera object is destroyed last.
            UnityEngine.Object.Destroy(UIRoot.instance.gameObject);
            map._Close();
            map._Free();
            map._Destroy();
            UnityEngine.Object.Destroy(map.screenCameraController.gameObject);
        }

        /// <summary>
        /// Single fails the test if no button, or more than one button, has this name.
        /// </summary>
        private static void Click(UIStarmap map, string name) => map.GetComponentsInChildren<Button>().Single(b => b.name == name).onClick.Invoke();

        /// <summary>
        /// Returns the text of the single Text whose content matches the regex; zero or several
        /// matches throw.
        /// </summary>
        private static string Shown(UIStarmap map, string pattern) => map.GetComponentsInChildren<Text>().Single(t => System.Text.RegularExpressions.Regex.IsMatch(t.text, pattern)).text;

        /// <summary>
        /// Reads each Text under a "Size pill" parent as a number after stripping the trailing ×,
        /// using invariant culture; for example "1.5×" becomes 1.5.
        /// </summary>
        private static double[] RowSizes(UIStarmap map) => map.GetComponentsInChildren<Text>()
            .Where(t => t.transform.parent.name == "Size pill").Select(t => double.Parse(t.text.TrimEnd('×'), System.Globalization.CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void StarMapFinderListsBodiesLargestFirstByPagesOf32AndASizeFilterOrSearchNarrowsThem()
        {
            UIStarmap map = OpenStarmap();
            try
            {
                Click(map, "Titan Worlds Finder Toggle");
                int bodies = GameMain.data.galaxy.stars.Sum(star => star.planets.Length);
                // Before any filtering, the matched count and the total are both the number of
                // planets in the galaxy.
                Assert.Equal(bodies + " / " + bodies + " matches", Shown(map, "matches$"));
                double[] sizes = RowSizes(map);
                // The first page holds exactly 32 rows, which needs a galaxy with at least 32
                // bodies.
                Assert.Equal(32, sizes.Length);
                Assert.Equal(sizes.OrderByDescending(size => size), sizes);
                // The page count is a ceiling division; with 70 bodies, (70 + 31) / 32 = 3, so the
                // pager reads "1 / 3".
                Assert.Equal("1 / " + (bodies + 31) / 32, Shown(map, @"^\d+ / \d+$"));
                Click(map, "Next");
                Assert.StartsWith("2 / ", Shown(map, @"^\d+ / \d+$"));

                // The size filter keeps only rows of 1.5× or more and sends the pager back to page
                // 1, even though Next was pressed before.
                Click(map, "Size");
                Assert.All(RowSizes(map), size => Assert.True(size >= 1.5));
                Assert.StartsWith("1 / ", Shown(map, @"^\d+ / \d+$"));
                // Reset clears the size filter, so the search that follows is narrowed only by the
                // star name.
                Click(map, "Reset");
                StarData star = GameMain.data.galaxy.stars[2];
                map.GetComponentsInChildren<InputField>().Single(field => field.name == "Search").text = star.displayName;
                // Result rows are told apart by a parent named "Result …" and a font size of 16,
                // and each one must begin with the star's name and a space.
                Assert.All(map.GetComponentsInChildren<Text>().Where(t => t.transform.parent.name.StartsWith("Result ") && t.fontSize == 16), row => Assert.StartsWith(star.displayName + " ", row.text));
                // The search matches exactly as many bodies as the chosen star has planets.
                Assert.Equal(star.planets.Length + " / " + bodies + " matches", Shown(map, "matches$"));
            }
            finally { Close(map); }
        }

        [Fact]
        public void OpenFinderKeepsTheMouseFromTurningTheStarMapCamera()
        {
            UIStarmap map = OpenStarmap();
            try
            {
                Click(map, "Titan Worlds Finder Toggle");
                // The rotate button is held and the mouse axis is set directly, which is the input
                // that would normally turn the camera.
                VFInput._cameraRTSRotateButton.pressing = true;
                VFInput.mouseMoveAxis = new Vector2(5f, 0f);
                Input.mousePosition = new Vector3(100f, 100f, 0f);
                map._Update();
                // With the pointer at (100, 100) and the finder open, the camera does not turn and
                // the axis value is left as it was rather than being consumed.
                Assert.Equal(Vector2.zero, map.screenCameraController.orbitAngles);
                Assert.Equal(new Vector2(5f, 0f), VFInput.mouseMoveAxis);
                // At (1000, 900) the same input does turn the camera, by exactly the axis value.
                Input.mousePosition = new Vector3(1000f, 900f, 0f);
                map._Update();
                Assert.Equal(new Vector2(5f, 0f), map.screenCameraController.orbitAngles);
            }
            finally
            {
                // The static button state is reset in finally so that a held button does not carry
                // over into other tests.
                VFInput._cameraRTSRotateButton.pressing = false;
                Close(map);
            }
        }

        [Fact]
        public void StarMapPlanetLabelsAndThePlanetDetailHeaderShowEachPlanetsSizeTier()
        {
            UIStarmap map = OpenStarmap();
            try
            {
                foreach (UIStarmapPlanet label in map.planetUIs.Where(label => label.planet.type != EPlanetType.Gas))
                {
                    // The ratio is realRadius / 200 rounded to three places; a radius of 250 gives
                    // 1.25, shown as "1.25×".
                    double ratio = Math.Round(label.planet.realRadius / 200.0, 3);
                    Text caption = label.nameText.transform.Find("Titan Worlds starmap badge").Find("Caption").GetComponent<Text>();
                    Assert.Equal(ratio.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "×", caption.text);
                    // Tier 2 applies from 4× upward, tier 1 above 1×, and tier 0 otherwise; for
                    // example 1.0 gives 0, 1.25 gives 1 and 4.0 gives 2.
                    TitanWorlds.UI.DspTheme.SizeBadgeTierColors(ratio >= 4 ? 2 : ratio > 1 ? 1 : 0, out Color fill, out _, out _);
                    Assert.Equal(fill, label.nameText.transform.Find("Titan Worlds starmap badge").GetComponent<Image>().color);
                }
                // This ensures that at least one enlarged body was checked, so the loop above
                // cannot pass without testing anything.
                Assert.Contains(map.planetUIs, label => label.planet.type != EPlanetType.Gas && label.planet.realRadius > 200f);
            }
            finally { Close(map); }

            // The galaxy outlives the closed map, so the planet detail check reuses an enlarged
            // planet from it.
            PlanetData large = GameMain.data.galaxy.stars.SelectMany(star => star.planets).First(planet => planet.type != EPlanetType.Gas && planet.realRadius > 200f);
            var detail = new GameObject("Planet detail", typeof(RectTransform)).AddComponent<UIPlanetDetail>();
            // The name input sits inside a "Header" object, and the size label is expected to
            // appear as a child of that header.
            var header = new GameObject("Header", typeof(RectTransform));
            header.transform.SetParent(detail.transform, false);
            detail.nameInput = new GameObject("Name", typeof(RectTransform)).AddComponent<InputField>();
            detail.nameInput.transform.SetParent(header.transform, false);
            detail.planet = large;
            // Called by hand after the planet is assigned, as the game would do when the detail
            // panel receives a planet.
            detail.OnPlanetDataSet();
            Assert.Equal(Math.Round(large.realRadius / 200.0, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "×",
                header.transform.Find("Titan Worlds planet size").GetComponentInChildren<Text>(true).text);
            UnityEngine.Object.Destroy(detail.gameObject);
        }
    }
}
