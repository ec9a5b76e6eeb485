using BepInEx;
using BepInEx.Bootstrap;
using TitanWorlds.Plugin;
using UnityEngine;
using Xunit;

namespace TitanWorlds.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadedByTheLoaderInstallsEveryHookAndBindsItsOptions()
        {
            string root = System.IO.Path.Combine(TempFolder.Create(), "BepInEx");
            Paths.SetRoot(root);
            BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
            try
            {
                Assert.True(TitanWorldsPlugin.IsActive, TitanWorldsPlugin.InstallationError);
                Assert.Equal(246, TitanWorldsPlugin.InstalledPatchCount);
                string config = System.IO.File.ReadAllText(System.IO.Path.Combine(Paths.ConfigPath, "net.titanworlds.plugin.cfg"));
                Assert.Contains("AllowCollectorsOffEquator = True", config);
                Assert.Contains("EnableMovingStarSystems = False", config);
            }
            finally { Object.Destroy(plugin.gameObject); }
            Assert.False(TitanWorldsPlugin.IsActive);
        }

        [Fact]
        public void PluginLoadedOnAnotherUnityMajorStaysInactiveWithTheReason()
        {
            string unity = Application.unityVersion;
            Paths.SetRoot(System.IO.Path.Combine(TempFolder.Create(), "BepInEx"));
            Application.unityVersion = "2021.3.45f1";
            try
            {
                BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
                Assert.False(TitanWorldsPlugin.IsActive);
                Assert.Contains("unsupported major Unity runtime version 2021.3.45f1", TitanWorldsPlugin.InstallationError);
                Object.Destroy(plugin.gameObject);
            }
            finally { Application.unityVersion = unity; }
        }
    }
}
