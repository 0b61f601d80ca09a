/*
 * Limits how much memory concurrent work may hold at once: callers reserve an amount with
 * AcquireAsync and hand it back with Release. Requests that don't fit wait in arrival order. After
 * each release, capacity change or cancellation, Pump runs under the shared lock and grants
 * waiters from the front of the queue until the next one no longer fits.
 */
namespace S3FastBrowser.Core.Transfers;

public sealed class MemoryBudget
{
    private readonly object _lock = new();
    private readonly LinkedList<(long Amount, TaskCompletionSource<long> Tcs)> _waiters = new();
    private long _capacity;
    private long _used;

    public MemoryBudget(long capacity)
    {
        _capacity = Math.Max(capacity, 1);
    }

    /// <summary>The total memory that may be reserved at once.</summary>
    public long Capacity
    {
        get { lock (_lock) return _capacity; }
        set
        {
            lock (_lock)
            {
                _capacity = Math.Max(value, 1);
                Pump();
            }
        }
    }

    public Task<long> AcquireAsync(long amount, CancellationToken ct)
    {
        LinkedListNode<(long Amount, TaskCompletionSource<long> Tcs)>? node;
        TaskCompletionSource<long> tcs;
        lock (_lock)
        {
            // A request larger than capacity is cut down to it, so it can fit once the budget is
            // empty. For example, asking 250 of 100 reserves 100, and the task result reports that
            // reduced amount.
            amount = Math.Clamp(amount, 1, _capacity);
            // The immediate grant applies only when nobody is queued, so a newcomer cannot
            // overtake earlier waiters.
            if (_waiters.Count == 0 && _used + amount <= _capacity)
            {
                _used += amount;
                return Task.FromResult(amount);
            }
            // Continuations run asynchronously, so granting a waiter inside the lock doesn't run
            // its caller's code there.
            tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            node = _waiters.AddLast((amount, tcs));
            if (ct.CanBeCanceled)
            {
                var registration = ct.Register(() =>
                {
                    lock (_lock)
                    {
                        // A node no longer in a list was already granted by Pump, so that grant
                        // stands.
                        if (node.List is null) return;
                        _waiters.Remove(node);
                        tcs.TrySetCanceled(ct);
                        // Removing a waiter at the head may let the ones behind it fit now.
                        Pump();
                    }
                });
                // Once granted or cancelled, the waiter no longer stays attached to the token.
                tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            }
        }
        return tcs.Task;
    }

    public void Release(long amount)
    {
        lock (_lock)
        {
            _used = Math.Max(0, _used - amount);
            Pump();
        }
    }

    private void Pump()
    {
        while (_waiters.First is { } node)
        {
            // Capacity may have shrunk since this request was queued, so the grant is capped
            // again.
            long granted = Math.Min(node.Value.Amount, _capacity);
            // The queue stays strictly in order: a later, smaller waiter is not served ahead of
            // this one.
            if (_used + granted > _capacity) break;
            _waiters.RemoveFirst();
            _used += granted;
            node.Value.Tcs.TrySetResult(granted);
        }
    }
}
