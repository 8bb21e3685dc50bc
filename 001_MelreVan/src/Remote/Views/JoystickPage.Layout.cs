/*
 * Builds the page's controls in code as two stacked layers, a scrolling setup view and a drive
 * view, shown or hidden by the SetupMode and DriveMode bindings; labels, switches and stop buttons
 * bind to view-model properties by string path.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace MelreVan.Remote.Views;

public partial class JoystickPage : ContentPage
{
    // Named controls.
    private Button UpButton;
    private Button LeftButton;
    private Button CenterStopButton;
    private Button RightButton;
    private Button DownButton;
    private Button TriangleButton;
    private Button SquareButton;
    private Button CircleButton;
    private Button CrossButton;
    private Button BackToSetupButton;
    /// <summary>
    /// Ls fields hold the drive-layer buttons that mirror the setup pad.
    /// </summary>
    private Button LsUpButton;
    private Button LsLeftButton;
    private Button LsHubStopButton;
    private Button LsRightButton;
    private Button LsDownButton;
    private Button LsStopButton;
    private Button LsTriangleButton;
    private Button LsSquareButton;
    private Button LsCircleButton;
    private Button LsCrossButton;

    // ---- Layout ----

    private static T Res<T>(string key) => (T)Application.Current!.Resources[key];

    /// <summary>
    /// Both layers share one root Grid cell, so the drive grid, added last, draws on top whenever
    /// it is visible.
    /// </summary>
    private void InitializeComponent()
    {
        Style = Res<Style>("PadPage");
        Title = "الجويستيك";

        // ===== Setup mode =====
        var setupStack = new VerticalStackLayout { Padding = new Thickness(12), Spacing = 12 };

        // Status card
        var statusLabel = new Label { Style = Res<Style>("H2"), VerticalOptions = LayoutOptions.Center };
        statusLabel.SetBinding(Label.TextProperty, "Status");
        var activeKeyLabel = new Label { FontSize = 24, TextColor = Res<Color>("PadAccent"), VerticalOptions = LayoutOptions.Center };
        activeKeyLabel.SetBinding(Label.TextProperty, "ActiveKey");
        var statusRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        statusRow.Add(statusLabel, 0);
        statusRow.Add(activeKeyLabel, 1);

        var modeSwitch = new Microsoft.Maui.Controls.Switch { VerticalOptions = LayoutOptions.Center };
        modeSwitch.SetBinding(Microsoft.Maui.Controls.Switch.IsToggledProperty, "SetupMode");
        var modeHintLabel = new Label { Style = Res<Style>("Muted"), VerticalOptions = LayoutOptions.Center };
        modeHintLabel.SetBinding(Label.TextProperty, "ModeHint");
        var modeRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10
        };
        modeRow.Add(modeSwitch, 0);
        modeRow.Add(modeHintLabel, 1);

        setupStack.Children.Add(new Border
        {
            Style = Res<Style>("Card"),
            Content = new VerticalStackLayout { Spacing = 8, Children = { statusRow, modeRow } }
        });

        // Pads
        Grid ThreeByThree() => new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            RowSpacing = 5,
            ColumnSpacing = 5
        };

        UpButton = new Button { Text = "▲", Style = Res<Style>("PadKey") };
        LeftButton = new Button { Text = "◀", Style = Res<Style>("PadKey") };
        CenterStopButton = new Button { Text = "■", Style = Res<Style>("PadKey"), FontSize = 20, TextColor = Res<Color>("PadDanger") };
        CenterStopButton.SetBinding(Button.CommandProperty, "StopAllCommand");
        RightButton = new Button { Text = "▶", Style = Res<Style>("PadKey") };
        DownButton = new Button { Text = "▼", Style = Res<Style>("PadKey") };

        var directionGrid = ThreeByThree();
        directionGrid.Add(UpButton, 1, 0);
        directionGrid.Add(LeftButton, 0, 1);
        directionGrid.Add(CenterStopButton, 1, 1);
        directionGrid.Add(RightButton, 2, 1);
        directionGrid.Add(DownButton, 1, 2);

        var directionCard = new Border
        {
            Style = Res<Style>("Card"),
            Padding = new Thickness(7),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Label { Text = "الاتجاهات", Style = Res<Style>("Muted"), HorizontalOptions = LayoutOptions.Center },
                    directionGrid
                }
            }
        };

        TriangleButton = new Button { Text = "△", Style = Res<Style>("FaceKey"), TextColor = Res<Color>("PadGood") };
        SquareButton = new Button { Text = "□", Style = Res<Style>("FaceKey"), TextColor = Res<Color>("PadInfo") };
        CircleButton = new Button { Text = "◯", Style = Res<Style>("FaceKey"), TextColor = Res<Color>("PadDanger") };
        CrossButton = new Button { Text = "✕", Style = Res<Style>("FaceKey"), TextColor = Res<Color>("PadAccent") };

        var faceGrid = ThreeByThree();
        faceGrid.Add(TriangleButton, 1, 0);
        faceGrid.Add(SquareButton, 0, 1);
        faceGrid.Add(CircleButton, 2, 1);
        faceGrid.Add(CrossButton, 1, 2);

        var faceCard = new Border
        {
            Style = Res<Style>("Card"),
            Padding = new Thickness(7),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Label { Text = "الأزرار", Style = Res<Style>("Muted"), HorizontalOptions = LayoutOptions.Center },
                    faceGrid
                }
            }
        };

        var padsRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
            FlowDirection = FlowDirection.LeftToRight
        };
        padsRow.Add(directionCard, 0);
        padsRow.Add(faceCard, 1);
        setupStack.Children.Add(padsRow);

        // Emergency stop
        var stopAllButton = new Button { Text = "إيقاف طارئ — أوقف كل المحركات", Style = Res<Style>("DangerButton") };
        stopAllButton.SetBinding(Button.CommandProperty, "StopAllCommand");
        setupStack.Children.Add(stopAllButton);

        // Simulator state
        var simulatorStateLabel = new Label { Style = Res<Style>("Muted") };
        simulatorStateLabel.SetBinding(Label.TextProperty, "SimulatorState");

        var gaugesView = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            HeightRequest = 210,
            ItemTemplate = new DataTemplate(() =>
            {
                var portLabel = new Label { Style = Res<Style>("H2"), TextColor = Res<Color>("PadAccent") };
                portLabel.SetBinding(Label.TextProperty, "PortName");
                var velocityLabel = new Label { Style = Res<Style>("Muted"), VerticalOptions = LayoutOptions.Center };
                velocityLabel.SetBinding(Label.TextProperty, new Binding("Velocity", stringFormat: "{0} درجة/ث"));
                var positionLabel = new Label { Style = Res<Style>("Body"), VerticalOptions = LayoutOptions.Center };
                positionLabel.SetBinding(Label.TextProperty, "Position");

                var row = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(new GridLength(34)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    Padding = new Thickness(0, 5),
                    ColumnSpacing = 8
                };
                row.Add(portLabel, 0);
                row.Add(velocityLabel, 1);
                row.Add(positionLabel, 2);
                return row;
            })
        };
        gaugesView.SetBinding(ItemsView.ItemsSourceProperty, "Gauges");

        var simulatorCard = new Border
        {
            Style = Res<Style>("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Label { Text = "حالة المحاكي — المحركات الافتراضية", Style = Res<Style>("H2") },
                    simulatorStateLabel,
                    gaugesView
                }
            }
        };
        simulatorCard.SetBinding(VisualElement.IsVisibleProperty, "ShowSimulator");
        setupStack.Children.Add(simulatorCard);

        // Current mappings
        var summaryGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(34)), new ColumnDefinition(GridLength.Star) },
            RowSpacing = 8
        };
        for (int i = 0; i < 9; i++)
            summaryGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        void AddSummaryRow(int row, string symbol, string path)
        {
            summaryGrid.Add(new Label { Text = symbol, FontSize = 17, Style = Res<Style>("Body") }, 0, row);
            var summary = new Label { Style = Res<Style>("Muted") };
            summary.SetBinding(Label.TextProperty, path);
            summaryGrid.Add(summary, 1, row);
        }

        AddSummaryRow(0, "▲", "UpSummary");
        AddSummaryRow(1, "▼", "DownSummary");
        AddSummaryRow(2, "◀", "LeftSummary");
        AddSummaryRow(3, "▶", "RightSummary");

        var separator = new BoxView { HeightRequest = 1, Color = Res<Color>("PadBorder"), Margin = new Thickness(0, 2) };
        Grid.SetColumnSpan(separator, 2);
        summaryGrid.Add(separator, 0, 4);

        AddSummaryRow(5, "△", "TriangleSummary");
        AddSummaryRow(6, "◯", "CircleSummary");
        AddSummaryRow(7, "✕", "CrossSummary");
        AddSummaryRow(8, "□", "SquareSummary");

        setupStack.Children.Add(new Border
        {
            Style = Res<Style>("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label { Text = "التعيينات الحالية", Style = Res<Style>("H2") },
                    summaryGrid
                }
            }
        });

        var setupScroll = new ScrollView { Content = setupStack };
        setupScroll.SetBinding(VisualElement.IsVisibleProperty, "SetupMode");

        // ===== Drive mode =====
        var driveGrid = new Grid
        {
            BackgroundColor = Color.FromArgb("#0A1A5C"),
            FlowDirection = FlowDirection.LeftToRight,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        driveGrid.SetBinding(VisualElement.IsVisibleProperty, "DriveMode");

        // Background glows
        Ellipse Glow(double size, double opacity, string fill, LayoutOptions side, double shiftX) => new Ellipse
        {
            WidthRequest = size,
            HeightRequest = size,
            Opacity = opacity,
            Fill = new SolidColorBrush(Color.FromArgb(fill)),
            HorizontalOptions = side,
            VerticalOptions = LayoutOptions.Center,
            TranslationX = shiftX
        };

        var glowLayer = new Grid { InputTransparent = true };
        glowLayer.Children.Add(Glow(520, 0.09, "#2979FF", LayoutOptions.Start, -220));
        glowLayer.Children.Add(Glow(360, 0.1, "#2979FF", LayoutOptions.Start, -160));
        glowLayer.Children.Add(Glow(220, 0.12, "#2979FF", LayoutOptions.Start, -110));
        glowLayer.Children.Add(Glow(520, 0.08, "#FF6F00", LayoutOptions.End, 220));
        glowLayer.Children.Add(Glow(360, 0.09, "#FF6F00", LayoutOptions.End, 160));
        glowLayer.Children.Add(Glow(220, 0.11, "#FF6F00", LayoutOptions.End, 110));
        Grid.SetRowSpan(glowLayer, 2);
        driveGrid.Add(glowLayer, 0, 0);

        // Header
        BackToSetupButton = new Button
        {
            Text = "←",
            TextColor = Color.FromArgb("#B0C4FF"),
            BackgroundColor = Color.FromArgb("#1A2F80"),
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 18,
            WidthRequest = 36,
            HeightRequest = 36,
            Padding = new Thickness(0)
        };

        var linkDot = new Ellipse { WidthRequest = 9, HeightRequest = 9, VerticalOptions = LayoutOptions.Center };
        linkDot.SetBinding(Shape.FillProperty, "LinkDotBrush");
        var linkLabel = new Label { TextColor = Color.FromArgb("#B0C4FF"), FontSize = 11, VerticalOptions = LayoutOptions.Center };
        linkLabel.SetBinding(Label.TextProperty, "LinkLabel");

        var linkBadge = new Border
        {
            Padding = new Thickness(10, 6),
            StrokeThickness = 0,
            BackgroundColor = Color.FromArgb("#1A2F80"),
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Content = new HorizontalStackLayout
            {
                Spacing = 6,
                VerticalOptions = LayoutOptions.Center,
                Children = { linkDot, linkLabel }
            }
        };

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(38, 10, 38, 4)
        };
        header.Add(BackToSetupButton, 0);
        header.Add(new Label
        {
            Text = "🎮  تحكم عن بعد",
            TextColor = Colors.White,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        }, 1);
        header.Add(linkBadge, 2);
        driveGrid.Add(header, 0, 0);

        // Gamepad body
        var bodyGrid = new Grid();
        bodyGrid.Children.Add(new Image
        {
            Source = ImageSource.FromFile("ghh.png"),
            Aspect = Aspect.Fill,
            Margin = new Thickness(-25, 0),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            InputTransparent = true
        });

        var controlsRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            Padding = new Thickness(34, 0, 34, 8)
        };

        // Left: arrows around the hub stop
        Button LsArrow(string text) => new Button
        {
            Text = text,
            WidthRequest = 70,
            HeightRequest = 70,
            CornerRadius = 25,
            Padding = new Thickness(0),
            FontSize = 30,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A2F80")
        };

        LsUpButton = LsArrow("▲");
        LsLeftButton = LsArrow("◀");
        LsRightButton = LsArrow("▶");
        LsDownButton = LsArrow("▼");

        LsHubStopButton = new Button
        {
            WidthRequest = 66,
            HeightRequest = 66,
            CornerRadius = 20,
            Padding = new Thickness(0),
            FontSize = 22,
            TextColor = Color.FromArgb("#8FB8FF"),
            BackgroundColor = Color.FromArgb("#0F1E4A"),
            BorderColor = Color.FromArgb("#2A4A9A"),
            BorderWidth = 1
        };
        LsHubStopButton.SetBinding(Button.TextProperty, "ActiveKey");
        LsHubStopButton.SetBinding(Button.CommandProperty, "StopAllCommand");

        var arrowPad = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 0,
            ColumnSpacing = 1,
            TranslationX = 12,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        arrowPad.Add(LsUpButton, 1, 0);
        arrowPad.Add(LsLeftButton, 0, 1);
        arrowPad.Add(LsHubStopButton, 1, 1);
        arrowPad.Add(LsRightButton, 2, 1);
        arrowPad.Add(LsDownButton, 1, 2);

        var arrowHolder = new Grid
        {
            WidthRequest = 270,
            HeightRequest = 270,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        arrowHolder.Children.Add(arrowPad);
        controlsRow.Add(arrowHolder, 0);

        // Center: stop, logo, status
        LsStopButton = new Button
        {
            Text = "إيقاف طارئ",
            WidthRequest = 132,
            HeightRequest = 34,
            CornerRadius = 17,
            Padding = new Thickness(0),
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#B3283B"),
            HorizontalOptions = LayoutOptions.Center
        };
        LsStopButton.SetBinding(Button.CommandProperty, "StopAllCommand");

        var logoBadge = new Border
        {
            WidthRequest = 155,
            HeightRequest = 155,
            TranslationY = -2,
            TranslationX = 3,
            Padding = new Thickness(0),
            BackgroundColor = Color.FromArgb("#0E246D"),
            StrokeThickness = 2,
            Stroke = new SolidColorBrush(Color.FromArgb("#0E246D")),
            StrokeShape = new RoundRectangle { CornerRadius = 100 },
            Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Color.FromArgb("#0E246D")),
                Opacity = 0.5f,
                Radius = 15f,
                Offset = new Point(0, 0)
            },
            Content = new Image
            {
                Source = ImageSource.FromFile("logo_mark.png"),
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(10)
            }
        };

        var driveStatusLabel = new Label
        {
            TextColor = Color.FromArgb("#8FB8FF"),
            FontSize = 10.5,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        driveStatusLabel.SetBinding(Label.TextProperty, "Status");

        var motorLineLabel = new Label
        {
            TextColor = Color.FromArgb("#B0C4FF"),
            FontSize = 10.5,
            HorizontalTextAlignment = TextAlignment.Center
        };
        motorLineLabel.SetBinding(Label.TextProperty, "MotorLine");

        var motorLineBadge = new Border
        {
            Padding = new Thickness(10, 5),
            StrokeThickness = 0,
            BackgroundColor = Color.FromArgb("#12244F"),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            HorizontalOptions = LayoutOptions.Center,
            Content = motorLineLabel
        };
        motorLineBadge.SetBinding(VisualElement.IsVisibleProperty, "ShowSimulator");

        var centerStack = new VerticalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = { LsStopButton, logoBadge, driveStatusLabel, motorLineBadge }
        };
        controlsRow.Add(centerStack, 1);

        // Right: face buttons
        Button LsFace(string text, double fontSize, string background, double shiftX) => new Button
        {
            Text = text,
            TranslationX = shiftX,
            WidthRequest = 76,
            HeightRequest = 76,
            CornerRadius = 38,
            Padding = new Thickness(0),
            FontSize = fontSize,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb(background)
        };

        LsTriangleButton = LsFace("▲", 26, "#0A466C", -20);
        LsSquareButton = LsFace("■", 24, "#7558A3", 0);
        LsCircleButton = LsFace("●", 26, "#985475", -30);
        LsCrossButton = LsFace("✕", 24, "#3581A5", -10);

        var facePad = new Grid
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            RowSpacing = 1,
            ColumnSpacing = 8,
            TranslationX = 15
        };
        facePad.Add(LsTriangleButton, 1, 0);
        facePad.Add(LsSquareButton, 0, 1);
        facePad.Add(LsCircleButton, 2, 1);
        facePad.Add(LsCrossButton, 1, 2);
        controlsRow.Add(facePad, 2);

        bodyGrid.Children.Add(controlsRow);
        driveGrid.Add(bodyGrid, 0, 1);

        var rootGrid = new Grid();
        rootGrid.Children.Add(setupScroll);
        rootGrid.Children.Add(driveGrid);
        Content = rootGrid;
    }
}
