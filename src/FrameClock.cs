using System.Diagnostics;
using System.Windows.Threading;

namespace ValvoTo;

/// <summary>Something the frame clock ticks.</summary>
public interface IFrameSubscriber
{
    /// <summary>
    /// now: seconds on the clock's monotonic timeline; dt: seconds since this subscriber's
    /// previous tick. Returns the milliseconds until its next tick.
    /// </summary>
    int Tick(double now, double dt);
}

/// <summary>
/// One timer for every animation and poll in the program. Each subscriber names its own next
/// tick, so a 1 s clock and a 16 ms animation share the timer without the clock ticking at 60 Hz.
/// </summary>
internal sealed class FrameClock : IDisposable
{
    /// <summary>
    /// DispatcherTimer works in whole milliseconds and can fire a hair before the Stopwatch says
    /// the time is due; a subscriber that close is ticked now rather than re-armed for nothing.
    /// </summary>
    private const double SlackSeconds = 0.002;

    private sealed class Entry(IFrameSubscriber subscriber, int intervalMs, double now)
    {
        public readonly IFrameSubscriber Subscriber = subscriber;
        public int IntervalMs = intervalMs;
        public double Due = now + intervalMs / 1000.0, Last = now;
        public bool Removed;
    }

    private readonly List<Entry> _entries = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render);

    public FrameClock() => _timer.Tick += OnTimer;

    private double Now => _clock.Elapsed.TotalSeconds;

    /// <summary>Ticks the subscriber first after intervalMs; a second Add of the same one is ignored.</summary>
    public void Add(IFrameSubscriber s, int intervalMs)
    {
        if (Find(s) is not null) return;
        _entries.Add(new Entry(s, intervalMs, Now));
        Rearm();
    }

    public void Remove(IFrameSubscriber s)
    {
        var entry = Find(s);
        if (entry is null) return;
        // The flag stops a tick pass that already holds a copy of the list from ticking it.
        entry.Removed = true;
        _entries.Remove(entry);
        Rearm();
    }

    /// <summary>Brings the subscriber's next tick forward to at most ms from now.</summary>
    public void RequestInterval(IFrameSubscriber s, int ms)
    {
        var entry = Find(s);
        if (entry is null) return;
        entry.Due = Math.Min(entry.Due, Now + ms / 1000.0);
        Rearm();
    }

    private Entry? Find(IFrameSubscriber s) => _entries.Find(e => ReferenceEquals(e.Subscriber, s));

    private void OnTimer(object? sender, EventArgs e)
    {
        double now = Now;
        try
        {
            // A copy, because a subscriber may add or remove subscribers (itself included) from Tick.
            foreach (var entry in _entries.ToArray())
            {
                if (entry.Removed || entry.Due > now + SlackSeconds) continue;
                // Set first so that a Tick that throws (App logs and swallows it) is retried at
                // its usual pace rather than on every pass.
                entry.Due = now + entry.IntervalMs / 1000.0;
                entry.IntervalMs = entry.Subscriber.Tick(now, now - entry.Last);
                entry.Last = now;
                entry.Due = now + entry.IntervalMs / 1000.0;
            }
        }
        finally
        {
            Rearm();
        }
    }

    private void Rearm()
    {
        if (_entries.Count == 0) { _timer.Stop(); return; }
        double due = double.MaxValue;
        foreach (var entry in _entries) due = Math.Min(due, entry.Due);
        // Stop and Start, not just a new Interval: inside its Tick handler the timer is enabled but
        // not queued, and DispatcherTimer queues it again only if the handler returns normally.
        _timer.Stop();
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, Math.Ceiling((due - Now) * 1000)));
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
        foreach (var entry in _entries) entry.Removed = true;
        _entries.Clear();
    }
}
