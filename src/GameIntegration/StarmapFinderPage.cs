/*
 * Holds the current finder query and which page of 32 matches is shown, keeping the index within
 * the page count.
 */
using System;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    internal sealed class StarmapFinderPage
    {
        internal const int Size = 32;
        internal StarmapFinderQuery Query { get; private set; } = new StarmapFinderQuery();
        internal int Index { get; private set; }
        internal int Count { get; private set; } = 1;
        internal void Update(int matchCount, bool reset)
        {
            // Rounds up, with at least one page: 65 matches give (65 + 31) / 32 = 3, and 0 give 1.
            Count = Math.Max(1, (matchCount + Size - 1) / Size);
            Index = reset ? 0 : Math.Min(Index, Count - 1);
        }
        internal bool Move(int delta)
        {
            // Clamps the target; returns false when nothing moved, e.g. already on the last page.
            int target = Math.Max(0, Math.Min(Count - 1, Index + delta));
            if (Index == target) return false;
            Index = target;
            return true;
        }
        internal void ResetQuery()
        {
            Query = new StarmapFinderQuery();
            Index = 0;
        }
    }
}
