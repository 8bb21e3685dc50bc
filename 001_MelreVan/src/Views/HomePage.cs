/*
 * Builds the home screen in code as one root grid: a baseplate drawing behind everything, a yellow
 * header, a scrolling body, a tab footer, and two hidden overlays for "coming soon" and new
 * badges. The body is thrown away and rebuilt by Rebuild on appearing, on a subscription change,
 * and on a width change of at least one unit. _builtFor remembers the width last built for, and
 * setting it to -1 forces the next rebuild. Rebuild sets the static PictureHeight and TitleSize
 * before Group and Brick read them. Brick checks each feature against the subscription and turns a
 * locked brick into an upgrade prompt.
 */
using Microsoft.Maui.Graphics;
using MelreVan.Canvas;
using MelreVan.Core.Build;
using MelreVan.Core.Lessons;
using MelreVan.Services;
using MelreVan.Simulation;
using MelreVan.Subscription;

namespace MelreVan.Views;

/// <summary>First screen: a mix of studio, lessons, remote and stories. All text and pictures.</summary>
public sealed class HomePage : ContentPage
{
    /// <summary>
    /// Looks a color up in the app resources by key and casts it. A missing key throws from the
    /// dictionary indexer, and a resource that is not a Color throws from the cast.
    /// </summary>
    private static Color Res(string key) => (Color)Application.Current!.Resources[key];

    /// <summary>
    /// Cleared and refilled on every rebuild. The 1180 cap keeps the bricks from stretching across
    /// very wide windows.
    /// </summary>
    private readonly VerticalStackLayout _body;
    /// <summary>
    /// Child index 1 of this band is the padded top grid. Rebuild casts _header[1] to Grid to reset
    /// its padding, so the order in which Header adds children must stay.
    /// </summary>
    private readonly Grid _header;
    /// <summary>
    /// Filled by Rebuild with lesson and story counts, and set to empty text below 700 wide.
    /// </summary>
    private readonly Label _progress;
    /// <summary>
    /// Width the body was last built for. A value of -1 means nothing is built yet and makes the
    /// next valid Rebuild run.
    /// </summary>
    private double _builtFor;

    /// <summary>Sheet for a section that is not built yet.</summary>
    private readonly Grid _soon;
    /// <summary>
    /// One label shared by every use of the sheet. ShowSoon overwrites its text before it shows the
    /// sheet.
    /// </summary>
    private readonly Label _soonTitle = new() { FontFamily = "TajawalBold", FontSize = 22, TextColor = Colors.White, HorizontalTextAlignment = TextAlignment.Center };

    public HomePage()
    {
        Shell.SetNavBarIsVisible(this, false);
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Res("Plate");

        // _progress must exist before Header runs, because Header places this same label in its
        // top row.
        _body = new VerticalStackLayout { Spacing = 0, MaximumWidthRequest = 1180 };
        _progress = new Label { FontFamily = "TajawalBold", FontSize = 14, TextColor = Res("Ink"), VerticalOptions = LayoutOptions.Center };
        // No build yet: the first Rebuild with a real size will run.
        _builtFor = -1;

        _header = Header();

        // Three rows: header sized to content, body taking the rest, footer sized to content.
        var root = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };
        // Added first and spread over all three rows, so it is drawn behind the rest.
        // InputTransparent lets taps pass through it to the bricks.
        var plate = new GraphicsView { Drawable = new BaseplateDrawable(), InputTransparent = true };
        root.Add(plate);
        Grid.SetRowSpan(plate, 3);

