namespace MelreVan.Remote.Services;

/// <summary>The remote-control log, appended to a file in the app data folder for later reading.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "remote.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch { }                                // logging never breaks the connection flow
    }
}
