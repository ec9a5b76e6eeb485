using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using TitanWorlds.Configuration;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TitanWorlds.Tests
{
    /// <summary>A fresh folder under the temp directory, used as the loader's root.</summary>
    internal static class TempFolder
    {
        internal static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "tw-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A fresh folder holding the loader's root and the game's save folder.</summary>
        internal static void UseForGame()
        {
            string folder = Create();
            Paths.SetRoot(Path.Combine(folder, "BepInEx"));
            GameConfig.gameSaveFolder = Path.Combine(folder, "saves");
        }
    }

    /// <summary>A fresh loader root and save folder, a profile saved and selected as the game's global one, and the plug-in loaded.</summary>
    internal static class SelectedProfile
    {
        internal static BaseUnityPlugin Load(P2Profile profile, string name)
        {
            TempFolder.UseForGame();
            profile.Name = name;
            ProfileStore.WriteProfileFile(profile);
            ProfileStore.SelectProfile(name);
            return Chainloader.LoadPlugins(typeof(TitanWorldsPlugin).Assembly)[0];
        }
    }
}
