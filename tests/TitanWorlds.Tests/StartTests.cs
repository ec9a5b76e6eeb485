/*
 * Loads the plug-in through the BepInEx chainloader under a fresh temporary root and checks its
 * static state after start-up and teardown. The first test checks a successful install and the
 * config file it writes. The second fakes a different Unity major version and expects the plug-in
 * to stay inactive with a reason. The third loads a second plug-in from this assembly under
 * another mod's id and checks that quitting writes no log line with that mod's prefix. Each test
 * destroys what it loaded so later tests start clean.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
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
            // A new root for each test means the config file read below is the one this load
            // wrote.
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
            // Destroying the plug-in's game object is expected to clear IsActive.
            Assert.False(TitanWorldsPlugin.IsActive);
        }

        [Fact]
        public void PluginLoadedOnAnotherUnityMajorStaysInactiveWithTheReason()
        {
            // Application.unityVersion is static, so the original value is kept here and restored
            // in the finally block.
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

        [Fact]
        public void QuitWithAnotherBuildOfTheStationTipsModLoadedTouchesNothingOfIt()
        {
            Paths.SetRoot(System.IO.Path.Combine(TempFolder.Create(), "BepInEx"));
            BaseUnityPlugin plugin = Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
            // The plug-in found in the test assembly is OtherStationTipsBuild, which is registered
            // under the station-tips mod's id.
            BaseUnityPlugin other = Chainloader.LoadPlugins(typeof(StartTests).Assembly)[0];
            var lines = new List<string>();
            System.Action<LogLevel, string, string> written = (level, source, text) => lines.Add(text);
            ManualLogSource.LineWritten += written;
            try { DSPGame.HandleMonoApplicationQuit(); }
            finally
            {
                ManualLogSource.LineWritten -= written;
                // Removing its entry from PluginInfos keeps the fake mod from being seen by later
                // tests.
                Chainloader.PluginInfos.Remove(other.Info.Metadata.GUID);
                Object.Destroy(other.gameObject);
                Object.Destroy(plugin.gameObject);
            }
            Assert.DoesNotContain(lines, line => line.StartsWith("TW_UXASSIST"));
        }
    }

    /// <summary>A build of the station-tips mod other than the one the plug-in knows, under that mod's id.</summary>
    [BepInPlugin("org.soardev.uxassist", "Station tips mod", "0.0.1")]
    public class OtherStationTipsBuild : BaseUnityPlugin { }
}
