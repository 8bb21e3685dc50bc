using System.Text.Json;
using MelreVan.Remote.Models;

namespace MelreVan.Remote.Services;

/// <summary>
/// The one remote-control profile, kept as indented JSON in the app data folder so the port setup
/// and the arrow and button settings survive restarts.
/// </summary>
public sealed class ProfileStore
{
    private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "controller-profile.json");

    public ControllerProfile Current { get; private set; } = ControllerProfile.CreateDefault();

    /// <summary>Reads the saved profile; a missing or broken file gives the default one.</summary>
    public void Load()
    {
        try
        {
            if (File.Exists(FilePath)
                && JsonSerializer.Deserialize(File.ReadAllText(FilePath), ProfileJsonContext.Default.ControllerProfile) is { } saved)
            {
                Current = saved;
                return;
            }
        }
        catch { }                                // corrupt/unreadable → default profile
        Current = ControllerProfile.CreateDefault();
    }

    public Task SaveAsync()
        => File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(Current, ProfileJsonContext.Default.ControllerProfile));

    public Task ResetAsync()
    {
        Current = ControllerProfile.CreateDefault();
        return SaveAsync();
    }
}
