// Stand-in for the patch library build the mod loader ships: the one call it adds that src/ uses; not its code.
namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        /// <summary>Removes every patch this instance's id made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
