using Lorvodor.Capture;
using Lorvodor.Capture.App;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace Lorvodor.Tests;

/// <summary>
/// The UI thread of these headless tests: dispatched work and timer ticks wait in a queue until
/// the test pumps them, on its own thread.
/// </summary>
public sealed class TestDispatcher : IDispatcher, IDispatcherProvider
{
    public static readonly TestDispatcher Instance = new();
    private readonly Queue<Action> _queue = new();
    private readonly List<Timer> _timers = [];

    static TestDispatcher() => DispatcherProvider.SetCurrent(Instance);

    public IDispatcher GetForCurrentThread() => this;
    public bool IsDispatchRequired => false;

    public bool Dispatch(Action action)
    {
        lock (_queue) _queue.Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action) => Dispatch(action);

    public IDispatcherTimer CreateTimer()
    {
        var timer = new Timer();
        lock (_timers) _timers.Add(timer);
        return timer;
    }

    /// <summary>Drops what an earlier test left: its queued work and its pages' timers.</summary>
    public void Reset()
    {
        lock (_queue) _queue.Clear();
        lock (_timers) _timers.Clear();
    }

    /// <summary>Whether a page's timer is running, polling at its next tick.</summary>
    public bool Polling
    {
        get { lock (_timers) return _timers.Any(t => t.IsRunning); }
    }

    /// <summary>Runs what was dispatched, then one tick of every running timer.</summary>
    public void Pump(bool ticks = true)
    {
        while (true)
        {
            Action next;
            lock (_queue)
            {
                if (_queue.Count == 0) break;
                next = _queue.Dequeue();
            }
            next();
        }
        if (!ticks) return;
        Timer[] running;
        lock (_timers) running = _timers.Where(t => t.IsRunning).ToArray();
        foreach (var timer in running) timer.Fire();
    }

    private sealed class Timer : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;

        public void Fire()
        {
            Tick?.Invoke(this, EventArgs.Empty);
            if (!IsRepeating) IsRunning = false;
        }
    }
}

/// <summary>The app's pieces as MauiProgram joins them, around a given host, with App.xaml's resources.</summary>
public sealed class TestApp
{
    public IServiceProvider Services { get; }
    public AppNavigator Navigator => Services.GetRequiredService<AppNavigator>();
    public TestDispatcher Dispatcher => TestDispatcher.Instance;

    public TestApp(CaptureHost host)
    {
        TestDispatcher.Instance.Reset();
        Services = new ServiceCollection()
            .AddSingleton(host)
            .AddSingleton<AppNavigator>()
            .AddSingleton<MainPage>()
            .BuildServiceProvider();
        var app = new App(host, Navigator, Services);
        // What a platform's handler gives the app: a context with an animation manager, whose
        // ticker stands still so animations never run on a thread of their own.
        var handler = new HeadlessHandler();
        handler.SetMauiContext(new MauiContext(new ServiceCollection()
            .AddSingleton<IAnimationManager>(new AnimationManager(new StillTicker()))
            .BuildServiceProvider()));
        app.Handler = handler;
        Application.Current = app;
    }

    /// <summary>Puts the page on screen: in a window of the app, appearing.</summary>
    public static T Show<T>(T page) where T : Page
    {
        _ = new Window(page) { Parent = Application.Current };
        page.SendAppearing();
        return page;
    }

    private sealed class HeadlessHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, HeadlessHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class StillTicker : ITicker
    {
        public bool IsRunning => false;
        public bool SystemEnabled => true;
        public Action? Fire { get; set; }
        public int MaxFps { get; set; } = 60;
        public void Start() { }
        public void Stop() { }
    }

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }
}
