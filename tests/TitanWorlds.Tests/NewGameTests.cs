/*
 * Runs the game's NewGame and save-and-load calls with the plug-in loaded from its own assembly,
 * then checks the figures the plug-in leaves in static fields of TitanWorldsPlugin: a count of
 * successful generations, the context of the last hook, the star count, the snapshot hash and the
 * diagnostic file path. Each test loads the plug-in and sets GameMain.data. A finally block then
 * clears GameMain.data and destroys the plug-in's object, because both outlive the test.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TitanWorlds.Plugin;
using Xunit;

namespace TitanWorlds.Tests
{
    public class NewGameTests
    {
        [Fact]
        public void NewGameRunsThroughTheHooksWhichValidateTheGalaxyAndWriteItsDiagnostics()
        {
            // The root is set before the plug-in loads, so anything the plug-in takes from Paths
            // while loading uses this temp folder.
            Paths.SetRoot(Path.Combine(TempFolder.Create(), "BepInEx"));
            BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
            try
            {
                // The counter is static and is not reset between tests, so the check is relative:
                // 3 before must be 4 after.
                int before = TitanWorldsPlugin.SuccessfulGenerations;
                var desc = new GameDesc { galaxyAlgo = UniverseGen.algoVersion, galaxySeed = 77, starCount = 24, resourceMultiplier = 1f, isPeaceMode = true };
                GameMain.data = new GameData();
                Assert.True(GameMain.data.NewGame(desc));
                Assert.Equal(before + 1, TitanWorldsPlugin.SuccessfulGenerations);
                Assert.Equal("NewGame", TitanWorldsPlugin.LastContext);
                Assert.Equal(24, TitanWorldsPlugin.LastStarCount);
                Assert.True(File.Exists(TitanWorldsPlugin.LastDiagnosticPath));
                // The hash must appear in the file's text, which ties the file on disk to this
                // generation.
                Assert.Contains(TitanWorldsPlugin.LastSnapshotHash, File.ReadAllText(TitanWorldsPlugin.LastDiagnosticPath));
            }
            finally
            {
                GameMain.data = null;
                UnityEngine.Object.Destroy(plugin.gameObject);
            }
        }

        [Fact]
        public void SavedGameLoadsBackThroughTheHooksToTheSameGalaxy()
        {
            TempFolder.UseForGame();
            BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
            try
            {
                GameMain.data = new GameData();
                Assert.True(GameMain.data.NewGame(new GameDesc { galaxyAlgo = UniverseGen.algoVersion, galaxySeed = 5, starCount = 16, resourceMultiplier = 1f }));
                string generated = TitanWorldsPlugin.LastSnapshotHash;
                Assert.True(GameSave.SaveCurrentGame("round-trip"));
                // Loading goes back through the hooks, so the context becomes Load and the hash
                // must match the one from generation.
                Assert.True(GameSave.LoadCurrentGame("round-trip"));
                Assert.Equal("Load", TitanWorldsPlugin.LastContext);
                Assert.Equal(generated, TitanWorldsPlugin.LastSnapshotHash);
            }
            finally
            {
                GameMain.data = null;
                UnityEngine.Object.Destroy(plugin.gameObject);
            }
        }
    }
}
