/*
 * Immutable value holding a vein type, a cluster count and a Guaranteed flag, which defaults to
 * false when omitted.
 */
namespace TitanWorlds.Models
{
    internal readonly struct EvolutionVeinGoal
    {
        internal readonly EVeinType Type;
        internal readonly int Clusters;
        internal readonly bool Guaranteed;
        internal EvolutionVeinGoal(EVeinType type, int clusters, bool guaranteed = false)
        { Type = type; Clusters = clusters; Guaranteed = guaranteed; }
    }
}
