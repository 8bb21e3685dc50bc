using System.Security.Cryptography;
using Microsoft.Maui.Storage;
#if WINDOWS
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
#endif

namespace MelreVan.Views;

/// <summary>
/// Clears the WebView2 disk cache and reloads the page when the packaged web assets
/// change, tracked by a stamp kept in preferences.
/// </summary>
internal static class WebViewCache
{
    public static void Watch(HybridWebView web, string stampKey, string[]? files, Action beforeReload)
    {
#if WINDOWS
        web.HandlerChanged += async (_, _) =>
        {
            if (web.Handler?.PlatformView is not WebView2 platform) return;
            var current = await StampAsync(files);
            // An unchanged stamp means the packaged assets match the cached ones, so nothing is
            // cleared.
            if (Preferences.Default.Get(stampKey, "") == current) return;

            await platform.EnsureCoreWebView2Async();
            var core = platform.CoreWebView2;
            // Wait for the first real navigation so that Reload targets the loaded page.
            if (string.IsNullOrEmpty(core.Source) || core.Source == "about:blank")
            {
                var navigated = new TaskCompletionSource();
                void settle(CoreWebView2 s, CoreWebView2NavigationCompletedEventArgs a) => navigated.TrySetResult();
                core.NavigationCompleted += settle;
                await navigated.Task;
                core.NavigationCompleted -= settle;
            }
            await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
            // Stored only after the cache clear succeeds, so a failure retries on the next handler
            // change.
            Preferences.Default.Set(stampKey, current);
            beforeReload();
            core.Reload();
        };
#endif
    }

    /// <summary>SHA-256 over the raw bytes of the package files, in order.</summary>
    private static async Task<string> StampAsync(string[]? files)
    {
        using var sha = SHA256.Create();
        foreach (var name in files ?? [])
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync(name);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var bytes = ms.ToArray();
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }
        // The hash covers all files back to back, so reordering the list changes the stamp.
        sha.TransformFinalBlock([], 0, 0);
        return Convert.ToHexString(sha.Hash!);
    }
}
