/*
 * Keeps a thread-safe keyed cache of objects with per-entry size estimates and priorities, and
 * evicts entries when process memory runs high. Every insert and removal happens under
 * _mutationGate, which keeps the running byte total equal to the sum of the entry estimates.
 * Eviction runs after each TryCache, and also from a 30-second timer once the working set passes
 * 70% of a budget based on available memory. It drops the lowest-priority, least recently used
 * entries first and never removes High entries.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace GdbSchemaParser;

internal sealed class MemoryManager : IDisposable
{
    public static MemoryManager Instance { get; } = new();

    internal readonly record struct AccountingConcurrencySmokeResult(
        bool Passed,
        long AccountedBytes,
        long ActualBytes,
        int RemainingEntries);

    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
    private readonly Timer _pressureTimer;
    /// <summary>
    /// Running sum of entry estimates; it only changes under _mutationGate, together with the
    /// matching cache change, and is read through Interlocked.
    /// </summary>
    private long _totalEstimatedBytes;
    private readonly object _mutationGate = new();
    private const long FallbackProcessMemoryBytes = 2L << 30; // 32-bit process budget.
    private const double WarningThreshold = 0.70;
    private const double CriticalThreshold = 0.85;
    private bool _disposed;

    private MemoryManager()
    {
        // The first check runs after 30 seconds and then every 30 seconds on a thread-pool thread.
        _pressureTimer = new Timer(CheckMemoryPressure, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Eight parallel workers store to and remove from 32 shared keys on a private instance, so
    /// writes to the same key race. Then 16 Low entries are added and evicted. The check passes
    /// when the counter is non-negative and equals the summed estimates of the remaining entries.
    /// </summary>
    internal static AccountingConcurrencySmokeResult RunAccountingConcurrencySmoke()
    {
        using var manager = new MemoryManager();
        Parallel.For(0, 8, worker =>
        {
            for (var round = 0; round < 250; round++)
            {
                var key = "accounting-smoke-" + ((worker + round) % 32);
                // Sizes run from 1 to 8192; for example, worker 2 in round 5 gives 3*8%8192+1 =
                // 25.
                manager.StoreEntry(key, new object(), ((worker + 1L) * (round + 3L) % 8192L) + 1L, CachePriority.High);
                if ((round & 3) == 0)
                {
                    manager.Remove(key);
                }
            }
        });

        lock (manager._mutationGate)
        {
            for (var index = 0; index < 16; index++)
            {
                var key = "eviction-smoke-" + index;
                var entry = CreateEntry(key, new object(), index + 1, CachePriority.Low);
                manager._cache[key] = entry;
                Interlocked.Add(ref manager._totalEstimatedBytes, entry.EstimatedBytes);
            }

            // A zero target with no removal limit strips every entry below High, so only High
            // entries from the parallel phase remain.
            manager.EvictUnderLock(0, int.MaxValue);
        }

        var final = manager.GetAccountingSnapshot();
        return new AccountingConcurrencySmokeResult(
            final.TotalBytes >= 0 && final.TotalBytes == final.ActualBytes,
            final.TotalBytes,
            final.ActualBytes,
            final.RemainingEntries);
    }

    public double GetMemoryPressure()
    {
        try
        {
            // For example, an 8 GiB working set against an 11.2 GiB budget gives about 0.71, just
            // over the warning level; any failure reads as 0.
            return (double)Process.GetCurrentProcess().WorkingSet64 / GetProcessBudgetBytes();
        }
        catch { return 0.0; }
    }

    /// <summary>
    /// The budget is 70% of the memory the GC reports as available, but at least 4 GiB in a 64-bit
    /// process; for example, 16 GiB available gives 11.2 GiB. If nothing is reported or the call
    /// throws, it falls back to 6 GiB or 2 GiB.
    /// </summary>
    private static long GetProcessBudgetBytes()
    {
        try
        {
            var available = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            if (available > 0)
            {
                var resourceAwareBudget = (long)(available * WarningThreshold);
                return Math.Max(Environment.Is64BitProcess
                    ? 4L << 30
                    : FallbackProcessMemoryBytes,
                    resourceAwareBudget);
            }
        }
        catch
        {
        }

        return Environment.Is64BitProcess
            ? 6L << 30
            : FallbackProcessMemoryBytes;
    }

    public long TotalCachedBytes => Interlocked.Read(ref _totalEstimatedBytes);

    /// <summary>
    /// Under critical pressure, entries below High are refused with false; otherwise the entry is
    /// stored, an eviction pass runs, and the result is true.
    /// </summary>
    public bool TryCache(string key, object value, long estimatedBytes, CachePriority priority = CachePriority.Normal)
    {
        // During critical pressure, reject low-priority data up front.
        if (GetMemoryPressure() > CriticalThreshold && priority < CachePriority.High)
            return false;

        StoreEntry(key, value, estimatedBytes, priority);
        EvictIfNeeded();
        return true;
    }

    private void StoreEntry(string key, object value, long estimatedBytes, CachePriority priority)
    {
        estimatedBytes = Math.Max(0, estimatedBytes);
        var entry = CreateEntry(key, value, estimatedBytes, priority);

        // Reading the old size and swapping the entry under one lock stops two writes to the same
        // key from both subtracting the same old size; replacing 100 bytes with 40 adds -60.
        lock (_mutationGate)
        {
            var oldBytes = _cache.TryGetValue(key, out var old)
                ? old.EstimatedBytes
                : 0L;
            _cache[key] = entry;
            Interlocked.Add(ref _totalEstimatedBytes, estimatedBytes - oldBytes);
        }
    }

    /// <summary>
    /// Takes no lock; refreshing LastAccessTime pushes the entry later in eviction order. Returns
    /// null when the key is missing or the value is not a T.
    /// </summary>
    public T? Get<T>(string key) where T : class
    {
        if (_cache.TryGetValue(key, out var entry))
        {
            entry.LastAccessTime = DateTime.UtcNow;
            entry.AccessCount++;
            return entry.Value as T;
        }
        return null;
    }

    public bool Contains(string key) => _cache.ContainsKey(key);

    public bool Remove(string key)
    {
        lock (_mutationGate)
        {
            return RemoveUnderLock(key);
        }
    }

    public int RemoveByPrefix(string prefix)
    {
        var removed = 0;
        // Keys are copied first and compared case-insensitively; keys that another thread removes
        // in the meantime are not counted.
        foreach (var key in _cache.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            if (Remove(key)) removed++;
        }
        return removed;
    }

    public void ClearAll()
    {
        lock (_mutationGate)
        {
            _cache.Clear();
            Interlocked.Exchange(ref _totalEstimatedBytes, 0);
        }
    }

    /// <summary>
    /// Keeps High entries, then runs a forced, blocking full collection on the caller's thread.
    /// </summary>
    public void ForceCleanup()
    {
        lock (_mutationGate)
        {
            foreach (var item in _cache.Where(e => e.Value.Priority < CachePriority.High).ToList())
                RemoveUnderLock(item.Key);
        }
        GC.Collect(2, GCCollectionMode.Forced, true);
        GC.WaitForPendingFinalizers();
    }

    private void CheckMemoryPressure(object? state)
    {
        if (GetMemoryPressure() > WarningThreshold)
            EvictIfNeeded();
    }

    private void EvictIfNeeded()
    {
        var process = Process.GetCurrentProcess();
        // For example, an 11.2 GiB budget and a 1.5 GiB working set give min(2.8 GiB, max(256 MiB,
        // 512 MiB)) = 512 MiB.
        var targetBytes = Math.Min(
            GetProcessBudgetBytes() / 4,
            Math.Max(256L << 20, process.WorkingSet64 / 3));
        lock (_mutationGate)
        {
            // At most a quarter of the entries are removed, and at least one: 10 entries allow 2.
            var maxRemovals = Math.Max(1, _cache.Count / 4);
            EvictUnderLock(targetBytes, maxRemovals);
        }
    }

    private void EvictUnderLock(long targetBytes, int maxEntries)
    {
        if (Interlocked.Read(ref _totalEstimatedBytes) <= targetBytes)
            return;

        var candidates = _cache
            .OrderBy(e => e.Value.Priority)
            .ThenBy(e => e.Value.LastAccessTime)
            .ToList();

        var removed = 0;
        foreach (var candidate in candidates)
        {
            if (removed >= maxEntries)
                break;
            if (Interlocked.Read(ref _totalEstimatedBytes) <= targetBytes)
                return;
            // Candidates are sorted by priority, so the first High entry means that every later
            // one is High or above.
            if (candidate.Value.Priority >= CachePriority.High)
                return;
            if (RemoveUnderLock(candidate.Key))
                removed++;
        }
    }

    private bool RemoveUnderLock(string key)
    {
        if (!_cache.TryRemove(key, out var entry))
            return false;

        Interlocked.Add(ref _totalEstimatedBytes, -entry.EstimatedBytes);
        return true;
    }

    private (long TotalBytes, long ActualBytes, int RemainingEntries) GetAccountingSnapshot()
    {
        lock (_mutationGate)
        {
            return (
                Interlocked.Read(ref _totalEstimatedBytes),
                _cache.Values.Sum(entry => entry.EstimatedBytes),
                _cache.Count);
        }
    }

    private static CacheEntry CreateEntry(
        string key,
        object value,
        long estimatedBytes,
        CachePriority priority)
    {
        var now = DateTime.UtcNow;
        return new CacheEntry
        {
            Key = key,
            Value = value,
            EstimatedBytes = estimatedBytes,
            Priority = priority,
            LastAccessTime = now,
            CreatedTime = now
        };
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _pressureTimer?.Dispose();
        ClearAll();
    }
}

internal sealed class CacheEntry
{
    public string Key { get; set; } = "";
    public object? Value { get; set; }
    public long EstimatedBytes { get; set; }
    public CachePriority Priority { get; set; }
    public DateTime LastAccessTime { get; set; }
    public DateTime CreatedTime { get; set; }
    public long AccessCount { get; set; }
}
