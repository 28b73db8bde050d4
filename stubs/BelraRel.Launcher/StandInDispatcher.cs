// Stands in for the platform dispatcher that MAUI gets from WinUI's DispatcherQueue on Windows.
// There is no UI thread here: work is queued to the thread pool, timers are System.Threading timers.
using System;
using System.Threading;
using Microsoft.Maui.Dispatching;

namespace BelraRel.Launcher;

internal sealed class StandInDispatcherProvider : IDispatcherProvider
{
    private readonly StandInDispatcher _dispatcher = new();

    public IDispatcher? GetForCurrentThread() => _dispatcher;
}

internal sealed class StandInDispatcher : IDispatcher
{
    public bool IsDispatchRequired => false;

    public bool Dispatch(Action action) => ThreadPool.QueueUserWorkItem(_ => action());

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Timer? timer = null;
        timer = new Timer(_ => { timer?.Dispose(); action(); }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new StandInDispatcherTimer();
}

internal sealed class StandInDispatcherTimer : IDispatcherTimer
{
    private Timer? _timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer is not null;

    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        _timer = new Timer(_ =>
        {
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
