using Microsoft.Maui.Controls;

namespace MelreVan.Views;

public partial class BuilderPage : ContentPage
{
    // Placement mode.
    enum Tool { Select, Place, Delete, Paint, Gear }
}
