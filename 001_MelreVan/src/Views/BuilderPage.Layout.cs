using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace MelreVan.Views;

public partial class BuilderPage : ContentPage
{
    /// <summary>Builds the page: a header with the tool buttons, the side column with the
    /// tool, colour and tray areas, and the build stage with its status, placing and
    /// selection panels.</summary>
    private void InitializeComponent()
    {
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = (Color)Res("Plate");
        Shell.SetNavBarIsVisible(this, false);

        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
        };

        Baseplate = new GraphicsView { InputTransparent = true };
        root.Add(Baseplate, 0, 0);
        Grid.SetRowSpan(Baseplate, 2);

        // Header: studs strip on top, title and tool buttons below.
        var header = new Grid
        {
            RowDefinitions = { new RowDefinition(new GridLength(10)), new RowDefinition(GridLength.Auto) },
            BackgroundColor = (Color)Res("Yellow"),
        };
        HeaderStuds = new GraphicsView { HeightRequest = 10, Margin = new Thickness(12, 2, 12, 0) };
        header.Add(HeaderStuds, 0, 0);

        HeaderBar = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            Padding = new Thickness(20, 2, 20, 10),
            ColumnSpacing = 16,
        };
        var title = new HorizontalStackLayout
        {
            Spacing = 10,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Image
                {
                    Source = ImageSource.FromFile("logo_mark.png"),
                    WidthRequest = 40,
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Center,
                },
                new VerticalStackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label { Text = "الباني", FontFamily = "TajawalBold", FontSize = 22, TextColor = (Color)Res("Ink") },
                        new Label { Text = "ركّب روبوتك قطعة فوق قطعة", FontSize = 12, TextColor = (Color)Res("Ink"), Opacity = 0.8 },
                    },
                },
            },
        };
        HeaderBar.Add(title, 0, 0);

        UndoButton = Brick("Ink", Row(8, Icon("\uF01E", Colors.White), Caption("تراجع", 15, Colors.White)), OnUndo, "تراجع (Ctrl+Z)");
        RedoButton = Brick("Ink", Row(8, Icon("\uF2EA", Colors.White), Caption("إعادة", 15, Colors.White)), OnRedo, "إعادة (Ctrl+Y)");
        var tools = new HorizontalStackLayout
        {
            Spacing = 10,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                Brick("Ink", Row(8, Icon("\uF015", (Color)Res("Yellow"))), OnHome, "الرئيسية"),
                Brick("Green", Row(8, Icon("\uF04B", Colors.White), Caption("جرّب في الساحة", 15, Colors.White)), OnTryInArena),
                UndoButton,
                RedoButton,
                Brick("Magenta", Row(8, Icon("\uF518", Colors.White), Caption("تعليمات البناء", 15, Colors.White)), OnGuides),
                Brick("YellowDark", Row(8, Icon("\uF1B2", (Color)Res("Ink")), Caption("الروبوت الأساسي", 15, (Color)Res("Ink"))), OnDrivingBase),
                Brick("Red", Row(8, Icon("\uF1F8", Colors.White), Caption("امسح الكل", 15, Colors.White)), OnClearAll),
            },
        };
        HeaderBar.Add(new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End,
            Content = tools,
        }, 1, 0);
        header.Add(HeaderBar, 0, 1);
        root.Add(header, 0, 0);

        // Body: side column on the left, build stage on the right.
        Body = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(300)), new ColumnDefinition(GridLength.Star) },
            Padding = new Thickness(12),
            ColumnSpacing = 12,
        };

        GuideHost = new VerticalStackLayout();
        ToolRow = new HorizontalStackLayout { Spacing = 6 };
        ColorRow = new FlexLayout { Wrap = FlexWrap.Wrap };
        Tray = new VerticalStackLayout { Spacing = 14 };
        Body.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Padding = new Thickness(0, 0, 4, 0),
                Children =
                {
                    GuideHost,
                    SectionTitle("الأداة", "TOOL"),
                    ToolRow,
                    SectionTitle("اللون", "COLOR"),
                    ColorRow,
                    Tray,
                },
            },
        }, 0, 0);

        var stage = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            RowSpacing = 10,
        };
        Builder = new BuilderView { FlowDirection = FlowDirection.LeftToRight };
        stage.Add(Builder, 0, 0);

        var footer = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
        };

        StatusIcon = new Label { Style = (Style)Res("Icon"), FontSize = 16 };
        StatusTitle = new Label { FontFamily = "TajawalBold", FontSize = 14 };
        StatusDetail = new Label { FontSize = 12, TextColor = (Color)Res("TextMuted") };
        footer.Add(Panel(new HorizontalStackLayout
        {
            Spacing = 10,
            Children =
            {
                StatusIcon,
                new VerticalStackLayout
                {
                    Spacing = 2,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { StatusTitle, StatusDetail },
                },
            },
        }), 0, 0);

        PlacingName = new Label { FontFamily = "TajawalBold", FontSize = 14, TextColor = (Color)Res("Yellow") };
        PlacingHint = new Label { FontSize = 11, TextColor = (Color)Res("TextMuted") };
        PlacingPanel = Panel(new HorizontalStackLayout
        {
            Spacing = 12,
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 1,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { PlacingName, PlacingHint },
                },
                SmallBrick("Beam", 10, Icon("\uF01E", Colors.White), OnRotatePlacing, "تدوير (R)"),
                SmallBrick("Green", 12, Row(6, Icon("\uF00C", Colors.White, 12), Caption("انتهيت", 13, Colors.White)),
                    OnDonePlacing, "انتهيت (Esc أو الزر الأيمن)"),
            },
        });
        PlacingPanel.IsVisible = false;
        footer.Add(PlacingPanel, 1, 0);

        SelectionName = new Label
        {
            FontFamily = "TajawalBold",
            FontSize = 14,
            TextColor = (Color)Res("TextOnPlate"),
            VerticalOptions = LayoutOptions.Center,
        };
        PortRow = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        WheelLabel = new Label { FontSize = 13, FontFamily = "TajawalBold", VerticalOptions = LayoutOptions.Center };
        WheelToggle = SmallBrick(null, 10, WheelLabel, OnToggleWheel);
        GearLabel = new Label
        {
            FontFamily = "TajawalBold",
            FontSize = 13,
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
        };
        GearChip = SmallBrick("BeamDark", 10,
            Row(6, Icon("\uF013", Colors.White, 12), GearLabel, Icon("\uF00D", (Color)Res("TextMuted"), 11)),
            OnClearGears, "انزع التروس");
        GearChip.IsVisible = false;
        SelectionPanel = Panel(new HorizontalStackLayout
        {
            Spacing = 12,
            Children =
            {
                SmallBrick("Beam", 8, Icon("\uF054", Colors.White, 12), OnPrevPart, "القطعة السابقة (Shift+Tab)"),
                SelectionName,
                SmallBrick("Beam", 8, Icon("\uF053", Colors.White, 12), OnNextPart, "القطعة التالية (Tab)"),
                PortRow,
                WheelToggle,
                GearChip,
                SmallBrick("Beam", 10, Row(6, Icon("\uF063", Colors.White, 12), Caption("التي تحتها", 13, Colors.White)),
                    OnSelectBelow, "اختر القطعة التي تحتها"),
                SmallBrick("Beam", 10, Icon("\uF01E", Colors.White), OnRotateSelected),
                SmallBrick("Red", 10, Icon("\uF1F8", Colors.White), OnDeleteSelected),
            },
        });
        SelectionPanel.IsVisible = false;
        footer.Add(SelectionPanel, 1, 0);

        stage.Add(footer, 0, 1);
        Body.Add(stage, 1, 0);
        root.Add(Body, 0, 1);

        Content = root;

        static object Res(string key) => Application.Current!.Resources[key];

        static TapGestureRecognizer Tap(EventHandler<TappedEventArgs> handler)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += handler;
            return tap;
        }

        static Label Icon(string glyph, Color color, double? size = null)
        {
            var label = new Label { Style = (Style)Res("Icon"), Text = glyph, TextColor = color };
            if (size is { } fontSize) label.FontSize = fontSize;
            return label;
        }

        static Label Caption(string text, double size, Color color) => new Label
        {
            Text = text,
            FontFamily = "TajawalBold",
            FontSize = size,
            TextColor = color,
            VerticalOptions = LayoutOptions.Center,
        };

        static HorizontalStackLayout Row(double spacing, params View[] children)
        {
            var row = new HorizontalStackLayout { Spacing = spacing };
            foreach (var child in children) row.Children.Add(child);
            return row;
        }

        static Border Brick(string? colorKey, View content, EventHandler<TappedEventArgs> tapped, string? toolTip = null)
        {
            var border = new Border { Style = (Style)Res("BrickButton") };
            if (colorKey != null) border.BackgroundColor = (Color)Res(colorKey);
            if (toolTip != null) ToolTipProperties.SetText(border, toolTip);
            border.GestureRecognizers.Add(Tap(tapped));
            border.Content = content;
            return border;
        }

        static Border SmallBrick(string? colorKey, double padding, View content, EventHandler<TappedEventArgs> tapped, string? toolTip = null)
        {
            var border = Brick(colorKey, content, tapped, toolTip);
            border.HeightRequest = 30;
            border.Padding = new Thickness(padding, 0);
            return border;
        }

        static Border Panel(View content) => new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(12, 8),
            BackgroundColor = (Color)Res("Ink"),
            Content = content,
        };

        static Grid SectionTitle(string text, string tag)
        {
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            };
            grid.Add(new Label { Text = text, FontFamily = "TajawalBold", FontSize = 16, TextColor = (Color)Res("TextOnPlate") }, 0, 0);
            grid.Add(new Label { Style = (Style)Res("Mono"), Text = tag, VerticalOptions = LayoutOptions.Center }, 1, 0);
            return grid;
        }
    }
}
