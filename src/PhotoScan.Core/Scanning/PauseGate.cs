/*
 * Pause swaps in an uncompleted TaskCompletionSource, Resume completes whichever one is current,
 * and WaitAsync awaits it; a repeated Pause keeps the existing pending source, so one Resume
 * releases every waiter.
 */
namespace PhotoScan.Core.Scanning;

/// Lets a running scan be paused from the outside. Workers call
/// <see cref="WaitAsync"/> between items, so a pause holds at the NEXT item rather than abandoning
/// the one in hand.
public sealed class PauseGate
{
    // volatile + whole-object publish: a worker reads IsPaused while the UI thread flips it.
    private volatile TaskCompletionSource _open = Completed();

    public bool IsPaused => !_open.Task.IsCompleted;

    public void Pause() { if (!IsPaused) _open = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); }

    /// <summary>
    /// When the gate is not paused the source is already complete, and TrySetResult just returns
    /// false.
    /// </summary>
    public void Resume() => _open.TrySetResult();

    /// Passes straight through when running; parks the caller until resumed while paused.
    /// Cancellation beats pause, so a stop during a pause still lets the scan end.
    public Task WaitAsync(CancellationToken ct) => _open.Task.WaitAsync(ct);

    private static TaskCompletionSource Completed()
    {
        // Starting complete leaves a new gate open.
        var t = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        t.SetResult();
        return t;
    }
}