        root.Add(_header, 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        // The ribbon is under the content, the plate is on the ribbon. Otherwise Android puts the bottom bar up with it.
        root.Add(Footer(), 0, 2);

        // Added after the footer and spread over all rows, so when visible it dims and covers the
        // whole page, footer included.
        _soon = ComingSoon();
        root.Add(_soon);
        Grid.SetRowSpan(_soon, 3);

        // The notice has to be on top of everything, it is shown after a new badge.
        root.Add(_reward);
        // Spans every row so the dim layer covers header and footer as well.
        Grid.SetRowSpan(_reward, 3);

        Content = root;

        // The buttons change as soon as the subscription changes, including when it expires.
        SubscriptionService.Instance.Changed += () => MainThread.BeginInvokeOnMainThread(() =>
        {
            // The width has not changed, so without this reset Rebuild would return at its guard
            // and keep bricks built for the old subscription.
            _builtFor = -1;
            Rebuild(Width);
        });
    }

    /// <summary>
    /// A field initializer, so it already exists when the constructor body adds it to the root. It
    /// stays hidden until ShowReward fills it. The black at 65% alpha dims the page behind.
    /// </summary>
    private readonly Grid _reward = new() { IsVisible = false, BackgroundColor = Colors.Black.WithAlpha(0.65f) };

    /// <summary>We check the new badges and show them once.</summary>
    private void CelebrateAndSync()
    {
        // One snapshot feeds both the badge check and the reward card, so the points and level
        // shown match the badges just taken.
        var snap = ProgressService.Snapshot();
        var got = ProgressService.TakeNewBadges(snap);
        if (got.Count > 0) ShowReward(got, snap);
        // The sync task is discarded: it starts without being awaited, and its result or any
        // failure is not observed here.
        _ = ClassroomService.Instance.SyncProgressAsync();
    }

    private void ShowReward(IReadOnlyList<BadgeDef> badges, ProgressSnapshot snap)
    {
        // The overlay is reused on every reward, so old cards are removed before the new one is
        // built.
        _reward.Children.Clear();

        var row = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center };
        // At most three tiles are shown, while the heading counts every badge. Example: five new
        // badges give three tiles under a heading that says 5.
        foreach (var b in badges.Take(3))
            row.Children.Add(new ContentView { WidthRequest = 96, Content = ProgressPage.BadgeTile(b, on: true) });

        var card = new VerticalStackLayout
        {
            Spacing = 10, Padding = new Thickness(20, 18),
            Children =
            {
                new Label { Text = "\uF091", FontFamily = "FA", FontSize = 34, TextColor = LegoPalette.Yellow, HorizontalOptions = LayoutOptions.Center },
                new Label { Text = badges.Count == 1 ? "جائزة جديدة!" : $"{badges.Count} جوائز جديدة!",
                    FontFamily = "TajawalBold", FontSize = 24, TextColor = Colors.White, HorizontalTextAlignment = TextAlignment.Center },
                row,
                new Label { Text = $"{snap.Points} نقطة · مستواك: {snap.Level.Name}",
                    FontSize = 14, TextColor = Res("TextMuted"), HorizontalTextAlignment = TextAlignment.Center },
                Ui.Brick("شاهد جوائزي", "", LegoPalette.Yellow, Res("Ink"), () => { _reward.IsVisible = false; return Shell.Current.GoToAsync("rank"); }),
                new Label { Text = "TAP TO CLOSE", FontFamily = "Mono", FontSize = 10, TextColor = LegoPalette.Yellow, HorizontalOptions = LayoutOptions.Center },
            },
        };

