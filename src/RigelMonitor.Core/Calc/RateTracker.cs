namespace RigelMonitor.Core.Calc;

/// <summary>
/// Turns a cumulative counter (bytes read, IO operations, …) into a per-tick delta.
/// The first time a key is seen the delta is 0, since there is no earlier total to diff against.
/// Even a reused PID can't fake a huge delta: a fresh process's counter starts near zero.
/// </summary>
public sealed class RateTracker<TKey> where TKey : notnull
{
    private readonly Dictionary<TKey, long> _previous = new();
    private readonly HashSet<TKey> _seen = new();

    /// <summary>Record the current cumulative total for <paramref name="key"/> and return its change.</summary>
    public long Delta(TKey key, long total)
    {
        // Marked seen before any early return so first-time keys survive the next sweep.
        _seen.Add(key);
        if (!_previous.TryGetValue(key, out var previous))
        {
            _previous[key] = total;
            return 0;
        }

        _previous[key] = total;
        // A total lower than the stored one counts as 0, not a negative delta; the new total
        // becomes the baseline.
        return total < previous ? 0 : total - previous;
    }

    /// <summary>Drop any key that was not seen since the last sweep, bounding memory as processes and connections churn.</summary>
    public void Sweep()
    {
        // Equal counts mean every stored key was seen, since seen keys are always stored, so the
        // scan is skipped.
        if (_previous.Count != _seen.Count)
            foreach (var stale in _previous.Keys.Where(k => !_seen.Contains(k)).ToList())
                _previous.Remove(stale);

        // Clearing starts a new sweep window; a key must be reported again before the next sweep
        // to be kept.
        _seen.Clear();
    }

    /// <summary>Forget everything.</summary>
    public void Reset()
    {
        _previous.Clear();
        _seen.Clear();
    }
}
