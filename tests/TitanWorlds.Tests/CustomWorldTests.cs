using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TitanWorlds.Configuration;
using TitanWorlds.Diagnostics;
using TitanWorlds.GameIntegration;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using Xunit;

namespace TitanWorlds.Tests
{
    /// <summary>A Titan Worlds world: the globally selected profile (a natural layout) shapes the new game.</summary>
    public class CustomWorldTests : IDisposable
    {
        private readonly BaseUnityPlugin plugin;

        public CustomWorldTests()
        {
            string folder = TempFolder.Create();
            Paths.SetRoot(Path.Combine(folder, "BepInEx"));
            GameConfig.gameSaveFolder = Path.Combine(folder, "saves");
            P2Profile profile = P2Profile.CreateNewGeneration(PlanetaryLayout.CreatePeripheral());
            profile.Name = "World";
            ProfileStore.WriteProfileFile(profile);
            ProfileStore.SelectProfile("World");
            plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
            GameMain.data = new GameData();
            Assert.True(GameMain.data.NewGame(new GameDesc { galaxyAlgo = UniverseGen.algoVersion, galaxySeed = 42, starCount = 20, resourceMultiplier = 1f, isPeaceMode = true }));
        }

        public void Dispose()
        {
            GameMain.data = null;
            UnityEngine.Object.Destroy(plugin.gameObject);
        }

        [Fact]
        public void SelectedProfileBuildsAWorldWithEnlargedPlanetsFromAContractThatSurvivesJson()
        {
            P2Contract contract = P2Runtime.ContractFor(GameMain.data.galaxy);
            Assert.NotNull(contract);
            Assert.Contains(GameMain.data.galaxy.stars, star => System.Array.Exists(star.planets, planet => planet.type != EPlanetType.Gas && planet.realRadius > 200f));
            Assert.True(P2Contract.DescriptorIsCustom(GameMain.data.gameDesc));
            string json = P2ContractJson.ToCanonicalJson(contract);
            P2Contract back = P2ContractJson.FromJson(JsonValue.Parse(json));
            Assert.Equal(json, P2ContractJson.ToCanonicalJson(back));
            Assert.Equal(P2ContractJson.ComputeContractSha256(contract), P2ContractJson.ComputeContractSha256(back));
        }

        [Fact]
        public void SavedWorldLoadsBackWithItsSidecarAndATamperedSidecarIsRefused()
        {
            string generated = TitanWorldsPlugin.LastSnapshotHash;
            Assert.True(GameSave.SaveCurrentGame("custom"));
            string sidecar = TitanWorlds.Persistence.SaveMetadataStore.SidecarPath(GameSave.SavePath("custom"));
            Assert.True(File.Exists(sidecar));
            Assert.True(GameSave.LoadCurrentGame("custom"));
            Assert.Equal(generated, TitanWorldsPlugin.LastSnapshotHash);

            File.WriteAllText(sidecar, File.ReadAllText(sidecar).Replace("\"seed\"", "\"seeds\""));
            Assert.ThrowsAny<Exception>(() => GameSave.LoadCurrentGame("custom"));
            Assert.Contains("metadata", TitanWorldsPlugin.LastFailure);
        }

        [Fact]
        public void WorldWhoseSaveChangedAfterItsSidecarWasWrittenIsRefused()
        {
            Assert.True(GameSave.SaveCurrentGame("changed"));
            File.AppendAllText(GameSave.SavePath("changed"), "edited elsewhere");
            Assert.ThrowsAny<Exception>(() => GameSave.LoadCurrentGame("changed"));
            Assert.Contains("metadata", TitanWorldsPlugin.LastFailure);
        }
    }
}
