// Stand-in for BepInEx's Paths: the loader's folders, all under one root that the host sets; not BepInEx's code.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        /// <summary>Stand-in only: points every loader folder at a new root.</summary>
        public static void SetRoot(string bepInExRoot)
        {
            root = Path.GetFullPath(bepInExRoot);
            Directory.CreateDirectory(ConfigPath);
        }

        public static string BepInExRootPath => root;
        public static string ConfigPath => Path.Combine(root, "config");
        public static string PluginPath => Path.Combine(root, "plugins");
        public static string ManagedPath => Path.Combine(root, "managed");
        public static string GameRootPath => Path.GetDirectoryName(root);
    }
}
