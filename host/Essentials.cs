/*
 * Puts file-backed and in-memory implementations behind the static MAUI Essentials facades so the
 * app runs in a console host. Install builds one instance of each and hands it to its facade
 * through a non-public static setter found by reflection. After that, calls through Preferences,
 * FileSystem, AppInfo, Clipboard and Launcher reach these classes. Preferences are kept as string
 * pairs in preferences.json in the data folder and rewritten on every change, while package files
 * come from a Raw folder beside the host binaries.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace MelreVan.Host;

/// <summary>
/// The Essentials services a platform supplies and plain net10.0 leaves throwing. They are put in
/// through the facades' own (internal) setters, so the app reads them as it would on a phone.
/// </summary>
static class Essentials
{
    public static void Install(string dataDir)
    {
        // The folder is created first because Save writes preferences.json into it and
        // HostFileSystem creates its cache folder inside it.
        Directory.CreateDirectory(dataDir);
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDir, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDir));
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Set(typeof(Clipboard), "SetDefault", new MemoryClipboard());
        Set(typeof(Launcher), "SetDefault", new PrintLauncher());
    }

    /// <summary>
    /// A setter that cannot be found makes the null-forgiven lookup throw NullReferenceException
    /// here, during Install, rather than later.
    /// </summary>
    static void Set(Type facade, string setter, object impl)
        => facade.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [impl]);

    /// <summary>Preferences kept in one JSON file, so progress survives a restart.</summary>
    sealed class FilePreferences : IPreferences
    {
        readonly string _file;
        readonly Dictionary<string, string> _values;

        public FilePreferences(string file)
        {
            _file = file;
            // A missing file starts empty, and a file holding the JSON literal null also ends up
            // empty through the ?? fallback; malformed JSON throws from the constructor.
            _values = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? []
                : [];
        }

        /// <summary>
        /// Shared groups are kept apart by a prefix: key "a" in shared group "s" is stored as
        /// "s/a", while the default group keeps the bare key.
        /// </summary>
        static string Key(string key, string? shared) => shared is null ? key : shared + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null)
        { lock (_values) return _values.ContainsKey(Key(key, sharedName)); }

        public void Remove(string key, string? sharedName = null)
        { lock (_values) { _values.Remove(Key(key, sharedName)); Save(); } }

        public void Clear(string? sharedName = null)
        {
            lock (_values)
            {
                // Without a shared name only keys with no slash are removed; with one, only keys
                // carrying that prefix. ToList copies the matches first, since removing entries
                // while enumerating Keys would throw.
                foreach (var k in _values.Keys.Where(k => sharedName is null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                    _values.Remove(k);
                Save();
            }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (_values)
            {
                // Storing null removes the key, so a later Get returns the caller's default.
                if (value is null) _values.Remove(Key(key, sharedName));
                else _values[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                Save();
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_values)
                return _values.TryGetValue(Key(key, sharedName), out var s)
                    ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        /// <summary>
        /// Every caller holds the lock, so whole-file rewrites from different threads never
        /// interleave.
        /// </summary>
        void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_values));
    }

    /// <summary>The host's data folder, and the app's Resources/Raw files copied beside the host.</summary>
    sealed class HostFileSystem(string dataDir) : IFileSystem
    {
        static string Raw(string name) => Path.Combine(AppContext.BaseDirectory, "Raw", name);
        /// <summary>
        /// The cache folder is created when the file system is built, so it exists before the app
        /// first asks for it.
        /// </summary>
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
        public string AppDataDirectory => dataDir;
        /// <summary>
        /// For a missing file, OpenRead throws synchronously, before any Task is returned.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Raw(filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Raw(filename)));
    }

    sealed class HostAppInfo : IAppInfo
    {
        /// <summary>
        /// The version is taken from the assembly that holds MauiProgram, falling back to 1.0 when
        /// it has none.
        /// </summary>
        static readonly Version AppVersion = typeof(MauiProgram).Assembly.GetName().Version ?? new Version(1, 0);
        public string PackageName => "MelreVan";
        public string Name => "MelreVan";
        public string VersionString => AppVersion.ToString(3);
        public Version Version => AppVersion;
        public string BuildString => AppVersion.Build.ToString(CultureInfo.InvariantCulture);
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Dark;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.RightToLeft;
    }

    sealed class MemoryClipboard : IClipboard
    {
        string? _text;
        public bool HasText => !string.IsNullOrEmpty(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        /// <summary>
        /// The change event fires on every set, even when the text is the same or null.
        /// </summary>
        public Task SetTextAsync(string? text) { _text = text; ClipboardContentChanged?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
        public Task<string?> GetTextAsync() => Task.FromResult(_text);
    }

    /// <summary>Links have no browser here: the launcher prints them.</summary>
    sealed class PrintLauncher : ILauncher
    {
        /// <summary>
        /// Every URI counts as openable, since opening only prints it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { Console.WriteLine("open: " + uri); return Task.FromResult(true); }
        public Task<bool> OpenAsync(OpenFileRequest request) { Console.WriteLine("open: " + request.File?.FullPath); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }
}
