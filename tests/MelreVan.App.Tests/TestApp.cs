global using Xunit;
using ClassroomServer;
using MelreVan.Host;

// Every test shares the one app of this process: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreVan.App.Tests;

/// <summary>
/// The real app, started once per test process as the console host starts it (process-wide
/// state: Essentials, Application.Current, routes, the services' Instance singletons), on a UI
/// thread of its own, with a fresh data folder. Tests post their work to that thread.
/// </summary>
public static class TestApp
{
    /// <summary>The Firebase stand-in (stubs/ClassroomServer) that MELREVAN_FIREBASE_HOST points the
    /// app at, so that no test reaches the cloud.</summary>
    public static FirebaseStandIn Firebase { get; } = StartFirebase();

    static FirebaseStandIn StartFirebase()
    {
        var server = FirebaseStandIn.Start();
        Environment.SetEnvironmentVariable("MELREVAN_FIREBASE_HOST", "127.0.0.1:" + server.Port);
        return server;
    }

    static readonly Lazy<Task<AppHost>> Started = new(StartAsync);
    static readonly List<Exception> Errors = [];

    public static AppHost Host => Started.Value.GetAwaiter().GetResult();
    /// <summary>The app's service provider (MauiProgram's container).</summary>
    public static IServiceProvider Services => Host.Services;
    /// <summary>The page that was on top once the start's subscription check had run.</summary>
    public static Page StartPage { get; private set; } = null!;

    static async Task<AppHost> StartAsync()
    {
        var host = await AppHost.StartAsync(Directory.CreateTempSubdirectory("melrevan-tests-").FullName);
        host.Ui.Error += e => { lock (Errors) Errors.Add(e); };
        await host.Settle(TimeSpan.FromSeconds(15));
        StartPage = await host.Ui.Run(() => Task.FromResult(host.CurrentPage));
        return host;
    }

    /// <summary>Runs <paramref name="work"/> on the UI thread and waits for it.</summary>
    public static async Task OnUi(Func<Task> work)
        => await (await Started.Value).Ui.Run(async () => { await work(); return true; });

    public static async Task<T> OnUi<T>(Func<Task<T>> work) => await (await Started.Value).Ui.Run(work);

    public static Task OnUi(Action work) => OnUi(() => { work(); return Task.CompletedTask; });

    public static Task<T> OnUi<T>(Func<T> work) => OnUi(() => Task.FromResult(work()));

    /// <summary>The first view of type <typeparamref name="T"/> on the current page that matches <paramref name="which"/>.</summary>
    public static Task<T> Find<T>(Func<T, bool> which) where T : VisualElement
        => OnUi(() => Host.CurrentPage.GetVisualTreeDescendants().OfType<T>().First(which));

    /// <summary>Waits until what the app started has run (or a dialog waits); fails with any
    /// exception that escaped to the UI thread meanwhile.</summary>
    public static async Task Settle(double seconds = 10)
    {
        await (await Started.Value).Settle(TimeSpan.FromSeconds(seconds));
        lock (Errors)
            if (Errors.Count > 0)
            {
                var errors = new AggregateException(Errors);
                Errors.Clear();
                throw errors;
            }
    }

    /// <summary>Opens <paramref name="route"/> as the app does once past the subscription check:
    /// no modal page (the paywall) on top, from the home tab. Returns the page shown.</summary>
    public static async Task<Page> Open(string route = "//home")
    {
        await OnUi(async () =>
        {
            while (Host.Dialog is { } d) Host.Tap(d.Buttons[^1]);
            while (Host.Window.Navigation.ModalStack.Count > 0)
                await Host.Window.Navigation.PopModalAsync();
            await Host.Shell.GoToAsync("//home");
            if (route != "//home") await Host.Shell.GoToAsync(route);
        });
        await Settle();
        return await OnUi(() => Host.CurrentPage);
    }

    /// <summary>The current screen as text (see AppHost.Screen).</summary>
    public static Task<string> Screen() => OnUi(() => Host.Screen());

    /// <summary>The screen once it <paramref name="shows"/> what the app is still working towards
    /// (a running program, a simulated robot); as it is after <paramref name="seconds"/> otherwise.</summary>
    public static async Task<string> ScreenWhen(Func<string, bool> shows, double seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        var screen = await Screen();
        while (!shows(screen) && DateTime.UtcNow < end)
        {
            await Task.Delay(100);
            screen = await Screen();
        }
        return screen;
    }

    /// <summary>Taps what shows <paramref name="text"/>, then lets the app run (at most
    /// <paramref name="settle"/> seconds: a passing notice need not be waited out).</summary>
    public static async Task Tap(string text, double settle = 10)
    {
        Assert.True(await OnUi(() => Host.Tap(text)), $"nothing shows \"{text}\":\n{await Screen()}");
        await Settle(settle);
    }

    /// <summary>Types into the focused or first empty entry.</summary>
    public static async Task Type(string text)
    {
        Assert.True(await OnUi(() => Host.Type(text)), "no entry:\n" + await Screen());
        await Settle();
    }

    public static async Task Back()
    {
        await OnUi(() => Host.Back());
        await Settle();
    }
}
