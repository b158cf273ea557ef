/*
 * Makes sure only the newest attribute page load may publish its result. Each Begin creates a new
 * cancellation source linked to the caller's token and raises a generation counter. It then
 * cancels the previous source, so older reads stop or are recognized as stale. Callers run the
 * read through RunAsync and check IsCurrent or IsLatest before showing the result. They then call
 * Complete, which releases the source. All shared state is guarded by one lock.
 */
namespace GdbSchemaParser;

internal sealed class AttributePageRequestCoordinator : IDisposable
{
    private readonly object _sync = new();
    /// <summary>
    /// Raised by Begin and Dispose, and a handle is valid only while its number matches this value.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Null after Complete or Dispose, and then no handle can match it.
    /// </summary>
    private CancellationTokenSource? _currentCancellation;
    private bool _disposed;

    public AttributePageRequestHandle Begin(CancellationToken externalToken)
    {
        CancellationTokenSource? previous;
        AttributePageRequestHandle request;
        lock (_sync)
        {
            // The new source is created under the lock. The previous one is cancelled only after
            // the lock is released, so callbacks registered on its token never run while the lock
            // is held.
            ObjectDisposedException.ThrowIf(_disposed, this);
            previous = _currentCancellation;
            _currentCancellation = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
            request = new AttributePageRequestHandle(++_generation, _currentCancellation, _currentCancellation.Token);
        }
        CancelAndDispose(previous);
        return request;
    }

    public Task<T> RunAsync<T>(AttributePageRequestHandle request, Func<CancellationToken, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // Passing the token to Task.Run gives a cancelled task if cancellation comes before the
        // work starts. The check inside also catches cancellation between scheduling and the start
        // of the read.
        return Task.Run(() =>
        {
            request.Token.ThrowIfCancellationRequested();
            return read(request.Token);
        }, request.Token);
    }

    public bool IsCurrent(AttributePageRequestHandle request)
    {
        lock (_sync)
        {
            // Unlike IsLatest, this also fails once the token is cancelled, including by the
            // linked external token.
            return !_disposed
                && request.Generation == _generation
                && ReferenceEquals(request.Source, _currentCancellation)
                && !request.Token.IsCancellationRequested;
        }
    }

    // A completed read stays publishable until the next Begin/Dispose cancels
    // its token.
    public bool IsLatest(AttributePageRequestHandle request)
    {
        lock (_sync)
        {
            return !_disposed && request.Generation == _generation && ReferenceEquals(request.Source, _currentCancellation);
        }
    }

    public void Complete(AttributePageRequestHandle request)
    {
        CancellationTokenSource? disposable = null;
        lock (_sync)
        {
            // A stale handle leaves the newer request's source untouched.
            if (!ReferenceEquals(request.Source, _currentCancellation))
            {
                return;
            }
            // The source is disposed without being cancelled, and clearing the field makes this
            // handle fail IsCurrent and IsLatest afterwards.
            disposable = _currentCancellation;
            _currentCancellation = null;
        }
        disposable?.Dispose();
    }

    public void Dispose()
    {
        CancellationTokenSource? disposable;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            disposable = _currentCancellation;
            _currentCancellation = null;
            // Raising the generation invalidates every handle still held by callers.
            _generation++;
        }
        CancelAndDispose(disposable);
    }

    internal static bool RunGenerationSmoke()
    {
        using AttributePageRequestCoordinator coordinator = new();
        // Trace: first gets generation 1 and is current, then the second Begin cancels it. Second
        // gets generation 2 and is current until Complete clears the source. The check expects
        // true, true, then false for both handles.
        AttributePageRequestHandle first = coordinator.Begin(CancellationToken.None);
        bool firstCurrent = coordinator.IsCurrent(first);
        AttributePageRequestHandle second = coordinator.Begin(CancellationToken.None);
        bool secondCurrent = coordinator.IsCurrent(second);
        coordinator.Complete(second);
        return firstCurrent && first.Token.IsCancellationRequested
            && !coordinator.IsCurrent(first) && secondCurrent
            && !coordinator.IsCurrent(second);
    }

    private static void CancelAndDispose(CancellationTokenSource? cancellation)
    {
        if (cancellation is null)
        {
            return;
        }
        try
        {
            cancellation.Cancel();
        }
        finally
        {
            cancellation.Dispose();
        }
    }
}

/// <summary>
/// Source is compared by reference to tell a handle's own source from a newer one with the same
/// generation.
/// </summary>
internal readonly record struct AttributePageRequestHandle(
    long Generation,
    CancellationTokenSource Source,
    CancellationToken Token);
