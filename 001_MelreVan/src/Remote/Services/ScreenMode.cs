namespace MelreVan.Remote.Services;

/// <summary>
/// Holds the orientation a page asks for while it is shown; the last page to ask owns it and
/// <see cref="Release"/> undoes only the owner's hold. Turning the screen is platform code that
/// only the phone targets have (<see cref="Apply"/>); elsewhere only the owner is kept.
/// </summary>
public static partial class ScreenMode
{
    private static Page? _owner;

    public static void Portrait(Page page) => Hold(page, "portrait");
    public static void Landscape(Page page) => Hold(page, "landscape");
    public static void EnterLandscapeGamepad(Page page) => Hold(page, "landscape-fullscreen");
    public static void ExitLandscapeGamepad(Page page) => Hold(page, "portrait");

    public static void Release(Page page)
    {
        if (_owner != page) return;
        _owner = null;
        Apply("unspecified");
    }

    private static void Hold(Page page, string mode)
    {
        _owner = page;
        Apply(mode);
    }

    static partial void Apply(string mode);
}
