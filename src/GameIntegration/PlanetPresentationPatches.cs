/*
 * Supplies Harmony patch bodies for presentation, using Harmony's ___field and __instance
 * parameter names: a footstep effect gate, atmosphere radius scaling for the planet simulator, and
 * a parent-planet row in the planet detail panel. SetPlanetData rescales the atmosphere shader
 * radius to the planet's realRadius. UpdateMoonParent shows a MoonOrbitRow for a moon or restores
 * an existing one, and RefreshMoonParent repeats that only for the matching parent.
 */
using UnityEngine;
using UnityEngine.UI;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    /// <summary>Presentation belongs at the game's own seams, not after a coordinate has left P2.</summary>
    static class PlanetPresentationPatches
    {
        private const string AtmosphereRadius = "_PlanetRadius";

        internal static bool PlayFootstepEffect(Player ___player, bool water)
        {
            var planet = ___player?.planetData;
            // Returns false when there is no planet, or when the step is not on water and the
            // planet has no ambientDesc.
            return planet != null && (water || planet.ambientDesc != null);
        }

        internal static void SetPlanetData(PlanetSimulator __instance, PlanetData planet)
        {
            if (planet == null || planet.type == EPlanetType.Gas ||
                planet.scale == 1f || __instance.atmoMat == null || __instance.atmoMatLate == null) return;
            // The base vector is read from the theme material, not from atmoMat, so repeated calls
            // start from the theme value and do not compound the scaling.
            var materials = LDB.themes.Select(planet.theme)?.atmosMat;
            if (materials == null || materials.Length == 0) return;
            Material material = materials[planet.style % materials.Length];
            if (material == null) return;
            Vector4 radius = material.GetVector(AtmosphereRadius);
            if (radius.x <= 0 || planet.realRadius <= 0) return;
            // Example: a theme radius.x of 200 with realRadius 400 gives a factor of 2, so x, y
            // and z are all doubled and w is unchanged.
            float factor = planet.realRadius / radius.x;
            radius.x *= factor; radius.y *= factor; radius.z *= factor;
            __instance.atmoMatRadiusParam = radius;
            __instance.atmoMat.SetVector(AtmosphereRadius, radius);
            __instance.atmoMatLate.SetVector(AtmosphereRadius, radius);
        }

        internal static void UpdateMoonParent(UIPlanetDetail __instance)
        {
            PlanetSizeBadge.UpdateFor(__instance);
            Text anchor = __instance.orbitRadiusValueTextEx;
            if (anchor == null || anchor.transform.parent == null) return;
            Transform panel = anchor.transform.parent;
            var text = panel.GetComponent<Text>();
            if (text == null) return;
            // Passing true also finds an inactive row, so one row is reused rather than created
            // again.
            var row = panel.GetComponentInChildren<MoonOrbitRow>(true);
            PlanetData parent = __instance.planet?.orbitAroundPlanet;
            // When the planet is not a moon, when orbitRadiusValueText is missing, or when the
            // game descriptor is not custom, any existing row is restored and no row is created.
            if (parent == null || __instance.orbitRadiusValueText == null ||
                !P2Contract.DescriptorIsCustom(GameMain.data?.gameDesc))
            {
                if (row != null) row.Restore();
                return;
            }
            if (row == null) row = MoonOrbitRow.Create(text, __instance.orbitPeriodValueText);
            row.Show(text, anchor, __instance.orbitRadiusValueText, parent);
        }

        internal static void RefreshMoonParent(UIPlanetDetail __instance, int astroId)
        {
            // Repaint only the row of a bound moon.
            if (__instance.planet?.orbitAroundPlanet?.astroId == astroId)
                UpdateMoonParent(__instance);
        }
    }
}
