/*
 * Lets only the newest preview action of the main window act on its results. Begin cancels the
 * token of the current request and makes a new one current; CaptureCurrent hands out the current
 * request without cancelling anything, so a handler can follow a running load instead of
 * replacing it. A request stays current until the next Begin or Dispose. Request ids are ints
 * because they double as the layout scene refresh generations. All shared state is guarded by
 * one lock.
 */
namespace GdbSchemaParser;

internal sealed record PreviewRequest(int RequestId, CancellationToken Token, string Reason);

internal sealed class PreviewRequestCoordinator : IDisposable
{
    private readonly object _sync = new();
    private CancellationTokenSource _currentCancellation = new();
    /// <summary>
    /// Starts as a real, uncancelled request, so CaptureCurrent before any Begin is current.
    /// </summary>
    private PreviewRequest _current;
    private int _nextRequestId;
    private bool _disposed;

    public PreviewRequestCoordinator()
    {
        _current = new PreviewRequest(0, _currentCancellation.Token, "initial");
    }

    public PreviewRequest Begin(string reason)
    {
        CancellationTokenSource previous;
        PreviewRequest request;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            previous = _currentCancellation;
            _currentCancellation = new CancellationTokenSource();
            request = new PreviewRequest(++_nextRequestId, _currentCancellation.Token, reason ?? string.Empty);
            _current = request;
        }

        // Cancelled outside the lock, so callbacks registered on the old token never run while
        // the lock is held.
        Cancel(previous);
        return request;
    }

    public PreviewRequest CaptureCurrent()
    {
        lock (_sync)
        {
            return _current;
        }
    }

    public bool IsCurrent(PreviewRequest request)
    {
        lock (_sync)
        {
            return !_disposed && request is not null && request.RequestId == _current.RequestId;
        }
    }

    public string Diagnostic
    {
        get
        {
            lock (_sync)
            {
                return $"current={_current.RequestId}:{_current.Reason}, cancelled={_current.Token.IsCancellationRequested}, disposed={_disposed}";
            }
        }
    }

    public void Dispose()
    {
        CancellationTokenSource current;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            current = _currentCancellation;
        }

        Cancel(current);
    }

    /// <summary>
    /// Trace: the first Begin is current; the second cancels it and becomes current; capturing
    /// returns the second without cancelling it; after Dispose nothing is current.
    /// </summary>
    internal static bool RunGenerationSmoke()
    {
        var coordinator = new PreviewRequestCoordinator();
        bool initialCurrent = coordinator.IsCurrent(coordinator.CaptureCurrent());
        PreviewRequest first = coordinator.Begin("smoke-first");
        bool firstCurrent = coordinator.IsCurrent(first);
        PreviewRequest second = coordinator.Begin("smoke-second");
        PreviewRequest captured = coordinator.CaptureCurrent();
        bool passed = initialCurrent && firstCurrent
            && first.Token.IsCancellationRequested && !coordinator.IsCurrent(first)
            && captured.RequestId == second.RequestId && coordinator.IsCurrent(second)
            && !second.Token.IsCancellationRequested;
        coordinator.Dispose();
        return passed && !coordinator.IsCurrent(second) && second.Token.IsCancellationRequested;
    }

    /// <summary>
    /// A request awaiting on a worker thread is replaced from another thread while it waits; it
    /// must observe its own cancellation and no longer be current, while the replacement is.
    /// </summary>
    internal static async Task<bool> RunCrossTimingSmokeAsync()
    {
        using var coordinator = new PreviewRequestCoordinator();
        PreviewRequest older = coordinator.Begin("smoke-older");
        Task<bool> olderRun = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), older.Token);
                return false;
            }
            catch (OperationCanceledException)
            {
                return !coordinator.IsCurrent(older);
            }
        });
        PreviewRequest newer = await Task.Run(() => coordinator.Begin("smoke-newer"));
        bool olderStopped = await olderRun;
        return olderStopped && coordinator.IsCurrent(newer) && !newer.Token.IsCancellationRequested;
    }

    /// <summary>
    /// Sources are cancelled but not disposed: replaced requests may still hold their tokens.
    /// </summary>
    private static void Cancel(CancellationTokenSource cancellation) => cancellation.Cancel();
}
