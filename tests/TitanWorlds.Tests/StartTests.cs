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
                Assert.Equal(0, TitanWorldsPlugin.InstalledPatchCount);
                Object.Destroy(plugin.gameObject);
            }
            finally { Application.unityVersion = unity; }
        }
    }
}
