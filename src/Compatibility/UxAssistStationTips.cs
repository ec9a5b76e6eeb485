/*
 * On quit, uses reflection to reach into another mod's realtime logistics panel and clear its
 * static references to the station-tip objects. The assembly is handled only when its module MVID
 * equals Module164 and its feature registry reports the deferred lifecycle as started; otherwise
 * null is returned and nothing is read or written. Missing types or fields throw instead of being
 * skipped. A root that is still a live Unity object is passed to hideRoot, and the result string
 * reports whether the root was live, destroyed or absent.
 */
using UnityEngine;

namespace TitanWorlds.Compatibility
{
    /// <summary>
    /// Detaches UX Assist's station-tip objects from its realtime logistics info panel before
    /// quitting. The static root, prefab, tip and recycle arrays and last-transport fields are
    /// cleared, and a still-live root is handed to the caller to hide.
    ///
    /// Only the UX Assist module with the known MVID is handled, and only after its deferred
    /// feature lifecycle has started; otherwise nothing is touched.
    /// </summary>
    internal static class UxAssistStationTips
    {
        internal const string PluginGuid = "org.soardev.uxassist";

        private const string PanelType =
            "UXAssist.Patches.Logistics.RealtimeLogisticsInfoPanel";
        /// <summary>
        /// The private field names used below are relied on only for this module build; any other
        /// MVID returns before reflection starts.
        /// </summary>
        private static readonly System.Guid Module164 =
            new System.Guid("d94ce335-4446-4f7a-aea8-aa2cf76dc6b5");

        /// <returns>null when the module is not the known one or its lifecycle has not started</returns>
        internal static string DetachForQuit(
            System.Reflection.Assembly assembly, System.Action<GameObject> hideRoot)
        {
            if (assembly == null || assembly.ManifestModule.ModuleVersionId != Module164)
            {
                return null;
            }

            // Passing throwOnError = true makes a missing type throw TypeLoadException instead of
            // returning null.
            System.Type registrationType = assembly.GetType(
                "UXAssist.Common.ModFeatures.ModFeatureRegistry", true);
            System.Reflection.FieldInfo deferredStartedField =
                registrationType.GetField(
                    "_deferredLifecycleStarted",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.DeclaredOnly) ??
                throw new System.MissingFieldException(
                    registrationType.FullName, "_deferredLifecycleStarted");
            // Until this flag is true the method returns null without reading the panel.
            if (!(bool)deferredStartedField.GetValue(null)) return null;

            System.Type panelType = assembly.GetType(PanelType, true);
            System.Reflection.FieldInfo Field(string name)
            {
                return panelType.GetField(
                    name,
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.DeclaredOnly) ??
                    throw new System.MissingFieldException(PanelType, name);
            }

            // All six fields are resolved before any write, so a missing field throws while the
            // panel is still unchanged.
            System.Reflection.FieldInfo rootField = Field("_stationTipsRoot");
            System.Reflection.FieldInfo prefabField = Field("_tipPrefab");
            System.Reflection.FieldInfo tipsField = Field("_stationTips");
            System.Reflection.FieldInfo recycleField = Field("StationTipsRecycle");
            System.Reflection.FieldInfo recycleCountField = Field("_stationTipsRecycleCount");
            System.Reflection.FieldInfo transportField = Field("_lastTransport");

            // The root is read before its field is cleared so it can still be handed to hideRoot
            // afterwards.
            var root = (GameObject)rootField.GetValue(null);
            rootField.SetValue(null, null);
            prefabField.SetValue(null, null);
            var tips = (System.Array)tipsField.GetValue(null);
            // Array.Clear keeps each array and its length but nulls every slot, so both arrays
            // must be non-null here.
            System.Array.Clear(tips, 0, tips.Length);
            var recycle = (System.Array)recycleField.GetValue(null);
            System.Array.Clear(recycle, 0, recycle.Length);
            recycleCountField.SetValue(null, 0);
            transportField.SetValue(null, null);

            // Unity's overloaded == treats a destroyed object as null, while the (object) cast
            // checks the real reference. This separates "destroyed" from "null", and hideRoot runs
            // for neither.
            if (root == null) return (object)root != null ? "destroyed" : "null";

            hideRoot(root);
            return "live";
        }
    }
}
