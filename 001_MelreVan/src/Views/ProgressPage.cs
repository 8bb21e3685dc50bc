/*
 * Builds the student's progress screen from a local progress snapshot and then fills in a class
 * leaderboard asynchronously. Every time the page appears it locks portrait mode, rebuilds all
 * cards from ProgressService.Snapshot, and starts LoadBoardAsync without awaiting it; leaving the
 * page releases the screen mode. Build puts a placeholder message into the shared _board layout,
 * and LoadBoardAsync later replaces that content on the main thread. The static helpers each
 * return a self-contained view, and Also lets grid placement be set inside collection
 * initializers.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using MelreVan.Services;

namespace MelreVan.Views;

/// <summary>
/// لوحة النقاط والجوائز للطالب. النقاط تُحتسب محليًا (ProgressService)،
/// وعند الانضمام إلى فصل يُحمَّل ترتيب الفصل
/// فيظهر ترتيب الطالب بين زملائه.
/// </summary>
public sealed class ProgressPage : ContentPage
{
    /// <summary>
    /// Scrolled content of the page; Build clears and refills it on each appearance, so cards never
    /// pile up across visits.
    /// </summary>
    readonly VerticalStackLayout _body = new VerticalStackLayout
    {
        Spacing = 14,
        MaximumWidthRequest = 640,
        Padding = new Thickness(18, 16, 18, 30),
    };
    /// <summary>
    /// Leaderboard container shared by Build, BoardMessage and LoadBoardAsync; the same instance is
    /// re-added to _body on each Build after the clear detaches it.
    /// </summary>
    readonly VerticalStackLayout _board = new VerticalStackLayout { Spacing = 8 };

    public ProgressPage()
    {
        // Right-to-left flow mirrors grid columns, so column 0 sits on the right and later columns
        // move leftward throughout this page.
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Ui.Res("Plate");
        Shell.SetNavBarIsVisible(this, false);

        // The shell nav bar is hidden above, so this header's own back button, which navigates to
        // "..", is the page's way out; the header's second output is discarded.
        var header = Ui.Header("تقدّمي", "النقاط والمستوى والجوائز",
            Ui.Brick("رجوع", "", Ui.Res("Ink"), Colors.White,
                () => Shell.Current.GoToAsync(".."), 40, 15), out _);

        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto),
                               new RowDefinition(GridLength.Star) },
        };
        // Added first so it draws beneath the header and scroll view; spanning both rows fills the
        // whole page, and InputTransparent lets touches pass through to the content on top.
        var baseplate = new GraphicsView { Drawable = new MelreVan.Canvas.BaseplateDrawable(), InputTransparent = true };
        root.Add(baseplate);
        Grid.SetRowSpan(baseplate, 2);
        root.Add(header, 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
    }

    /// <summary>
    /// Rebuilding here rather than in the constructor makes points earned on other pages show up on
    /// return.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        Remote.Services.ScreenMode.Portrait(this);
        Build();
        // The task is discarded, not awaited, so the page renders at once with the placeholder
        // board and the leaderboard arrives later.
        _ = LoadBoardAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Pairs with the Portrait call in OnAppearing.
        Remote.Services.ScreenMode.Release(this);
    }

    void Build()
    {
        _body.Children.Clear();
        var s = ProgressService.Snapshot();
        ProgressService.TakeNewBadges(s);

        // بطاقة المستوى: اللبنة الذهبية (الحالة الأساسيّة للمستوى الحالي).
        var cur = s.Level;
        var ink = Ui.Res("Ink");
        var gold = Ui.Res("Yellow");
        var next = s.NextLevel;
        // Progress within the current level: floor is the current level's threshold and ceiling is
        // the next one's, or MaxPoints at the top. Example: floor 100, ceiling 250, 175 points
        // gives 75/150 = 0.5. Clamp keeps the value in 0..1, and when ceiling is not above floor
        // the result is 1.0, which avoids dividing by zero.
        int floor = s.PointsFor(cur);
        int ceiling = next is null ? s.MaxPoints : s.PointsFor(next);
        double frac = ceiling > floor
            ? Math.Clamp((s.Points - floor) / (double)(ceiling - floor), 0, 1)
            : 1.0;

        // In the bar below, the width is split into star columns weighted frac and 1 - frac,
        // floored at 0.001 so neither weight is zero. A dim track spans both columns, and the ink
        // box sits only in column 0, which under RTL fills from the right. At frac 0.5 the columns
        // are equal. The remaining-points text is ceiling minus current points.
        var levelCard = new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new Grid
                {
                    // Star column for the level name and an auto column for the point total, which
                    // ends up on the left in RTL.
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star),
                                          new ColumnDefinition(GridLength.Auto) },
                    Children =
                    {
                        new VerticalStackLayout
                        {
                            Spacing = 2,
                            Children =
                            {
                                new Label { Text = "مستواك", FontSize = 12, TextColor = ink,
                                            Opacity = 0.8 },
                                new Label { Text = cur.Name, FontFamily = "TajawalBold",
                                            FontSize = 28, TextColor = ink },
                            },
                        },
                        new VerticalStackLayout
                        {
                            Spacing = 0, HorizontalOptions = LayoutOptions.End,
                            Children =
                            {
                                new Label { Text = s.Points.ToString(), FontFamily = "TajawalBold",
                                            FontSize = 34, TextColor = ink,
                                            HorizontalOptions = LayoutOptions.Center },
                                new Label { Text = "نقطة", FontSize = 12, TextColor = ink,
                                            HorizontalOptions = LayoutOptions.Center },
                            },
                        }.Also(g => Grid.SetColumn(g, 1)),
                    },
                },
                // شريط التقدّم نحو المستوى التالي.
                new Grid
                {
                    HeightRequest = 14,
                    Margin = new Thickness(0, 10, 0, 4),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(new GridLength(Math.Max(frac, 0.001), GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(Math.Max(1 - frac, 0.001), GridUnitType.Star)),
                    },
                    Children =
                    {
                        new BoxView { Color = Colors.Black.WithAlpha(0.18f), CornerRadius = 7 }
                            .Also(bv => Grid.SetColumnSpan(bv, 2)),
                        new BoxView { Color = ink, CornerRadius = 7 },
                    },
                },
                new Label
                {
                    Text = next is not null
                        ? $"باقي {ceiling - s.Points} نقطة لتصل إلى «{next.Name}»"
                        : "وصلت إلى أعلى مستوى! أنت بطل الروبوت",
                    FontSize = 13, TextColor = ink,
                },
                LevelSteps(s, ink),
            },
        };
        // The level card is wrapped in a gold brick card.
        _body.Children.Add(BrickCard(levelCard, gold));

        // تقدّم كل قسم +شريط بكل طوبة «مضغوطة».
        var meters = new VerticalStackLayout { Spacing = 12 };
        meters.Children.Add(Ui.Text("تقدّمي في كل قسم", 18, bold: true));
        // Each meter shows the points one item of that kind is worth, taken from ProgressService's
        // constants.
        meters.Children.Add(Meter("دروس البرمجة", s.Lessons, s.LessonsTotal,
            Ui.Res("Magenta"), $"+{ProgressService.LessonPoints}"));
        meters.Children.Add(Meter("كتيّبات البناء", s.Guides, s.GuidesTotal,
            Ui.Res("Azure"), $"+{ProgressService.GuidePoints}"));
        meters.Children.Add(Meter("فصول الحكايات", s.Chapters, s.ChaptersTotal,
            Ui.Res("Magenta"), $"+{ProgressService.ChapterPoints}"));
        meters.Children.Add(Meter("حكايات كاملة", s.Stories, s.StoriesTotal,
            Ui.Res("Green"), $"+{ProgressService.StoryBonus}"));
        _body.Children.Add(Ui.Panel(meters));

        // الجوائز: شبكة أوسمة (ملوّنة للمحققة، رمادية للمقفلة).
        var panel = new VerticalStackLayout { Spacing = 12 };
        panel.Children.Add(new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star),
                                  new ColumnDefinition(GridLength.Auto) },
            Children =
            {
                Ui.Text("الجوائز", 18, bold: true),
                new Label { Text = $"{s.Earned.Count} / {ProgressService.Badges.Count}",
                            FontFamily = "Mono", FontSize = 13,
                            TextColor = Ui.Res("TextMuted"),
                            FlowDirection = FlowDirection.LeftToRight,
                            VerticalOptions = LayoutOptions.Center }
                    .Also(bv => Grid.SetColumn(bv, 1)),
            },
        });

        // Badges are laid out three per row; a row is added whenever the index is a multiple of 3.
        // Example: index 4 lands in column 1 of row 1, and seven badges make three rows, the last
        // holding one tile.
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // A set of earned ids gives each tile a direct lookup; duplicate ids collapse into one.
        var earned = s.Earned.Select(b => b.Id).ToHashSet();
        for (int i = 0; i < ProgressService.Badges.Count; i++)
        {
            if (i % 3 == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var b = ProgressService.Badges[i];
            grid.Add(BadgeTile(b, earned.Contains(b.Id)), i % 3, i / 3);
        }
        panel.Children.Add(grid);
        _body.Children.Add(Ui.Panel(panel));

        // الترتيب يُملأ بعد التحميل.
        _board.Children.Clear();
        // The leaderboard is always the last panel; its contents are set just below by
        // BoardMessage.
        _body.Children.Add(Ui.Panel(_board));
        // With no joined class this prompt is final, because LoadBoardAsync returns early;
        // otherwise the loading text stays until the load finishes.
        BoardMessage(ClassroomService.Instance.JoinedCode is null
            ? "انضم إلى فصلك من تبويب «فصلي» لترى ترتيبك بين زملائك."
            : "يحمّل ترتيب الفصل…");
    }

    /// <summary>
    /// Replaces all board content with the title and one muted line of text.
    /// </summary>
    void BoardMessage(string text)
    {
        _board.Children.Clear();
        _board.Children.Add(Ui.Text("ترتيب الفصل", 18, bold: true));
        _board.Children.Add(Ui.Text(text, 13, Ui.Res("TextMuted")));
    }

    /// <summary>
    /// Loads the joined class's ranking. Progress sync is awaited before the class is loaded, and
    /// the user's uid is fetched so their own row can be highlighted.
    /// </summary>
    async Task LoadBoardAsync()
    {
        var cls = ClassroomService.Instance;
        var code = cls.JoinedCode;
        // No class joined: the board keeps the prompt Build already showed.
        if (code is null) return;
        await cls.SyncProgressAsync();
        var view = await cls.LoadClassAsync(code);
        var me = await cls.MyUidAsync();
        // View changes are posted to the main thread, which is required for touching the UI.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A null class view counts as a load failure and shows the connection message instead
            // of rows.
            if (view is null) { BoardMessage("تعذّر تحميل الترتيب. تحقق من الإنترنت."); return; }
            _board.Children.Clear();
            _board.Children.Add(new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star),
                                      new ColumnDefinition(GridLength.Auto) },
                Children =
                {
                    Ui.Text("ترتيب الفصل", 18, bold: true),
                    new Label { Text = view.Name, FontSize = 13,
                                TextColor = Ui.Res("TextMuted"),
                                VerticalOptions = LayoutOptions.Center }
                        .Also(bv => Grid.SetColumn(bv, 1)),
                },
            });
            // An empty class keeps the title row and adds a single note instead of ranks.
            if (view.Students.Count == 0)
            {
                _board.Children.Add(Ui.Text("لا يوجد طلاب بعد.", 13, Ui.Res("TextMuted")));
                return;
            }
            // Rank is the list index plus one, so the order comes entirely from view.Students as
            // returned; nothing is sorted here.
            for (int i = 0; i < view.Students.Count; i++)
            {
                var st = view.Students[i];
                _board.Children.Add(RankRow(i + 1, st, st.Uid == me));
            }
        });
    }

    static View RankRow(int rank, ClassStudent st, bool mine)
    {
        // Rank 1 gets yellow, ranks 2 and 3 Azure, and everyone else PlateStud; the number is
        // drawn in Ink for the top three and white for the rest.
        var plastic = rank == 1 ? MelreVan.Canvas.LegoPalette.Yellow
                    : rank is 2 or 3 ? Ui.Res("Azure")
                    : Ui.Res("PlateStud");
        // Columns: a fixed 34-wide rank disc, a star column for name and details, and an auto
        // column for points.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(34), new ColumnDefinition(GridLength.Star),
                                  new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
            Padding = new Thickness(10, 8),
            Children =
            {
                new Border
                {
                    // A 30x30 border with corner radius 15 renders as a circle.
                    WidthRequest = 30, HeightRequest = 30,
                    StrokeThickness = 0, BackgroundColor = plastic,
                    StrokeShape = new RoundRectangle { CornerRadius = 15 },
                    Content = new Label { Text = rank.ToString(), FontFamily = "TajawalBold",
                                          FontSize = 14,
                                          TextColor = rank <= 3 ? Ui.Res("Ink") : Colors.White,
                                          HorizontalOptions = LayoutOptions.Center,
                                          VerticalOptions = LayoutOptions.Center },
                },
                new VerticalStackLayout
                {
                    Spacing = 0, VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label
                        {
                            // The user's own row gets a suffix on the name and Ink text to
                            // contrast with its yellow background. In the detail line, an empty
                            // level string falls back to a default level name.
                            Text = mine ? st.Name + " (أنت)" : st.Name,
                            FontFamily = "TajawalBold", FontSize = 15,
                            TextColor = mine ? Ui.Res("Ink") : Ui.Res("TextOnPlate"),
                        },
                        new Label
                        {
                            Text = $"{(st.Level.Length > 0 ? st.Level : "مبتدئ")} · {st.Badges} جائزة",
                            FontSize = 11,
                            TextColor = mine ? Ui.Res("Ink") : Ui.Res("TextMuted"),
                        },
                    },
                }.Also(g => Grid.SetColumn(g, 1)),
                new Label
                {
                    Text = $"{st.Points}", FontFamily = "TajawalBold", FontSize = 18,
                    TextColor = mine ? Ui.Res("Ink") : MelreVan.Canvas.LegoPalette.Yellow,
                    VerticalOptions = LayoutOptions.Center,
                }.Also(bv => Grid.SetColumn(bv, 2)),
            },
        };
        // Only the user's own row is yellow; other rows use Plate.
        return new Border
        {
            StrokeThickness = 0,
            BackgroundColor = mine ? MelreVan.Canvas.LegoPalette.Yellow : Ui.Res("Plate"),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = row,
        };
    }

    /// <summary>درجات اللبنة: خط من الطوب يُظلَّل بالبلاستيك حتى البلوغ.</summary>
    static View LevelSteps(ProgressSnapshot s, Color ink)
    {
        // Adds one equal star column per level; a level counts as reached when points are at least
        // its threshold. Example: with thresholds 0, 100 and 250 and 120 points, the first two
        // steps are filled.
        var g = new Grid { ColumnSpacing = 4, Margin = new Thickness(0, 10, 0, 0) };
        for (int i = 0; i < ProgressService.Levels.Count; i++)
        {
            var lv = ProgressService.Levels[i];
            var reached = s.Points >= s.PointsFor(lv);
            g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            g.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new BoxView { HeightRequest = 6, CornerRadius = 3,
                                  Color = reached ? ink : Colors.Black.WithAlpha(0.15f) },
                    new Label { Text = lv.Name, FontSize = 10, TextColor = ink,
                                Opacity = reached ? 1.0 : 0.55,
                                HorizontalTextAlignment = TextAlignment.Center },
                },
            }, i, 0);
        }
        return g;
    }

    /// <summary>وسام جائزة (طوبة مستديرة).</summary>
    internal static View BadgeTile(BadgeDef b, bool on)
    {
        // Earned badges use their own color resource; locked badges use gray PlateStud.
        var plastic = on ? Ui.Res(b.ColorKey) : Ui.Res("PlateStud");
        // The ellipse, icon and lock overlay are stacked as layers in the tile's single cell.
        var tile = new Grid { WidthRequest = 54, HeightRequest = 54,
                              HorizontalOptions = LayoutOptions.Center };
        // The ellipse, icon and lock overlay are stacked as layers in the tile's single cell.
        tile.Add(new Ellipse
        {
            Fill = plastic,
            Stroke = on ? Colors.White : Colors.Transparent,
            StrokeThickness = on ? 3 : 0,
        });
        // Earned icons are Ink on a yellow badge and white on any other color; locked icons are
        // muted.
        tile.Add(new Label
        {
            Text = b.Icon, FontFamily = "FA", FontSize = 22,
            TextColor = on ? (b.ColorKey == "Yellow" ? Ui.Res("Ink") : Colors.White)
                           : Ui.Res("TextMuted"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        });
        // The lock glyph sits in the tile's bottom end corner, and only on locked badges.
        if (!on)
            tile.Add(new Label { Text = "\uF023" /*fa-lock*/, FontFamily = "FA", FontSize = 12,
                                 TextColor = Ui.Res("TextMuted"),
                                 HorizontalOptions = LayoutOptions.End,
                                 VerticalOptions = LayoutOptions.End });

        // Under the disc, the title and the how-to-earn text are centered; the how-to text wraps
        // by character so narrow columns don't cut it off.
        return new VerticalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(4, 8),
            Children =
            {
                tile,
                new Label
                {
                    Text = b.Title, FontFamily = "TajawalBold", FontSize = 12,
                    TextColor = on ? Ui.Res("TextOnPlate") : Ui.Res("TextMuted"),
                    HorizontalTextAlignment = TextAlignment.Center,
                },
                new Label
                {
                    Text = b.How, FontSize = 10, TextColor = Ui.Res("TextMuted"),
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.CharacterWrap,
                    Opacity = on ? 0.8 : 1.0,
                },
            },
        };
    }

    /// <summary>بطاقة بنمط اللبنة: شريط أزرار علوي + ظهر من البلاستيك.</summary>
    internal static View BrickCard(View content, Color plastic)
    {
        // A 10-high top row holds a stud strip in the same plastic color, inset 18 on each side,
        // above a rounded body that carries the content.
        var wrap = new Grid { RowDefinitions = { new RowDefinition(10), new RowDefinition(GridLength.Auto) } };
        wrap.Add(new GraphicsView
        { Drawable = new MelreVan.Canvas.StudStripDrawable(plastic, 6),
          HeightRequest = 10, Margin = new Thickness(18, 0), InputTransparent = true }, 0, 0);
        wrap.Add(new Border
        {
            StrokeThickness = 0, BackgroundColor = plastic,
            Padding = new Thickness(18, 16),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = content,
        }, 0, 1);
        return wrap;
    }

    /// <summary>شريط إنجاز: ترويسة (الاسم … عدد/إجمالي) + طوبات جنب بعض.</summary>
    static View Meter(string name, int done, int total, Color plastic, string each)
    {
        // Header columns: the name fills the star column, then the per-item points, then the
        // done/total count.
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star),
                                  new ColumnDefinition(GridLength.Auto),
                                  new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        head.Add(Ui.Text(name, 14, bold: false));
        head.Add(new Label { Text = each + " لكل واحد", FontSize = 11,
                             TextColor = Ui.Res("TextMuted"),
                             VerticalOptions = LayoutOptions.Center }
            .Also(bv => Grid.SetColumn(bv, 1)));
        // Left-to-right flow keeps "done / total" in numeric order inside the RTL page.
        head.Add(new Label { Text = $"{done} / {total}", FontFamily = "Mono", FontSize = 13,
                             TextColor = Ui.Res("TextMuted"),
                             FlowDirection = FlowDirection.LeftToRight }
            .Also(bv => Grid.SetColumn(bv, 2)));

        // One brick per item, with the first done items colored. Above 24 items the gap shrinks
        // from 3 to 1 to fit. A total of 0 gives an empty bar, and if done exceeds total every
        // brick is colored.
        var bar = new Grid { ColumnSpacing = total > 24 ? 1 : 3, HeightRequest = 12 };
        for (int i = 0; i < total; i++)
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            bar.Add(new BoxView
            {
                Color = i < done ? plastic : Ui.Res("PlateStud"),
                CornerRadius = 2,
            }, i, 0);
        }
        return new VerticalStackLayout { Spacing = 6, Children = { head, bar } };
    }
}

internal static class ProgressPageExt
{
    /// <summary>
    /// Runs f on o and returns o, so setup such as Grid.SetColumn can run inline inside an
    /// initializer.
    /// </summary>
    public static T Also<T>(this T o, Action<T> f) { f(o); return o; }
}
