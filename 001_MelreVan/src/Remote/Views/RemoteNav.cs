/*
 * Builds the remote-control header in code and puts it above a page's existing content. Wrap
 * replaces the page's content with a two-row grid: the header in an auto-sized row and the old
 * content in the star row below it. Header stacks three rows: a stud strip, a logo row with a
 * brick back to the studio, and three equal step bricks. Only the non-current step bricks get a
 * tap that navigates to a sibling route, while the current step is drawn solid and ignores taps.
 * Brick builds every button from the shared BrickButton style.
 */
using MelreVan.Canvas;

namespace MelreVan.Remote.Views;

/// <summary>
/// The shared navigation chrome for the remote-control flow: a yellow header that
/// matches the app bar, a way back to the studio, and the three configuration steps
/// as a row of bricks. It is built in code.
/// </summary>
public static class RemoteNav
{
    // Routes the step bricks navigate to, relative to the current page.
    public const string ConnectRoute = "remote";
    public const string PortsRoute = "remote-ports";
    public const string DriveRoute = "remote-drive";

    /// <summary>Puts the chrome above a page's content and returns the header.</summary>
    public static View Wrap(ContentPage page, RemoteStep current)
    {
        var header = Header(current);

        var frame = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };

        frame.Add(header, row: 0);
        // A page with no content gets only the header, and the star row stays empty.
        if (page.Content is { } content)
        {
            frame.Add(content, row: 1);
        }

        // The frame becomes the page's content, so calling Wrap again on the same page nests this
        // frame beneath a second header.
        page.Content = frame;
        return header;
    }

    private static View Header(RemoteStep current)
    {
        // The app resources must hold a Color under Ink; the header is built only after
        // Application.Current exists.
        var ink = (Color)Application.Current!.Resources["Ink"];

        // The double-slash route navigates to studio as an absolute route rather than relative to
        // the current page.
        var studio = Brick("الاستوديو", "\uf054", ink, Colors.White,
            () => Shell.Current.GoToAsync("//studio"));

        var logo = new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Image { Source = "logo_mark.png", WidthRequest = 32, HeightRequest = 32, VerticalOptions = LayoutOptions.Center },
                new VerticalStackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label { Text = "الجويستك", FontFamily = "TajawalBold", FontSize = 18, TextColor = ink },
                        new Label { Text = "قُد الروبوت الحقيقي من الموبايل", FontSize = 11, TextColor = ink, Opacity = 0.8 },
                    },
                },
            },
        };

        // The logo in the wide first column, the studio brick in the second.
        var top = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            Padding = new Thickness(14, 2, 14, 6),
        };
        top.Add(logo, column: 0);
        top.Add(studio, column: 1);

        // Three bricks for the three steps - the current one solid, the rest colored.
        var steps = new Grid
        {
            ColumnSpacing = 6,
            Padding = new Thickness(14, 0, 14, 10),
        };

        (RemoteStep Step, string Label, string Route)[] items =
        {
            (RemoteStep.Connect, "١  الاتصال", ConnectRoute),
            (RemoteStep.Ports, "٢  المنافذ", PortsRoute),
            (RemoteStep.Drive, "٣  القيادة", DriveRoute),
        };

        for (var i = 0; i < items.Length; i++)
        {
            var (step, label, route) = items[i];
            var isCurrent = step == current;
            // Adding one star column per item gives each step an equal share of the width, and
            // column i lines up with items[i].
            steps.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            // Passing a null tap for the current step means Brick adds no gesture recognizer, so
            // tapping the current step does nothing; the others pop one level and push the sibling
            // route, such as ../remote-ports.
            var brick = Brick(
                label,
                icon: null,
                background: isCurrent ? LegoPalette.Ink : (Color)Application.Current!.Resources["BeamDark"],
                foreground: isCurrent ? LegoPalette.Yellow : Colors.White,
                tap: isCurrent ? null : () => Shell.Current.GoToAsync($"../{route}"));
            // This replaces the background Brick just set, so a non-current brick ends up in this
            // fixed colour rather than the BeamDark resource.
            brick.BackgroundColor = isCurrent ? LegoPalette.Ink : Color.FromArgb("#C9A61F");

            steps.Add(brick, column: i, row: 0);
        }

        var header = new Grid
        {
            BackgroundColor = LegoPalette.Yellow,
            RowDefinitions =
            {
                new RowDefinition(new GridLength(10)),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };

        // The strip fills the fixed 10-unit first row, and being input-transparent it lets taps
        // pass through.
        header.Add(new GraphicsView
        {
            Drawable = new StudStripDrawable(LegoPalette.Yellow, 14),
            HeightRequest = 10,
            Margin = new Thickness(10, 2, 10, 0),
            InputTransparent = true,
        }, column: 0, row: 0);
        header.Add(top, column: 0, row: 1);
        header.Add(steps, column: 0, row: 2);

        return header;
    }

    // A brick-styled button: an optional icon glyph and a label on a colored block.
    private static Border Brick(string text, string? icon, Color background, Color foreground, Func<Task>? tap)
    {
        var content = new HorizontalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.Center,
        };

        // A null icon leaves only the text label, as for the step bricks.
        if (icon is not null)
        {
            content.Children.Add(new Label
            {
                Text = icon,
                FontFamily = "FA",
                FontSize = 12,
                TextColor = foreground,
                VerticalOptions = LayoutOptions.Center,
            });
        }

        content.Children.Add(new Label
        {
            Text = text,
            FontFamily = "TajawalBold",
            FontSize = 14,
            TextColor = foreground,
            VerticalOptions = LayoutOptions.Center,
        });

        // BackgroundColor is set directly on the border, so it takes priority over any background
        // the BrickButton style sets.
        var border = new Border
        {
            Style = (Style)Application.Current!.Resources["BrickButton"],
            HeightRequest = 34,
            Padding = new Thickness(12, 0),
            BackgroundColor = background,
            Content = content,
        };

        // Without a tap the border has no recognizer at all, rather than a command that does
        // nothing.
        if (tap is not null)
        {
            border.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => await tap()),
            });
        }

        return border;
    }
}
