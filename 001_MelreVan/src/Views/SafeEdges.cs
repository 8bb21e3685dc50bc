namespace MelreVan.Views;

/// <summary>
/// Keeps padded screens out of the system corners.
/// </summary>
public static class SafeEdges
{
    public static (double Left, double Right) Cutout()
    {
        return default;
    }

    public static Thickness Around(Thickness baseline)
    {
        var (left, right) = Cutout();
        // The cutout's right inset is added to the left padding and its left inset to the right
        // padding.
        return new Thickness(baseline.Left + right, baseline.Top, baseline.Right + left, baseline.Bottom);
    }
}
