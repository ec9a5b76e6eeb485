/*
 * Keeps the navigation state of the system preview: whether the list overview or one system's
 * detail is shown, which system index is open, which star and body are highlighted, and the active
 * list filter. JumpTo, SelectSystem and StepSystem open the detail view, while ClampSystems and
 * OnPresetOrSeedChanged keep the state valid when the list changes. The static MatchesFilter
 * decides whether a system passes a filter. Every change of the open system clears the highlight,
 * except JumpTo, which sets it.
 */
using System;

namespace TitanWorlds.UI;

internal enum PreviewSubView { Overview, Detail }

internal enum SystemListFilter { All, MultiStar, LargeRocky3x, RareReserve, BirthLargestRocky, GalaxyLargestRocky }

internal sealed class PreviewNavigationState
{
    internal PreviewSubView SubView { get; private set; }
    internal int SystemIndex { get; private set; }
    internal int? HighlightStarId { get; private set; }
    internal int? HighlightBodyId { get; private set; }
    internal SystemListFilter Filter { get; set; }

    /// <summary>
    /// Finds the first system whose StarId matches and opens it with that star and the given body
    /// highlighted. A null list or no match returns false and leaves all state as it was.
    /// </summary>
    internal bool JumpTo(global::System.Collections.Generic.IReadOnlyList<TitanWorlds.Preview.SystemPreview> systems, int starId, int? bodyId)
    {
        if (systems == null) return false;
        for (int systemIndex = 0; systemIndex < systems.Count; systemIndex++)
        {
            if (systems[systemIndex].StarId == starId)
            {
                SystemIndex = systemIndex;
                SubView = PreviewSubView.Detail;
                HighlightStarId = starId;
                HighlightBodyId = bodyId;
                return true;
            }
        }
        return false;
    }

    internal void BackToOverview()
    {
        SubView = PreviewSubView.Overview;
        ClearTarget();
    }

    internal void SelectSystem(int index, int systemCount) => SelectSystem((long)index, systemCount);

    internal void StepSystem(int delta, int systemCount) => SelectSystem((long)SystemIndex + delta, systemCount);

    /// <summary>
    /// Works in long so that StepSystem's SystemIndex + delta cannot overflow int, then clamps into
    /// 0..systemCount-1. For example, with 5 systems an index of 7 gives 4, and a step of -3 from 1
    /// gives 0. An empty list falls back to the overview at index 0.
    /// </summary>
    private void SelectSystem(long index, int systemCount)
    {
        ClearTarget();
        if (systemCount <= 0)
        {
            SystemIndex = 0;
            SubView = PreviewSubView.Overview;
            return;
        }
        SystemIndex = (int)global::System.Math.Max(0L, global::System.Math.Min(index, (long)systemCount - 1L));
        SubView = PreviewSubView.Detail;
    }

    /// <summary>
    /// Only an index past the end is pulled back, to the last system; a still-valid index keeps its
    /// highlight.
    /// </summary>
    internal void ClampSystems(int systemCount)
    {
        if (systemCount <= 0)
        {
            SystemIndex = 0;
            BackToOverview();
        }
        else if (SystemIndex >= systemCount)
        {
            SystemIndex = systemCount - 1;
            ClearTarget();
        }
    }

    internal void OnPresetOrSeedChanged()
    {
        // Only the two largest-rocky filters fall back to All; any other filter survives a preset
        // or seed change.
        if (Filter == SystemListFilter.BirthLargestRocky || Filter == SystemListFilter.GalaxyLargestRocky) Filter = SystemListFilter.All;
        ClearTarget();
    }

    internal void ClearTarget()
    {
        HighlightStarId = null;
        HighlightBodyId = null;
    }

    internal void Reset()
    {
        BackToOverview();
        SystemIndex = 0;
        Filter = SystemListFilter.All;
    }

    /// <summary>
    /// A null highlight never matches, because comparing a null int? with an int yields false.
    /// </summary>
    internal bool MatchesSystem(int starId) => HighlightStarId == starId;

    internal bool MatchesBody(int starId, int bodyId) => MatchesSystem(starId) && HighlightBodyId == bodyId;

    internal static bool MatchesFilter(TitanWorlds.Preview.GalaxyPreview preview, TitanWorlds.Preview.SystemPreview system, SystemListFilter filter)
    {
        if (filter == SystemListFilter.All) return true;
        if (system == null) return false;
        switch (filter)
        {
            case SystemListFilter.MultiStar:
                // && binds tighter than ||, so this passes either when the star id lies in
                // 1..Systems.Length and its host group has more than one member, or when it is
                // star 1 and the central group has more than one member. A null count from ?.
                // compares as false.
                return preview?.Galactic != null && system.StarId > 0 && system.StarId <= preview.Galactic.Systems.Length &&
                    preview.Galactic.ForHost(system.StarId)?.Count > 1 ||
                    system.StarId == 1 && preview?.Central?.Members?.Length > 1;
            case SystemListFilter.LargeRocky3x:
                foreach (var body in system.Bodies)
                    if (body.SizeCategory == TitanWorlds.Models.PlanetSizeCategory.Rocky &&
                        TitanWorlds.Preview.OrbitPreview.HasValidRadius(body.Radius) && global::System.Math.Round(body.Radius, 3) >= 600d)
                        return true;
                return false;
            case SystemListFilter.RareReserve:
                if (system.Astrophysical?.Bodies == null) return false;
                foreach (var body in system.Astrophysical.Bodies)
                    if (body?.EvolutionVeins != null)
                        foreach (var vein in body.EvolutionVeins)
                            if (vein.Guaranteed) return true;
                return false;
            default: return false;
        }
    }
}