        // A 10-unit row for the stud strip sits above the card row, so the nubs appear on top of
        // the card.
        var sheet = new Grid { WidthRequest = 320, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            RowDefinitions = { new(new GridLength(10)), new(GridLength.Auto) } };
        sheet.Add(new GraphicsView { Drawable = new StudStripDrawable(Res("Ink"), 6), HeightRequest = 10, Margin = new Thickness(18, 0), InputTransparent = true }, 0, 0);
        sheet.Add(new Border
        {
            StrokeThickness = 0, BackgroundColor = Res("Ink"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = card,
        }, 0, 1);

        _reward.Add(sheet);
        // ShowReward can run more than once on the same overlay. Clearing first keeps only one
        // close handler.
        _reward.GestureRecognizers.Clear();
        _reward.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => _reward.IsVisible = false) });
        _reward.IsVisible = true;
    }

    private View Footer()
    {
        // Each entry has an icon, a name and a navigation action. The home entry has no action,
        // and that null marks it as the current tab.
        var tabs = new Grid { Padding = new Thickness(0, 8, 0, 12) };
        (string Icon, string Name, Func<Task>? Go)[] items =
        {
            ("\uF015", "HOME", null),
            ("\uF091", "RANK", () => Shell.Current.GoToAsync("rank")),
            ("\uF51C", "CLASS", () => Shell.Current.GoToAsync("class")),
            ("\uF007", "PROFILE", () => Shell.Current.GoToAsync("profile")),
        };
        for (var i = 0; i < items.Length; i++)
        {
            var (icon, name, go) = items[i];
            // Only the entry without an action is drawn highlighted. Only entries with an action
            // get a tap handler.
            var active = go is null;
            // One equal star column per entry, so the four tabs share the width evenly.
            tabs.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var tab = new VerticalStackLayout
            {
                Spacing = 4, HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    new Border
                    {
                        WidthRequest = 52, HeightRequest = 30, StrokeThickness = 0, HorizontalOptions = LayoutOptions.Center,
                        BackgroundColor = active ? LegoPalette.Yellow : Colors.Transparent,
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                        Content = new Label { Text = icon, FontFamily = "FA", FontSize = 16, TextColor = active ? Res("Ink") : Res("TextMuted"), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
                    },
                    new Label { Text = name, FontFamily = "Mono", FontSize = 10, TextColor = active ? LegoPalette.Yellow : Res("TextMuted"), HorizontalOptions = LayoutOptions.Center },
                },
            };
            // Any exception from navigation is caught and dropped, so a failed tap leaves the page
            // as it is.
            if (go is not null) tab.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => { try { await go(); } catch { } }) });
            tabs.Add(tab, i, 0);
        }

        // An 8-unit stud strip sits above an ink band whose top corners alone are rounded, so the
        // footer reads as a plate on the bottom edge.
        var band = new Grid { RowDefinitions = { new(new GridLength(8)), new(GridLength.Auto) } };
        band.Add(new GraphicsView { Drawable = new StudStripDrawable(Res("Ink"), 16), HeightRequest = 8, Margin = new Thickness(20, 0), InputTransparent = true }, 0, 0);
        band.Add(new Border
        {
            StrokeThickness = 0, BackgroundColor = Res("Ink"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(18, 18, 0, 0) },
            Content = tabs,
        }, 0, 1);
        return band;
    }

    /// <summary>
    /// Sets the title first, then reveals the sheet. It returns a completed task so it fits
    /// wherever a Func&lt;Task&gt; action is expected.
    /// </summary>
    private Task ShowSoon(string what)
    {
        _soonTitle.Text = what + ": قريباً";
        _soon.IsVisible = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the hidden dimmed sheet with a picture, the shared title, a fixed message and a close
    /// hint. A tap anywhere on the sheet hides it again.
    /// </summary>
    private Grid ComingSoon()
    {
        var sheet = new Grid { IsVisible = false, BackgroundColor = Colors.Black.WithAlpha(0.6f) };

        // Left-to-right flow keeps the drawing out of the page's right-to-left layout.
        var picture = new GraphicsView { Drawable = new HomeArtDrawable("guides"), HeightRequest = 120, InputTransparent = true, FlowDirection = FlowDirection.LeftToRight };

        var card = new VerticalStackLayout
        {
            Spacing = 12, Padding = new Thickness(22, 20),
            Children =
            {
                new Border { StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 }, Content = picture },
                _soonTitle,
                new Label { Text = "نبني هذا القسم الآن، قطعة بعد قطعة. سيظهر هنا أول ما يكتمل.", FontSize = 14, TextColor = Res("TextMuted"), HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap },
                new Label { Text = "TAP TO CLOSE", FontFamily = "Mono", FontSize = 10, TextColor = LegoPalette.Yellow, HorizontalOptions = LayoutOptions.Center },
            },
        };

        var sheetCard = new Grid { WidthRequest = 300, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            RowDefinitions = { new(new GridLength(10)), new(GridLength.Auto) } };
        sheetCard.Add(new GraphicsView { Drawable = new StudStripDrawable(Res("Ink"), 6), HeightRequest = 10, Margin = new Thickness(18, 0), InputTransparent = true }, 0, 0);
        sheetCard.Add(new Border
        {
            StrokeThickness = 0, BackgroundColor = Res("Ink"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = card,
        }, 0, 1);

        sheet.Add(sheetCard);

        sheet.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => sheet.IsVisible = false) });
        return sheet;
    }

    /// <summary>
    /// Resets _builtFor so that returning from other pages always rebuilds, since lesson counts,
    /// part count and hub status may have changed. Badges are checked after the rebuild, so the
    /// reward overlay opens over fresh bricks.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        Remote.Services.ScreenMode.Portrait(this);
        _builtFor = -1;
        Rebuild(Width);
        CelebrateAndSync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Pairs with the Portrait call in OnAppearing.
        Remote.Services.ScreenMode.Release(this);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Layout can call this many times. Rebuild's one-unit guard skips calls that do not change
        // the width.
        Rebuild(width);
    }

    // ── Pieces ────────────────────────────────

    private Grid Header()
    {
        var text = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = "GoSim", FontFamily = "TajawalBold", FontSize = 22, TextColor = Res("Ink"), FlowDirection = FlowDirection.LeftToRight, HorizontalOptions = LayoutOptions.Start },
                new Label { Text = "ابنِ روبوت LEGO SPIKE Prime وبرمجه وقُده", FontSize = 12, TextColor = Res("Ink"), Opacity = 0.8 },
            },
        };

        var brand = new HorizontalStackLayout
        {
            Spacing = 10,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Image { Source = "logo_mark.png", WidthRequest = 40, HeightRequest = 40, VerticalOptions = LayoutOptions.Center },
                text,
            },
        };

        // Brand in the star column, progress label at the end in an auto column. Rebuild reapplies
        // this same padding through Edges.
        var top = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
            Padding = new Thickness(20, 2, 20, 10),
        };
        top.Add(brand, 0, 0);
        top.Add(_progress, 1, 0);

        // Children go in as strip at index 0 and top row at index 1. Rebuild depends on that
        // index.
        var band = new Grid { BackgroundColor = LegoPalette.Yellow, RowDefinitions = { new(new GridLength(10)), new(GridLength.Auto) } };
        band.Add(new GraphicsView { Drawable = new StudStripDrawable(LegoPalette.Yellow, 28), HeightRequest = 10, Margin = new Thickness(12, 2, 12, 0), InputTransparent = true }, 0, 0);
        band.Add(top, 0, 1);
        return band;
    }

    private void Rebuild(double width)
    {
        // Skips while the page has no size yet, or when the width is within one unit of the last
        // build. Example: built for 390, now 390.4, it returns. Now 844, it rebuilds.
        if (width <= 0 || Height <= 0 || Math.Abs(width - _builtFor) < 1) return;
        _builtFor = width;

        // On a phone (narrow) the bricks go in two columns, on a wider screen in one row.
        bool narrow = width < 760;
        // 112 on narrow screens or when the page is shorter than 520, otherwise 150. Example: 900
        // by 480 is wide but short, so pictures get 112.
        PictureHeight = (narrow || (Height > 0 && Height < 520)) ? 112 : 150;
        // Brick reads this too: below 20 it uses tighter padding, and at 20 or more every brick
        // shows its tag. Both statics must be set before the Group and Brick calls below.
        TitleSize = narrow ? 18 : 21;

        // When upright the thickness is used as given. Otherwise it goes through SafeEdges.Around.
        bool upright = Height > Width;
        Thickness Edges(Thickness t) => upright ? t : SafeEdges.Around(t);
        ((Grid)_header[1]).Padding = Edges(new Thickness(20, 2, 20, 10));

        _body.Children.Clear();
        _body.Padding = Edges(new Thickness(20, 14, 20, 30));

        var parts = RobotStore.Design.Parts.Count;
        var connected = false;
        // If the controller lookup or its property throws, connected stays false and the joystick
        // brick shows its not-connected text.
        try { connected = Remote.Views.AppServices.Get<Remote.Spike.RobotController>().IsConnected; } catch { }

        // The progress fits in the header when the screen is wide.
        var done = LessonCatalog.All.Count(StudioPage.IsDone);
        var storiesDone = StoryCatalog.All.Count(s => s.Chapters.All(StoryPage.IsDone));
        // Guides that belong to stories are left out of both the done count and the total.
        var guides = BuildGuides.All.Where(g => !g.InStory).ToList();
        var guidesDone = guides.Count(BuilderPage.IsGuideDone);
        // Example: at 650 wide the header shows nothing. At 800 it shows lessons and stories as
        // done/total.
        _progress.Text = width < 700 ? "" : $"الدروس {done}/{LessonCatalog.All.Count}  ·  الحكايات {storiesDone}/{StoryCatalog.All.Count}";

        // Each group gets three bricks. The first is marked wide, so it always shows its tag. Each
        // brick carries the feature that Brick checks against the subscription.
        _body.Children.Add(Group("اصنع والعب", "MAKE · PLAY", narrow,
            Brick("studio", "الاستوديو", "برمج بالبلوكات وشاهد الروبوت في الساحة", "STUDIO", "امرح بلا حدود", Res("Green"), Colors.White, () => Shell.Current.GoToAsync("//studio"), Feature.Studio, wide: true),
            Brick("builder", "الباني", "ركّب روبوتك قطعة فوق قطعة", "BUILDER", parts == 0 ? "ابدأ أول روبوت" : $"روبوتك: {parts} قطعة", Res("Azure"), Res("Ink"), () => Shell.Current.GoToAsync("builder"), Feature.Builder),
            Brick("joystick", "الجويستك", "قُد الروبوت الحقيقي من الهاتف", "REAL HUB", connected ? "الهاب متصل ✓" : "صِل بضغطة واحدة", Res("Ink"), Colors.White, () => Shell.Current.GoToAsync("remote"), Feature.Joystick)
        ));

        // The name in the title is wrapped in Unicode isolate marks so its Latin text keeps
        // left-to-right order inside the Arabic. Brick strips these marks again for the upgrade
        // alert.
        _body.Children.Add(Group("تعلّم", "LEARN", narrow,
            Brick("stories", "حكايات \u2066aldaVia\u2069", "قصص تبني فيها روبوتاً وتبرمجه لتنقذ وتستكشف", "STEAM", $"{StoryCatalog.All.Count} حكاية · أكملت {storiesDone}", Res("Magenta"), Colors.White, () => OpenLessons(LessonsPage.Part.Stories), Feature.Stories, wide: true),
            Brick("guides", "كتيّبات البناء", "كتيّبات تعليمات مثل علبة ليجو", "BUILD GUIDES", $"أنجزت {guidesDone} من {guides.Count}", Res("Yellow"), Res("Ink"), () => OpenLessons(LessonsPage.Part.Build), Feature.Guides),
            Brick("lessons", "دروس البرمجة", "من أول حركة حتى المتغيرات والشروط", "CODING", $"أنجزت {done} من {LessonCatalog.All.Count}", Res("Red"), Colors.White, () => OpenLessons(LessonsPage.Part.Code), Feature.Lessons)
        ));

        _body.Children.Add(new VerticalStackLayout
        {
            Spacing = 3, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 4, 0, 6),
            Children =
            {
                new Label { Text = "ALDAVIA · FENDANOR", FontFamily = "Mono", FontSize = 10, TextColor = Res("TextMuted"), HorizontalTextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.LeftToRight },
                new Label { Text = "GoSim v" + AppInfo.VersionString, FontFamily = "Mono", FontSize = 10, TextColor = Res("TextMuted"), HorizontalTextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.LeftToRight },
            },
        });
    }

    /// <summary>
    /// The static LessonsPage.Show is set before navigating, so the chosen part is already in place
    /// when the lessons page is reached.
    /// </summary>
    private static Task OpenLessons(LessonsPage.Part part)
    {
        LessonsPage.Show = part;
        return Shell.Current.GoToAsync("lessons");
    }

    // ── Sections ──────────────────────────────

    // A bold title with a tag, then the bricks of the section.
    private static View Group(string title, string tag, bool narrow, params View[] bricks)
    {
        // The title with a yellow bar sits in the star column, and the mono tag sits in the auto
        // column at the end.
        var head = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
            Margin = new Thickness(2, 8, 2, 10),
        };
        head.Add(new HorizontalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new BoxView { WidthRequest = 6, HeightRequest = 22, Color = LegoPalette.Yellow, CornerRadius = 2, VerticalOptions = LayoutOptions.Center },
                new Label { Text = title, FontFamily = "TajawalBold", FontSize = 22, TextColor = Res("TextOnPlate"), VerticalOptions = LayoutOptions.Center },
            },
        }, 0, 0);
        var lbl = new Label { Text = tag };
        // Styled from the "Mono" resource. A missing key or a non-Style value throws here.
        lbl.Style = (Style)Application.Current!.Resources["Mono"];
        lbl.VerticalOptions = LayoutOptions.Center;
        head.Add(lbl, 1, 0);

        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 18, Margin = new Thickness(0, 0, 0, 22) };

        // On a phone the first brick spans both columns, the others share the row below it.
        if (narrow)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // Traced for three bricks: brick 0 sits in row 0 across both columns, brick 1 in
            // column 0 of row 1, and brick 2 in column 1 of row 1. bricks[0] throws if no brick is
            // passed.
            grid.Add(bricks[0], 0, 0);
            Grid.SetColumnSpan(bricks[0], 2);
            for (var c = 1; c < bricks.Length; c++) grid.Add(bricks[c], c - 1, 1);
            return WithHead(grid, head);
        }

        // On a wide screen the first brick takes 1.6 times the width of the others.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.6, GridUnitType.Star)));
        for (var c = 1; c < bricks.Length; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        for (var i = 0; i < bricks.Length; i++) grid.Add(bricks[i], i, 0);

        return WithHead(grid, head);

        // Stacks the heading above the brick grid, shared by both layouts.
        static View WithHead(View body, Grid h)
        {
            var wrap = new VerticalStackLayout();
            wrap.Children.Add(h);
            wrap.Children.Add(body);
            return wrap;
        }
    }

    // A baseplate piece: flat, with a nub on top, like the board.
    // One single picture box. The plastic around the rim is only a border.
    private static View Brick(string art, string title, string subtitle, string tag, string status, Color plastic, Color text, Func<Task> open, Feature feature, bool wide = false)
    {
        // Locking is decided when the brick is built. Rebuild runs again on every subscription
        // change, so the lock follows it.
        var locked = !SubscriptionService.Instance.CanUse(feature);
        if (locked)
        {
            // A padlock with a question mark tells nothing. We write the real name of the paid package.
            status = SubscriptionService.IsAdvancedFeature(feature) ? "في الباقة المتقدمة" : "يحتاج اشتراكاً";
            // The original action is replaced, so while locked a tap only shows the upgrade
            // prompt.
            open = async () =>
            {
                var page = Shell.Current.CurrentPage;
                // Removes the isolate marks so the alert shows the plain name.
                var name = title.Replace("\u2066", "").Replace("\u2069", "");
                var msg = SubscriptionService.IsAdvancedFeature(feature)
                    ? "«" + name + "» متاح في الاشتراك المتقدم."
                    : "هذا القسم يحتاج اشتراكاً.";
                // The alert is shown on the page currently on screen. A true result means the
                // first button was chosen, and only then is the paywall pushed as a modal page.
                if (await page.DisplayAlertAsync("ترقية مطلوبة", msg, "عرض الباقات", "لاحقاً"))
                    await page.Navigation.PushModalAsync(new PaywallPage(true));
            };
        }

        // Height comes from the static PictureHeight that Rebuild set just before.
        var picture = new Border { StrokeThickness = 0, HeightRequest = PictureHeight, Margin = new Thickness(10, 10, 10, 0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 } };
        picture.Content = new GraphicsView { Drawable = new HomeArtDrawable(art), FlowDirection = FlowDirection.LeftToRight, InputTransparent = true };

        // Tighter padding on narrow screens, where TitleSize is 18.
        var body = new VerticalStackLayout { Padding = TitleSize < 20 ? new Thickness(12, 8, 12, 12) : new Thickness(16, 10, 16, 14), Spacing = 2 };
        // Title kept to one line and cut at the end, so long names do not push the picture height
        // around.
        body.Add(new Label { Text = title, FontFamily = "TajawalBold", FontSize = TitleSize, TextColor = text, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 });
        body.Add(new Label { Text = subtitle, FontSize = 13, TextColor = text, Opacity = 0.9, LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2 });

        // The status pill takes an auto column. The tag, when present, is pushed to the end of the
        // star column.
        var hint = new Grid
        {
            ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star) },
            Margin = new Thickness(0, 8, 0, 0),
        };
        hint.Add(new Border
        {
            StrokeThickness = 0,
            BackgroundColor = Colors.Black.WithAlpha(0.22f),
            Padding = new Thickness(10, 3),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            VerticalOptions = LayoutOptions.Start,
            Content = new HorizontalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Label { Text = locked ? "\uF023" : "\uF060", FontFamily = "FA", FontSize = 11, TextColor = text, VerticalOptions = LayoutOptions.Center },
                    new Label { Text = status, FontFamily = "TajawalBold", FontSize = 12, TextColor = text, VerticalOptions = LayoutOptions.Center },
                },
            },
        }, 0, 0);

        // On a phone only the wide brick shows the tag, so the status line does not wrap.
        if (TitleSize >= 20 || wide)
        {
            hint.Add(new Label { Text = tag, FontFamily = "Mono", FontSize = 10, TextColor = text, Opacity = 0.65,
                LineBreakMode = LineBreakMode.NoWrap, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center }, 1, 0);
        }

        body.Add(hint);

        var plate = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = plastic,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout { Children = { picture, body } },
        };

        // Both rim and picture need the tap to reach the same target. Otherwise the rim area does not work.
        var g = new Grid { RowDefinitions = { new(new GridLength(10)), new(GridLength.Star) } };
        // The strip is drawn in the brick's own plastic color, so the nubs match the plate below.
        g.Add(new GraphicsView { Drawable = new StudStripDrawable(plastic, 6), HeightRequest = 10, Margin = new Thickness(18, 0), InputTransparent = true }, 0, 0);
        g.Add(plate, 0, 1);
        // Shrinks to 0.97 and back, 60 ms each way, before running the action, so the action
        // starts about 120 ms after the tap. Any exception from the action is dropped.
        g.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => { await g.ScaleTo(.97, 60); await g.ScaleTo(1, 60); try { await open(); } catch { } }) });
        return g;
    }

    // ── Responsive sizes ──────────────────────

    private static double PictureHeight = 150;
    /// <summary>
    /// Like PictureHeight above, this is static and so shared by every HomePage instance. The
    /// starting values match the wide layout until the first Rebuild sets them.
    /// </summary>
    private static double TitleSize = 21;
}
