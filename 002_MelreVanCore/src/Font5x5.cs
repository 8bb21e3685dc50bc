namespace MelreVan.Core;

// PLACEHOLDER skeleton.
internal static class Font5x5
{
    public static List<bool[]> Columns(string text) => new();
}
