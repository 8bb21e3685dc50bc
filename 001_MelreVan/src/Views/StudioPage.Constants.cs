/*
 * Static lookup tables for playback speeds and zoom steps, plus the workspace JSON path in app
 * data.
 */
using Microsoft.Maui.Storage;

namespace MelreVan.Views;

public partial class StudioPage
{
    private static readonly double[] Speeds = { 1, 2, 4, 0.5 };
    private static readonly string WorkspaceFile = Path.Combine(FileSystem.AppDataDirectory, "workspace.json");
    private static readonly float[] Zooms = { 1f, 1.5f, 2f, 3f, 4f };
}
