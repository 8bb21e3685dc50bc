/*
 * Builds the page's reusable views in code: tappable bricks, a yellow header band, rounded panels
 * and wrapping labels. Colours and styles come from the application resources by key, and Res
 * casts the looked-up value to Color, so a key absent from the resources or holding another type
 * throws. Brick wraps its async handler in a command that catches exceptions and shows them in an
 * alert. Header returns the outer band and hands back the inner title grid through an out
 * parameter, so callers can still change the title row after the band is built.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace MelreVan.Views;

/// <summary>Small factory helpers for bricks, headers, panels and labels.</summary>
internal static class Ui
{
    public static Color Res(string key) => (Color)Application.Current!.Resources[key];

    /// <summary>A tappable brick with an optional icon and caption.</summary>
    public static Border Brick(string text, string? icon, Color background, Color foreground,
                               Func<Task> tap, double height = 40, double fontSize = 15)
    {
        var content = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center };
        // The icon label uses the FA font at two points below the caption, so the default size of
        // 15 gives a 13-point icon.
        if (icon != null)
            content.Children.Add(new Label
            {
                Text = icon, FontFamily = "FA", FontSize = fontSize - 2,
                TextColor = foreground, VerticalOptions = LayoutOptions.Center,
            });
        // An empty caption adds no label, which leaves an icon-only brick.
        if (text.Length > 0)
            content.Children.Add(new Label
            {
                Text = text, FontFamily = "TajawalBold", FontSize = fontSize,
                TextColor = foreground, VerticalOptions = LayoutOptions.Center,
            });

        var brick = new Border
        {
            Style = (Style)Application.Current!.Resources["BrickButton"],
            HeightRequest = height, BackgroundColor = background, Content = content,
        };
        // Without a handler no gesture recognizer is attached, and the brick only displays its
        // content.
        if (tap != null)
            brick.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // An exception from the tap is shown to the user, so it never surfaces through the
                    // command unnoticed.
                    try { await tap(); }
                    catch (Exception ex) { await Shell.Current.DisplayAlertAsync("حدث خطأ", ex.Message, "حسناً"); }
                }),
            });
        return brick;
    }

    /// <summary>Yellow header band with a stud strip; <paramref name="bar"/> receives the title row.</summary>
    public static Grid Header(string title, string subtitle, View? end, out Grid bar)
    {
        var ink = Res("Ink");
        var row = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center };
        row.Children.Add(new Image { Source = "logo_mark.png", WidthRequest = 40, HeightRequest = 40, VerticalOptions = LayoutOptions.Center });
        row.Children.Add(new VerticalStackLayout
        {
            Spacing = 0, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = title, FontFamily = "TajawalBold", FontSize = 22, TextColor = ink },
                new Label { Text = subtitle, FontSize = 12, TextColor = ink, Opacity = 0.8 },
            },
        });

        // Column 0 stretches to hold the logo and titles, and column 1 sizes itself to the
        // optional end view.
        bar = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(20, 2, 20, 10), ColumnSpacing = 12,
        };
        bar.Add(row, 0, 0);
        if (end != null)
            bar.Add(end, 1, 0);

        // The first row is fixed at 10 units for the stud strip, and the second row grows to fit
        // the title bar.
        var band = new Grid
        {
            BackgroundColor = MelreVan.Canvas.LegoPalette.Yellow,
            RowDefinitions =
            {
                new RowDefinition(new GridLength(10)),
                new RowDefinition(GridLength.Auto),
            },
            Children =
            {
                new GraphicsView
                {
                    // InputTransparent lets taps on the decorative strip pass through to the views
                    // beneath it.
                    Drawable = new MelreVan.Canvas.StudStripDrawable(
                        MelreVan.Canvas.LegoPalette.Yellow, 28),
                    HeightRequest = 10, Margin = new Thickness(12, 2, 12, 0),
                    InputTransparent = true,
                },
                bar,
            },
        };
        // Children added through the initializer default to row 0, so without this call the bar
        // would overlap the stud strip.
        Grid.SetRow(bar, 1);
        return band;
    }

    /// <summary>A rounded plate holding a content view.</summary>
    public static Border Panel(View content, Color? background = null)
    {
        // With no colour given, the panel falls back to the PlateDeep resource. It has no stroke
        // and 6-unit rounded corners.
        return new Border
        {
            BackgroundColor = background ?? Res("PlateDeep"),
            StrokeThickness = 0, Padding = new Thickness(16, 14),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = content,
        };
    }

    public static Label Text(string text, double size = 14, Color? color = null, bool bold = false)
    {
        // A null FontFamily keeps the platform default font for regular text, and WordWrap lets
        // long text run onto further lines.
        return new Label
        {
            Text = text, FontSize = size,
            TextColor = color ?? Res("TextOnPlate"),
            LineBreakMode = LineBreakMode.WordWrap,
            FontFamily = bold ? "TajawalBold" : null,
        };
    }
}
