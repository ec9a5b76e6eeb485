/*
 * Pairs an original object with a substitute descriptor. It allows one dispatch of that exact
 * descriptor until DispatchFailed re-arms it, and Restore maps the descriptor back to the
 * original.
 */
namespace TitanWorlds.GameIntegration;

internal sealed class GoalDescriptorHandoff<T> where T : class
{
    internal GoalDescriptorHandoff(T original, T descriptor)
    {
        Original = original;
        Descriptor = descriptor;
    }

    internal T Original { get; }
    internal T Descriptor { get; }
    internal bool Dispatched { get; private set; }

    internal bool TryDispatch(T current)
    {
        if (Dispatched || !ReferenceEquals(current, Descriptor)) return false;
        Dispatched = true;
        return true;
    }

    internal void DispatchFailed() => Dispatched = false;

    internal T Restore(T current) => ReferenceEquals(current, Descriptor) ? Original : current;
}
