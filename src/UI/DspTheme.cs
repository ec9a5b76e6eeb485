/*
 * Static palette of Unity colours for the mod's interface windows, cards, text and borders.
 * Several border colours reuse a base hue at a lower alpha. Size badges resolve their colours in
 * two steps: a multiplier maps to a tier from 0 to 2, and the tier picks a fill, border and text
 * colour.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI
{
    internal static class DspTheme
    {
        internal static readonly Color ModalScrim = new Color(0.010f, 0.025f, 0.040f, 0.86f);
        internal static readonly Color WindowFill = new Color(0.036f, 0.080f, 0.122f, 0.96f);
        internal static readonly Color CardFill = new Color(0.058f, 0.118f, 0.172f, 0.94f);
        internal static readonly Color CardSelectedFill = new Color(0.092f, 0.210f, 0.292f, 0.96f);
        internal static readonly Color TargetRowFill = new Color(0.205f, 0.140f, 0.068f, 0.94f);
        internal static readonly Color Ink = new Color(0.920f, 0.960f, 0.980f);
        internal static readonly Color Muted = new Color(0.670f, 0.800f, 0.870f);
        internal static readonly Color Cyan = new Color(0.380f, 0.847f, 1.000f);
        internal static readonly Color Amber = new Color(0.992f, 0.588f, 0.369f);
        internal static readonly Color Success = new Color(0.340f, 0.880f, 0.720f);
        internal static readonly Color Danger = new Color(0.940f, 0.450f, 0.480f);
        internal static readonly Color WindowBorder = new Color(0.34509805f, 0.8156863f, 1.000f, 0.38f);
        internal static readonly Color CardBorder = new Color(0.34509805f, 0.8156863f, 1.000f, 0.22f);
        /// <summary>
        /// Static fields initialise in textual order, so Cyan and Amber must stay declared above
        /// these two lines for their components to be read.
        /// </summary>
        internal static readonly Color ActiveBorder = new Color(Cyan.r, Cyan.g, Cyan.b, 0.85f);
        internal static readonly Color AmberBorder = new Color(Amber.r, Amber.g, Amber.b, 0.80f);

        // Size badge palette. Thresholds: S = >= 4, M = > 1, L = otherwise (incl. unknown).
        internal static void SizeBadgeColors(double? multiplier, out Color fill, out Color border, out Color text)
        {
            // Lifted comparisons with null are false, so an unknown multiplier falls to tier 0.
            // Example: 4 gives tier 2, 2.5 gives tier 1, and exactly 1 gives tier 0.
            int tier = multiplier >= 4 ? 2 : multiplier > 1 ? 1 : 0;
            SizeBadgeTierColors(tier, out fill, out border, out text);
        }

        // Shared tier-indexed palette (0=L,1=M,2=S).
        internal static void SizeBadgeTierColors(int tier, out Color fill, out Color border, out Color text)
        {
            // Any tier other than 1 or 2, including negative or larger values, takes the last
            // branch.
            if (tier == 2)
            {
                fill = new Color32(36, 36, 61, 245);
                border = new Color32(164, 165, 250, 255);
                text = new Color32(221, 220, 255, 255);
            }
            else if (tier == 1)
            {
                fill = new Color(0.042f, 0.180f, 0.238f, 0.96f);
                border = DspTheme.Cyan;
                text = new Color32(136, 228, 255, 255);
            }
            else
            {
                fill = new Color(0.082f, 0.128f, 0.166f, 0.96f);
                border = new Color(0.420f, 0.620f, 0.690f, 0.74f);
                text = new Color(0.820f, 0.900f, 0.940f);
            }
        }
    }
}
