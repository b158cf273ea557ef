/*
 * Hands out a process-local number per object instance for in-memory cache keys. Ids follow
 * reference identity, not value equality, and live as long as the object does; they are never
 * meant for files or for comparing content.
 */
using System.Runtime.CompilerServices;

namespace GdbSchemaParser;

internal sealed class SessionCacheIdentityProvider
{
    private sealed class IdBox(long value)
    {
        public long Value { get; } = value;
    }

    private readonly ConditionalWeakTable<object, IdBox> _ids = new();
    private long _next;

    public long GetId(object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return _ids.GetValue(value, _ => new IdBox(Interlocked.Increment(ref _next))).Value;
    }

    /// <summary>
    /// Two equal records get different ids, the same instance keeps its id, and a second provider
    /// counts on its own.
    /// </summary>
    public static bool RunSmoke()
    {
        var provider = new SessionCacheIdentityProvider();
        var a = new SmokeValue("same");
        var b = new SmokeValue("same");
        var idA = provider.GetId(a);
        var idB = provider.GetId(b);
        return a == b
            && idA != idB
            && provider.GetId(a) == idA
            && idA > 0 && idB > 0
            && new SessionCacheIdentityProvider().GetId(b) == 1;
    }

    private sealed record SmokeValue(string Text);
}
