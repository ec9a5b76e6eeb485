/*
 * Holds the result of checking the installed game build: which checks passed, the versions and
 * assembly identity found, and any reason or warning.
 */
namespace TitanWorlds.Compatibility
{
    public sealed class BuildIdentity
    {
        public bool StaticVerified, ExactAssemblyMatched, ExactGameVersionMatched;
        public bool GameVersionVerified, AssemblyLoadedFromMemory;
        public string Reason;
        public string GameVersion;
        public string CompatibilityWarning;
        /// <summary>
        /// An exact build requires both the assembly and the game version to match.
        /// </summary>
        public bool ExactBuildMatched { get { return ExactAssemblyMatched && ExactGameVersionMatched; } }
        internal bool VerifiedPreloaderAssembly { get { return AssemblyLoadedFromMemory && StaticVerified; } }
        public string AssemblySha256 = "";
        public string AssemblyMvid = "";
        public string UnityVersion = "";
        public int GameBuild = -1;
        public string BepInExVersion = "";
    }
}
