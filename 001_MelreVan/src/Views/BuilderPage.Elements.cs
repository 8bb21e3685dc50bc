/*
 * Declares private fields that hold the builder page's controls, plus a Tool enum, as one part of
 * the partial BuilderPage class.
 */
using Microsoft.Maui.Controls;

namespace MelreVan.Views;

public partial class BuilderPage : ContentPage
{
    GraphicsView Baseplate;
    GraphicsView HeaderStuds;
    Grid HeaderBar;
    Border UndoButton;
    Border RedoButton;
    Grid Body;
    VerticalStackLayout GuideHost;
    HorizontalStackLayout ToolRow;
    FlexLayout ColorRow;
    VerticalStackLayout Tray;
    /// <summary>
    /// The 3D scene host; commands sent to it are queued until its scene reports ready, then sent
    /// in order.
    /// </summary>
    BuilderView Builder;
    Label StatusIcon;
    Label StatusTitle;
    Label StatusDetail;
    Label PlacingName;
    Label PlacingHint;
    Border PlacingPanel;
    Label SelectionName;
    HorizontalStackLayout PortRow;
    Label WheelLabel;
    Border WheelToggle;
    Label GearLabel;
    Border GearChip;
    Border SelectionPanel;

    // Placement mode.
    enum Tool { Select, Place, Delete, Paint, Gear }
}
