/*
 * Builds the studio page's visual tree in code. A root grid holds a background canvas, a yellow
 * header with the brand and a horizontally scrolling row of tappable brick buttons, and a
 * two-column body with the block editor and an arena pane. The arena pane stacks a status bar, a
 * lesson panel, the arena canvas with result and error banners over it, and a monitor. Colors and
 * styles come from resource keys, checked in page resources before application resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace MelreVan.Views
{
    public partial class StudioPage
    {
        /// <summary>
        /// Baseplate spans both root rows behind everything else and is input-transparent, so taps
        /// reach the controls above it.
        /// </summary>
        GraphicsView Baseplate;
        GraphicsView HeaderStuds;
        Grid HeaderBar;
        Image LogoMark;
        VerticalStackLayout TitleText;
        HorizontalStackLayout HeaderButtons;
        Border ViewToggle;
        Label ViewToggleIcon;
        Label ViewToggleLabel;
        Label SpeedLabel;
        Grid Body;
        BlockEditorView Editor;
        Grid ArenaPane;
        Ellipse StatusDot;
        Label StatusLabel;
        Label ArenaTitle;
        Label ZoomLabel;
        Border LessonPanel;
        Label LessonNumber;
        Label LessonTitle;
        Label LessonGoal;
        GraphicsView ArenaView;
        Border ResultBanner;
        Label ResultIcon;
        Label ResultLabel;
        Border NextLessonButton;
        Label NextLessonLabel;
        Border ErrorBanner;
        Label ErrorLabel;
        Grid Monitor;
        GraphicsView HubFace;
        /// <summary>
        /// Bound to ReadoutsA and ReadoutsB on the BindingContext; each item must expose Tag,
        /// Color, Name and Value for BuildReadoutRow.
        /// </summary>
        VerticalStackLayout ColumnA;
        VerticalStackLayout ColumnB;

        /// <summary>
        /// The page flows right to left, so the editor, canvases and numeric labels set LeftToRight
        /// to keep their own layout.
        /// </summary>
        void InitializeComponent()
        {
            // ---- Root page ----
            FlowDirection = FlowDirection.RightToLeft;
            SetResource(this, VisualElement.BackgroundColorProperty, "Plate");
            Shell.SetNavBarIsVisible(this, false);

            var RootGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star))
            };

            Baseplate = new GraphicsView { InputTransparent = true };
            Grid.SetRowSpan(Baseplate, 2);
            RootGrid.Children.Add(Baseplate);

            // ---- Header: studs strip above the brick bar ----
            var Header = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(new GridLength(10)),
                    new RowDefinition(GridLength.Auto))
            };
            Grid.SetRow(Header, 0);
            SetResource(Header, VisualElement.BackgroundColorProperty, "Yellow");

            HeaderStuds = new GraphicsView
            {
                HeightRequest = 10,
                Margin = new Thickness(12, 2, 12, 0)
            };
            Grid.SetRow(HeaderStuds, 0);
            Header.Children.Add(HeaderStuds);

            // ---- Brick header bar ----
            HeaderBar = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                Padding = new Thickness(20, 2, 20, 10),
                ColumnSpacing = 16
            };
            Grid.SetRow(HeaderBar, 1);

            // Logo + wordmark
            var BrandRow = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(BrandRow, 0);

            LogoMark = new Image
            {
                Source = ImageSource.FromFile("logo_mark.png"),
                WidthRequest = 40,
                HeightRequest = 40,
                VerticalOptions = LayoutOptions.Center
            };
            BrandRow.Children.Add(LogoMark);

            TitleText = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
            var TitleLabel = new Label
            {
                Text = "GoSim",
                FontFamily = "TajawalBold",
                FontSize = 22,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalOptions = LayoutOptions.Start
            };
            SetResource(TitleLabel, Label.TextColorProperty, "Ink");
            TitleText.Children.Add(TitleLabel);

            var SubtitleLabel = new Label
            {
                Text = "محاكي LEGO SPIKE Prime",
                FontSize = 12,
                Opacity = 0.8
            };
            SetResource(SubtitleLabel, Label.TextColorProperty, "Ink");
            TitleText.Children.Add(SubtitleLabel);

            BrandRow.Children.Add(TitleText);
            HeaderBar.Children.Add(BrandRow);

            // Header buttons
            var HeaderScroll = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            Grid.SetColumn(HeaderScroll, 1);

            HeaderButtons = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center };

            // Home pill
            var HomePill = Brick(OnHome);
            HomePill.ClassId = "icon";
            SetResource(HomePill, VisualElement.BackgroundColorProperty, "Ink");
            ToolTipProperties.SetText(HomePill, "الرئيسية");
            var HomeIcon = IconLabel("\uF015");
            SetResource(HomeIcon, Label.TextColorProperty, "Yellow");
            HomePill.Content = Stack(8, HomeIcon);
            HeaderButtons.Children.Add(HomePill);

            // Toggle view
            ViewToggle = Brick(OnToggleView);
            ViewToggle.IsVisible = false;
            ViewToggle.BackgroundColor = Colors.White;
            ViewToggleIcon = IconLabel("\uF1B9");
            SetResource(ViewToggleIcon, Label.TextColorProperty, "Ink");
            ViewToggleLabel = ButtonText("الساحة");
            SetResource(ViewToggleLabel, Label.TextColorProperty, "Ink");
            ViewToggle.Content = Stack(8, ViewToggleIcon, ViewToggleLabel);
            HeaderButtons.Children.Add(ViewToggle);

            // Run
            var RunButton = Brick(OnRun);
            SetResource(RunButton, VisualElement.BackgroundColorProperty, "Green");
            var RunIcon = IconLabel("\uF04B");
            RunIcon.TextColor = Colors.White;
            var RunText = ButtonText("تشغيل");
            RunText.TextColor = Colors.White;
            RunButton.Content = Stack(8, RunIcon, RunText);
            HeaderButtons.Children.Add(RunButton);

            // Stop
            var StopButton = Brick(OnStop);
            SetResource(StopButton, VisualElement.BackgroundColorProperty, "Red");
            var StopIcon = IconLabel("\uF04D");
            StopIcon.TextColor = Colors.White;
            var StopText = ButtonText("إيقاف");
            StopText.TextColor = Colors.White;
            StopButton.Content = Stack(8, StopIcon, StopText);
            HeaderButtons.Children.Add(StopButton);

            // Reset
            var ResetButton = Brick(OnReset);
            SetResource(ResetButton, VisualElement.BackgroundColorProperty, "Ink");
            var ResetIcon = IconLabel("\uF0E2");
            ResetIcon.TextColor = Colors.White;
            var ResetText = ButtonText("إعادة");
            ResetText.TextColor = Colors.White;
            ResetButton.Content = Stack(8, ResetIcon, ResetText);
            HeaderButtons.Children.Add(ResetButton);

            // Examples
            var ExamplesButton = Brick(OnExamples);
            SetResource(ExamplesButton, VisualElement.BackgroundColorProperty, "YellowDark");
            ExamplesButton.Padding = new Thickness(12, 0);
            var ExamplesIcon = IconLabel("\uF02D");
            SetResource(ExamplesIcon, Label.TextColorProperty, "Ink");
            var ExamplesText = ButtonText("أمثلة");
            SetResource(ExamplesText, Label.TextColorProperty, "Ink");
            ExamplesButton.Content = Stack(8, ExamplesIcon, ExamplesText);
            HeaderButtons.Children.Add(ExamplesButton);

            // Speed
            var SpeedButton = Brick(OnSpeed);
            SetResource(SpeedButton, VisualElement.BackgroundColorProperty, "YellowDark");
            SpeedButton.Padding = new Thickness(12, 0);
            var SpeedIcon = IconLabel("\uF04E");
            SetResource(SpeedIcon, Label.TextColorProperty, "Ink");
            SpeedLabel = new Label
            {
                Text = "×1",
                FontFamily = "Mono",
                FontSize = 15,
                VerticalOptions = LayoutOptions.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            SetResource(SpeedLabel, Label.TextColorProperty, "Ink");
            SpeedButton.Content = Stack(6, SpeedIcon, SpeedLabel);
            HeaderButtons.Children.Add(SpeedButton);

            HeaderScroll.Content = HeaderButtons;
            HeaderBar.Children.Add(HeaderScroll);
            Header.Children.Add(HeaderBar);
            RootGrid.Children.Add(Header);

            // ---- Body: editor | arena pane ----
            Body = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                Padding = new Thickness(12),
                ColumnSpacing = 12
            };
            Grid.SetRow(Body, 1);

            Editor = new BlockEditorView { FlowDirection = FlowDirection.LeftToRight };
            Grid.SetColumn(Editor, 0);
            Body.Children.Add(Editor);

            ArenaPane = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)),
                RowSpacing = 8,
                ColumnSpacing = 12
            };
            Grid.SetColumn(ArenaPane, 1);

            // Status bar
            var StatusBar = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 10
            };

            var StatusPill = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 13 },
                Padding = new Thickness(12, 4)
            };
            SetResource(StatusPill, VisualElement.BackgroundColorProperty, "Ink");

            StatusDot = new Ellipse
            {
                WidthRequest = 9,
                HeightRequest = 9,
                VerticalOptions = LayoutOptions.Center
            };
            SetResource(StatusDot, Shape.FillProperty, "LightGray");

            StatusLabel = new Label
            {
                Text = "متوقف",
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            SetResource(StatusLabel, Label.TextColorProperty, "TextOnPlate");

            StatusPill.Content = Stack(8, StatusDot, StatusLabel);
            StatusBar.Children.Add(StatusPill);

            ArenaTitle = new Label
            {
                FontFamily = "TajawalBold",
                FontSize = 16,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(ArenaTitle, 1);
            SetResource(ArenaTitle, Label.TextColorProperty, "TextOnPlate");
            StatusBar.Children.Add(ArenaTitle);

            // Zoom and rotate buttons
            var ArenaButtons = new HorizontalStackLayout { Spacing = 6 };
            Grid.SetColumn(ArenaButtons, 2);

            var ZoomIn = SmallBrick(OnZoomIn, "Beam");
            ToolTipProperties.SetText(ZoomIn, "تكبير");
            var ZoomInIcon = IconLabel("\uF00E");
            ZoomInIcon.TextColor = Colors.White;
            ZoomIn.Content = ZoomInIcon;
            ArenaButtons.Children.Add(ZoomIn);

            ZoomLabel = new Label
            {
                Text = "×3",
                FontFamily = "Mono",
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center,
                FlowDirection = FlowDirection.LeftToRight
            };
            SetResource(ZoomLabel, Label.TextColorProperty, "TextMuted");
            ArenaButtons.Children.Add(ZoomLabel);

            var ZoomOut = SmallBrick(OnZoomOut, "Beam");
            ToolTipProperties.SetText(ZoomOut, "تصغير");
            var ZoomOutIcon = IconLabel("\uF010");
            ZoomOutIcon.TextColor = Colors.White;
            ZoomOut.Content = ZoomOutIcon;
            ArenaButtons.Children.Add(ZoomOut);

            ArenaButtons.Children.Add(new BoxView { WidthRequest = 8, Color = Colors.Transparent });

            var RotateLeft = SmallBrick(OnRotateLeft, "Beam");
            var RotateLeftIcon = IconLabel("\uF0E2");
            RotateLeftIcon.TextColor = Colors.White;
            RotateLeft.Content = RotateLeftIcon;
            ArenaButtons.Children.Add(RotateLeft);

            var RotateRight = SmallBrick(OnRotateRight, "Beam");
            var RotateRightIcon = IconLabel("\uF01E");
            RotateRightIcon.TextColor = Colors.White;
            RotateRight.Content = RotateRightIcon;
            ArenaButtons.Children.Add(RotateRight);

            StatusBar.Children.Add(ArenaButtons);
            ArenaPane.Children.Add(StatusBar);

            // ---- Lesson panel in arena ----
            LessonPanel = new Border
            {
                IsVisible = false,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                Padding = new Thickness(10, 8)
            };
            Grid.SetRow(LessonPanel, 1);
            SetResource(LessonPanel, VisualElement.BackgroundColorProperty, "Ink");

            var LessonGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 12
            };

            var LessonBadge = new Border
            {
                WidthRequest = 40,
                HeightRequest = 40,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 5 },
                VerticalOptions = LayoutOptions.Center
            };
            SetResource(LessonBadge, VisualElement.BackgroundColorProperty, "Magenta");
            LessonNumber = new Label
            {
                FontFamily = "TajawalBold",
                FontSize = 20,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            LessonBadge.Content = LessonNumber;
            LessonGrid.Children.Add(LessonBadge);

            var LessonText = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(LessonText, 1);
            LessonTitle = new Label { FontFamily = "TajawalBold", FontSize = 15 };
            SetResource(LessonTitle, Label.TextColorProperty, "TextOnPlate");
            LessonText.Children.Add(LessonTitle);
            LessonGoal = new Label { FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
            SetResource(LessonGoal, Label.TextColorProperty, "TextMuted");
            LessonText.Children.Add(LessonGoal);
            LessonGrid.Children.Add(LessonText);

            var LessonButtons = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(LessonButtons, 2);

            var LessonSteps = SmallBrick(OnLessonSteps, "Beam");
            LessonSteps.Content = LessonButtonText("الخطوات");
            LessonButtons.Children.Add(LessonSteps);

            var LessonSolution = SmallBrick(OnLessonSolution, "Beam");
            LessonSolution.Content = LessonButtonText("الحل");
            LessonButtons.Children.Add(LessonSolution);

            var LessonExit = SmallBrick(OnLessonExit, "BeamDark");
            ToolTipProperties.SetText(LessonExit, "إنهاء الدرس والعودة للساحة الحرة");
            var LessonExitLabel = IconLabel("\uF00D");
            LessonExitLabel.TextColor = Colors.White;
            LessonExitLabel.FontSize = 13;
            LessonExit.Content = LessonExitLabel;
            LessonButtons.Children.Add(LessonExit);

            LessonGrid.Children.Add(LessonButtons);
            LessonPanel.Content = LessonGrid;
            ArenaPane.Children.Add(LessonPanel);

            // ---- Arena view ----
            ArenaView = new GraphicsView { FlowDirection = FlowDirection.LeftToRight };
            Grid.SetRow(ArenaView, 2);
            ArenaView.StartInteraction += OnArenaDown;
            ArenaView.DragInteraction += OnArenaDrag;
            ArenaPane.Children.Add(ArenaView);

            // ---- Result banner (over the arena) ----
            ResultBanner = new Border
            {
                IsVisible = false,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(8, 10, 8, 0),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                Padding = new Thickness(14, 8)
            };
            Grid.SetRow(ResultBanner, 2);

            var ResultGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 12,
                MaximumWidthRequest = 620
            };

            ResultIcon = new Label
            {
                FontSize = 18,
                TextColor = Colors.White,
                VerticalOptions = LayoutOptions.Center
            };
            SetResource(ResultIcon, VisualElement.StyleProperty, "Icon");
            ResultGrid.Children.Add(ResultIcon);

            ResultLabel = new Label
            {
                TextColor = Colors.White,
                FontSize = 14,
                FontFamily = "TajawalBold",
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };
            Grid.SetColumn(ResultLabel, 1);
            ResultGrid.Children.Add(ResultLabel);

            NextLessonButton = SmallBrick(OnNextLesson, null);
            Grid.SetColumn(NextLessonButton, 2);
            NextLessonButton.BackgroundColor = Colors.White;
            NextLessonButton.VerticalOptions = LayoutOptions.Center;
            NextLessonLabel = new Label
            {
                FontFamily = "TajawalBold",
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            SetResource(NextLessonLabel, Label.TextColorProperty, "Ink");
            NextLessonButton.Content = NextLessonLabel;
            ResultGrid.Children.Add(NextLessonButton);

            ResultBanner.Content = ResultGrid;
            ArenaPane.Children.Add(ResultBanner);

            // ---- Error banner ----
            ErrorBanner = new Border
            {
                IsVisible = false,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 10, 0, 0),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                Padding = new Thickness(14, 8)
            };
            Grid.SetRow(ErrorBanner, 2);
            SetResource(ErrorBanner, VisualElement.BackgroundColorProperty, "Red");
            ErrorLabel = new Label
            {
                TextColor = Colors.White,
                FontSize = 14
            };
            ErrorBanner.Content = ErrorLabel;
            ArenaPane.Children.Add(ErrorBanner);

            // ---- Monitor (hub face and readouts) ----
            Monitor = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 12
            };
            Grid.SetRow(Monitor, 3);

            // ---- Hub face ----
            HubFace = new GraphicsView
            {
                WidthRequest = 176,
                HeightRequest = 136,
                FlowDirection = FlowDirection.LeftToRight
            };
            HubFace.StartInteraction += OnHubDown;
            HubFace.DragInteraction += OnHubDrag;
            HubFace.EndInteraction += OnHubUp;
            HubFace.CancelInteraction += OnHubCancel;
            HubFace.MoveHoverInteraction += OnHubHover;
            HubFace.EndHoverInteraction += OnHubHoverEnd;
            Monitor.Children.Add(HubFace);

            // ---- Readouts columns for A and B ----
            ColumnA = new VerticalStackLayout { Spacing = 0 };
            Grid.SetColumn(ColumnA, 1);
            ColumnA.SetBinding(BindableLayout.ItemsSourceProperty, "ReadoutsA");
            BindableLayout.SetItemTemplate(ColumnA, new DataTemplate(BuildReadoutRow));
            Monitor.Children.Add(ColumnA);

            ColumnB = new VerticalStackLayout { Spacing = 0 };
            Grid.SetColumn(ColumnB, 2);
            ColumnB.SetBinding(BindableLayout.ItemsSourceProperty, "ReadoutsB");
            BindableLayout.SetItemTemplate(ColumnB, new DataTemplate(BuildReadoutRow));
            Monitor.Children.Add(ColumnB);

            ArenaPane.Children.Add(Monitor);
            Body.Children.Add(ArenaPane);
            RootGrid.Children.Add(Body);

            Content = RootGrid;

            View BuildReadoutRow()
            {
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(new GridLength(24)),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(new GridLength(76))),
                    ColumnSpacing = 6,
                    Padding = new Thickness(2, 4)
                };

                var tagLabel = new Label
                {
                    FontFamily = "Mono",
                    FontSize = 11,
                    TextColor = Colors.White,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                tagLabel.SetBinding(Label.TextProperty, "Tag");

                var tileBorder = new Border
                {
                    WidthRequest = 22,
                    HeightRequest = 22,
                    StrokeThickness = 0,
                    StrokeShape = new Ellipse(),
                    Content = tagLabel
                };
                tileBorder.SetBinding(VisualElement.BackgroundColorProperty, "Color");
                row.Children.Add(tileBorder);

                var nameLabel = new Label
                {
                    FontSize = 12,
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                Grid.SetColumn(nameLabel, 1);
                nameLabel.SetBinding(Label.TextProperty, "Name");
                SetResource(nameLabel, Label.TextColorProperty, "TextOnPlate");
                row.Children.Add(nameLabel);

                var valueLabel = new Label
                {
                    FontFamily = "Mono",
                    FontSize = 12,
                    Margin = new Thickness(4, 0),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.End
                };
                Grid.SetColumn(valueLabel, 2);
                valueLabel.SetBinding(Label.TextProperty, "Value");
                SetResource(valueLabel, Label.TextColorProperty, "Azure");
                row.Children.Add(valueLabel);

                return row;
            }
        }

        /// <summary>
        /// Every button is a Border with the "BrickButton" style and a tap recognizer that calls
        /// the given handler.
        /// </summary>
        Border Brick(System.EventHandler<TappedEventArgs> tapped)
        {
            var border = new Border();
            SetResource(border, VisualElement.StyleProperty, "BrickButton");
            var tap = new TapGestureRecognizer();
            tap.Tapped += tapped;
            border.GestureRecognizers.Add(tap);
            return border;
        }

        /// <summary>
        /// A null key keeps the style's background; NextLessonButton relies on this before it sets
        /// White.
        /// </summary>
        Border SmallBrick(System.EventHandler<TappedEventArgs> tapped, string? backgroundKey)
        {
            var border = Brick(tapped);
            border.HeightRequest = 30;
            border.Padding = new Thickness(10, 0);
            if (backgroundKey != null)
                SetResource(border, VisualElement.BackgroundColorProperty, backgroundKey);
            return border;
        }

        Label IconLabel(string glyph)
        {
            var label = new Label { Text = glyph };
            SetResource(label, VisualElement.StyleProperty, "Icon");
            return label;
        }

        static Label ButtonText(string text) => new Label
        {
            Text = text,
            FontFamily = "TajawalBold",
            FontSize = 15,
            VerticalOptions = LayoutOptions.Center
        };

        static Label LessonButtonText(string text) => new Label
        {
            Text = text,
            FontFamily = "TajawalBold",
            FontSize = 13,
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center
        };

        static HorizontalStackLayout Stack(double spacing, params IView[] children)
        {
            var stack = new HorizontalStackLayout { Spacing = spacing };
            foreach (var child in children)
                stack.Children.Add(child);
            return stack;
        }

        /// <summary>
        /// A key found in neither dictionary makes the application dictionary indexer throw.
        /// </summary>
        object LookupResource(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current!.Resources[key];
        }

        /// <summary>
        /// The value is copied once at build time, so later changes to the resource do not reach
        /// the target.
        /// </summary>
        void SetResource(BindableObject target, BindableProperty property, string key) =>
            target.SetValue(property, LookupResource(key));
    }
}
