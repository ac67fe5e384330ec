namespace BaseDal;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

/// <summary>
/// Drives a change-stream cursor across outages: when the cursor fails or ends, it is reopened after
/// <see cref="RetryDelay"/> with the last resume token held by this worker, so no changes are lost.
///
/// Exceptions thrown by the event handler or the open callback are logged and swallowed; cancellation
/// interrupts the wait and stops the worker.
/// </summary>
internal sealed class ChangeStreamWorker<TDoc>
{
    private readonly string _streamName;

    private readonly OpenFunc _open;

    private readonly Action<ChangeStreamDocument<TDoc>> _handleEvent;

    private readonly Action<bool> _onOpened;

    private readonly CancellationToken _ct;

    /// <summary>
    /// Latest resume token seen; null means the next open starts from the current point of the
    /// stream rather than resuming.
    /// </summary>
    private BsonDocument _token;

    /// <summary>
    /// Set by the first failure of an outage and cleared on the next successful open, so an outage
    /// logs one failure line and one recovery line however many retries it takes.
    /// </summary>
    private bool _inFailure;

    internal BsonDocument ResumeToken => _token;

    /// <summary>
    /// True until the open callback has fired for the current open; re-armed after every cycle so
    /// each reopen notifies once.
    /// </summary>
    private bool _pendingOpenNotice = true;

    private readonly Stopwatch _downFor = new Stopwatch();

    /// <summary>Fixed pause after a cursor failure before reopening with the held token.</summary>
    internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Destination for the worker's status lines. Defaults to the console.</summary>
    internal Action<string> Log { get; set; } = Console.WriteLine;

    public ChangeStreamWorker(
        string streamName,
        OpenFunc open,
        Action<ChangeStreamDocument<TDoc>> handleEvent,
        Action<bool> onOpened,
        CancellationToken cancellationToken)
    {
        _streamName = streamName;
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _handleEvent = handleEvent;
        _onOpened = onOpened;
        _ct = cancellationToken;
    }

    public Task Start()
        => Task.Factory.StartNew(
               Run,
               _ct,
               TaskCreationOptions.LongRunning,
               TaskScheduler.Default);

    internal void Run()
    {
        while (!_ct.IsCancellationRequested)
        {
            IChangeStreamCursor<ChangeStreamDocument<TDoc>> cursor = null;
            // Taken before opening, so failure handling knows whether this attempt used a held
            // token even if _token changes during the cycle.
            bool usedToken = _token != null;
            bool trackedChanges = false; // sticky: cursor yielded its first batch this cycle

            try
            {
                cursor = _open(_token, _ct);

                if (!cursor.MoveNext(_ct))
                {
                    FailedOnce("cursor ended before its first batch",
                               null, usedToken);

                    // A stream that ends before its first batch with a held token is treated like
                    // a rejected token: it is dropped and the next attempt starts fresh.
                    if (usedToken)
                        _token = null;
                }
                else
                {
                    // Only after the first batch does the stream count as opened.
                    trackedChanges = true;

                    OnOpened(usedToken);

                    do
                    {
                        foreach (var change in cursor.Current)
                        {
                            if (_ct.IsCancellationRequested)
                                break;

                            // A throwing event costs one event, not the whole worker: HandleEvent
                            // swallows it.
                            HandleEvent(change);

                            // The token advances only once the handler has returned.
                            _token = change.ResumeToken ?? _token;
                        }

                        if (_ct.IsCancellationRequested)
                            break;

                        // Latch the cursor's token even when the batch held no events.
                        _token = cursor.GetResumeToken() ?? _token;
                    }
                    while (cursor.MoveNext(_ct));

                    // An ordinary end of the cursor is logged as a failure too, because the loop
                    // reopens it just as it would after an error.
                    if (!_ct.IsCancellationRequested)
                        FailedOnce("cursor ended", null, usedToken);
                }
            }
            catch (OperationCanceledException) when (_ct.IsCancellationRequested)
            {
                break; // Normal shutdown.
            }
            catch (Exception ex)
            {
                FailedOnce(null, ex, usedToken);

                // A token that the server refused before the first batch is dropped so the next open
                // starts from now; one held while the server could not be reached is kept.
                if (usedToken && !trackedChanges && ex is MongoServerException)
                    _token = null;
            }
            finally
            {
                // Dispose failures are ignored so a broken cursor cannot stop the retry loop.
                try { cursor?.Dispose(); }
                catch { }
            }

            // Re-armed on every exit from the cycle, success or failure, so the next successful
            // open fires the callback again.
            _pendingOpenNotice = true;

            // Returns true when cancellation is signalled, so shutdown cuts the wait short instead
            // of sleeping out the full delay.
            if (_ct.WaitHandle.WaitOne(RetryDelay))
                break;
        }
    }

    // Logs the recovery from a failure (or the first open), then fires the open callback once per open.
    private void OnOpened(bool usedToken)
    {
        if (_inFailure)
        {
            _inFailure = false;
            _downFor.Stop();
            SafeLog($"ChangeStream [{_streamName}] restarted after {_downFor.Elapsed:g}; resumed={usedToken}");
        }
        else if (_pendingOpenNotice)
        {
            // First successful open with no failure in flight: one line per open.
            SafeLog($"ChangeStream [{_streamName}] opened");
        }

        // Cancellation checked here so the callback is not fired for a stream that is shutting
        // down.
        if (_pendingOpenNotice && !_ct.IsCancellationRequested)
        {
            // Taken on any open, not only a resumed one.
            _pendingOpenNotice = false;

            if (_onOpened != null)
            {
                try { _onOpened(usedToken); }
                catch (Exception ex) { SafeLog($"ChangeStream [{_streamName}] onOpened callback threw: {ex}"); }
            }
        }
    }

    private void HandleEvent(ChangeStreamDocument<TDoc> change)
    {
        if (_handleEvent == null)
            return;

        try
        {
            _handleEvent(change);
        }
        catch (Exception ex)
        {
            // Neither escape nor stop: the cost is this one event. The site is only built on failure.
            string site;
            try
            {
                site = $"op={change.OperationType} key={change.DocumentKey?.ToJson()} coll={change.CollectionNamespace?.CollectionName}";
            }
            catch
            {
                site = "(unavailable)";
            }

            SafeLog($"ChangeStream [{_streamName}] event skipped ({site}): {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void FailedOnce(string reason, Exception ex, bool usedToken)
    {
        // Only the first failure of an outage logs and restarts the downtime clock; later retries
        // stay quiet until a successful open.
        if (_inFailure)
            return;

        _inFailure = true;
        _downFor.Restart();

        // An exception takes precedence over the reason text; callers pass one or the other.
        string cause = ex != null ? $"{ex.GetType().Name}: {ex.Message}" : reason;

        SafeLog(
            $"ChangeStream [{_streamName}] failed ({cause}); token held={usedToken}; " +
            $"retrying every {RetryDelay.TotalSeconds:0.#}s");
    }

    private void SafeLog(string line)
    {
        try { Log?.Invoke(line); }
        catch { }
    }

    /// <summary>
    /// Opens a cursor positioned after the given token, or at the current point when the token is
    /// null.
    /// </summary>
    internal delegate IChangeStreamCursor<ChangeStreamDocument<TDoc>>
        OpenFunc(BsonDocument startAfter, CancellationToken cancellationToken);
}
