using Microsoft.Extensions.DependencyInjection;

namespace MelreVan.Remote.Views;

/// <summary>The app's service provider for pages built by Shell, which takes no constructor arguments; MauiProgram sets it.</summary>
public static class AppServices
{
    public static IServiceProvider? Provider { get; set; }

    public static T Get<T>() where T : notnull
        => (Provider ?? throw new InvalidOperationException("AppServices.Provider is not set.")).GetRequiredService<T>();
}
