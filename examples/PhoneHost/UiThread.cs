using Microsoft.Maui.Dispatching;
using System.Collections.Concurrent;

namespace PhoneHost;

/// <summary>
/// The phone's main (UI) thread: one thread running queued work in order, with a
/// SynchronizationContext so that awaits in the app resume on it, and MAUI's dispatcher over it.
/// </summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<(SendOrPostCallback callback, object? state)> queue = new();
    readonly Thread thread;

    public UiThread()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "Phone UI thread" };
        thread.Start();
    }

    /// <summary>Exceptions the app let escape on the UI thread (async void handlers end up here).</summary>
    public ConcurrentQueue<Exception> Unhandled { get; } = new();

    void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in queue.GetConsumingEnumerable())
        {
            try { callback(state); }
            catch (Exception ex) { Unhandled.Enqueue(ex); }
        }
    }

    public bool IsUiThread => Thread.CurrentThread == thread;

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsUiThread) { d(state); return; }
        Invoke(() => d(state));
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs <paramref name="func"/> on the UI thread and returns its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (IsUiThread) return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return true; });

    /// <summary>Starts <paramref name="func"/> on the UI thread and waits until its task ends.</summary>
    public void InvokeAsync(Func<Task> func) => Invoke(func).GetAwaiter().GetResult();

    // IDispatcher
    public bool IsDispatchRequired => !IsUiThread;

    public bool Dispatch(Action action)
    {
        Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    // IDispatcherProvider: only the UI thread has a dispatcher, as on a device.
    public IDispatcher? GetForCurrentThread() => IsUiThread ? this : null;

    sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => ui.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        void OnTick()
        {
            if (!IsRunning) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
