/*
 * Holds the results of build-compatibility checks in plain public fields.
 */
namespace TitanWorlds.Compatibility
{
    public sealed class BuildIdentity
    {
        public bool StaticVerified;
        internal bool VerifiedPreloaderAssembly { get { return AssemblyLoadedFromMemory && StaticVerified; } }
        public string Reason, GameVersion, AssemblySha256 = "", AssemblyMvid = "", UnityVersion = "";
        public int GameBuild = -1;
        public bool GameVersionVerified, AssemblyLoadedFromMemory, ExactAssemblyMatched, ExactGameVersionMatched;
        /// <summary>
        /// Requires both the exact assembly match and the exact game-version match.
        /// </summary>
        public bool ExactBuildMatched { get { return ExactAssemblyMatched && ExactGameVersionMatched; } }
        public string BepInExVersion = "", CompatibilityWarning;
    }
}
