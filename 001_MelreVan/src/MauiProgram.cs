/*
 * Builds the MAUI app. It registers fonts under short aliases and adds the remote-control
 * services, view models and pages to the container. After Build, it publishes the service provider
 * through AppServices and hands the loaded profile to the robot controller. Those last steps
 * resolve services, so they must come after the container is built.
 */
namespace MelreVan;

using Microsoft.Extensions.Logging;
using MelreVan.Remote.Services;
using MelreVan.Remote.Spike;
using MelreVan.Remote.Simulation;
using MelreVan.Remote.ViewModels;
using MelreVan.Remote.Views;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("Tajawal-Regular.ttf", "Tajawal");
                fonts.AddFont("Tajawal-Bold.ttf", "TajawalBold");
                fonts.AddFont("RobotoMono.ttf", "Mono");
                fonts.AddFont("fa-solid-900.ttf", "FA");
            });

        // ── Remote control ──
        builder.Services.AddSingleton<ProfileStore>();
        // As singletons, the hub client, simulator and controller are each shared by every
        // consumer, so connection state persists across navigation between the remote pages.
        builder.Services.AddSingleton<SpikeHubClient>();
        builder.Services.AddSingleton<HubSimulator>();
        builder.Services.AddSingleton<RobotController>();

        builder.Services.AddSingleton<ConnectViewModel>();
        builder.Services.AddSingleton<PortSetupViewModel>();
        builder.Services.AddSingleton<JoystickViewModel>();
        builder.Services.AddTransient<ArrowConfigViewModel>();  // transient — new instance per visit
        builder.Services.AddTransient<ButtonConfigViewModel>(); // transient — new instance per visit
        // Pages are transient, so each navigation resolves a new page. The connect, port-setup and
        // joystick pages still receive the same singleton view models and keep their state.
        builder.Services.AddTransient<ConnectPage>();
        builder.Services.AddTransient<PortSetupPage>();
        builder.Services.AddTransient<JoystickPage>();
        builder.Services.AddTransient<ArrowConfigPage>();
        builder.Services.AddTransient<ButtonConfigPage>();

        var app = builder.Build();
        // This is set before returning the app, so any code reading AppServices.Provider later
        // sees the finished container.
        AppServices.Provider = app.Services;

        var profileStore = app.Services.GetRequiredService<ProfileStore>();
        profileStore.Load();
        var controller = app.Services.GetRequiredService<RobotController>();
        // Load runs first so that Current holds the stored profile when the controller receives
        // it.
        controller.Profile = profileStore.Current;

        return app;
    }
}
