/*
 * Lists one of three kinds of learning content (stories, build guides or coding lessons), chosen
 * by the static Show value each time the page is built. Build empties the Steps stack and refills
 * it with rows made by StoryRow, Row and Section. It runs on every appearing, and again whenever
 * the width crosses the 600 breakpoint, so the rows switch between the phone and wide
 * arrangements. Each row's tap handler stores the chosen item in a static on the target page and
 * then navigates there. Progress totals come from the completion checks of StoryPage, BuilderPage
 * and StudioPage.
 */
using MelreVan.Canvas;
using MelreVan.Core.Build;
using MelreVan.Core.Lessons;

namespace MelreVan.Views;

public partial class LessonsPage : ContentPage
{
    /// <summary>القسم المعروض في شاشة التعلّم؛ الافتراضي دروس البرمجة.</summary>
    public enum Part { Stories, Build, Code }

    /// <summary>
    /// Static, so a caller can set it before navigating here and it survives across page instances;
    /// it is read only when Build runs.
    /// </summary>
    public static Part Show { get; set; } = Part.Code;

    /// <summary>
    /// Starts false, so a wide first layout causes no extra rebuild, while a narrow one (for
    /// example width 390) flips it and rebuilds.
    /// </summary>
    bool _narrow;
    /// <summary>
    /// Compared with Lesson.Number, not with the list index; if no lesson has this number, the
    /// LOGIC heading never appears.
    /// </summary>
    const int FirstLogicLesson = 13;  // أول درس في قسم المنطق

    public LessonsPage()
    {
        InitializeComponent();
        // Only the drawables are assigned here; the rows are made later by Build, because Show can
        // change between visits.
        Baseplate.Drawable = new BaseplateDrawable();
        HeaderStuds.Drawable = new StudStripDrawable(LegoPalette.Yellow, 28);
    }

    /// <summary>
    /// Padding is reset on every size pass, but the rows are rebuilt only when the narrow/wide
    /// state changes.
    /// </summary>
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        bool portrait = height > width;
        // In landscape the padding goes through SafeEdges.Around, while portrait uses the plain
        // thickness.
        HeaderBar.Padding = portrait ? new Thickness(16, 2, 16, 10) : SafeEdges.Around(new Thickness(20, 2, 20, 10));
        Steps.Padding = portrait ? new Thickness(14, 16, 14, 30) : SafeEdges.Around(new Thickness(20, 18, 20, 30));
        bool narrow = width < 600;  // على الهاتف ينتقل التقدّم تحت الرأس
        // The width > 0 check keeps layout passes that report no real size from flipping the flag
        // and rebuilding for nothing.
        if (narrow != _narrow && width > 0)
        {
            _narrow = narrow;
            Build();
        }
    }

    protected override void OnAppearing()
    {
        // Rebuilding on each appearance refreshes the done marks and counts after returning from a
        // story, build or lesson.
        base.OnAppearing();
        Build();
    }

    void Build()
    {
        // Clearing first keeps repeated builds from stacking duplicate rows.
        Steps.Children.Clear();
        ProgressLabel.IsVisible = !_narrow;  // على الهاتف ينتقل التقدّم تحت العنوان
        switch (Show)
        {
            case Part.Stories:
                // A story counts as read only when every chapter passes StoryPage.IsDone; a story
                // with no chapters counts as read.
                int read = StoryCatalog.All.Count(s => s.Chapters.All(StoryPage.IsDone));
                // The isolate marks around the Latin name keep it left-to-right inside the Arabic
                // title.
                PageTitle.Text = "حكايات \u20664MY-Robot\u2069";
                PageSubtitle.Text = "ابنِ روبوت الحكاية، ثم برمجه ليكمل المهمة";
                ProgressLabel.Text = $"أكملت {read} من {StoryCatalog.All.Count}";
                foreach (var story in StoryCatalog.All)
                    Steps.Children.Add(StoryRow(story));
                // ProgressLabel is hidden on narrow screens, so its text replaces the subtitle
                // instead.
                if (_narrow) PageSubtitle.Text = ProgressLabel.Text;
                break;
            case Part.Build:
                // Guides flagged InStory are left out, so the count, the total and the next guide
                // all refer to this filtered list.
                var builds = BuildGuides.All.Where(g => !g.InStory).ToList();
                // Null once every guide is done, so then no row is marked as current.
                var nextBuild = builds.FirstOrDefault(g => !BuilderPage.IsGuideDone(g));
                PageTitle.Text = "ابنِ خطوة بخطوة";
                PageSubtitle.Text = "كتيّبات التعليمات: قطعة بعد قطعة حتى يكتمل الروبوت";
                ProgressLabel.Text = $"أنجزت {builds.Count(BuilderPage.IsGuideDone)} من {builds.Count}";
                for (int i = 0; i < builds.Count; i++)
                {
                    var g = builds[i];
                    // If the list is empty the loop never runs and the descriptive subtitle stays.
                    if (_narrow) PageSubtitle.Text = ProgressLabel.Text;
                    Steps.Children.Add(Row($"ب{g.Number}", $"البناء {g.Number}: {g.Title}", $"{g.Steps.Count} خطوات",
                        g.Goal, BuilderPage.IsGuideDone(g), g == nextBuild, i == builds.Count - 1, async () =>
                        {
                            // Set before navigating so the builder page can find which guide to
                            // open.
                            BuilderPage.PendingGuide = g.Id;
                            await Shell.Current.GoToAsync("../builder");
                        }));
                }
                break;
            // Covers Part.Code and any other value of Show.
            default:
                var all = LessonCatalog.All;
                var next = all.FirstOrDefault(l => !StudioPage.IsDone(l));
                PageTitle.Text = "برمج خطوة بخطوة";
                PageSubtitle.Text = "دروس البرمجة على الروبوت الأساسي";
                ProgressLabel.Text = $"أنجزت {all.Count(StudioPage.IsDone)} من {all.Count}";
                if (_narrow) PageSubtitle.Text = ProgressLabel.Text;
                Steps.Children.Add(Section("حرّك الروبوت واجعله يحسّ", "BASICS"));
                for (int i = 0; i < all.Count; i++)
                {
                    var lesson = all[i];
                    if (lesson.Number == FirstLogicLesson)
                        Steps.Children.Add(Section("فكّر كمبرمج", "LOGIC"));
                    // A row is last at the end of the list or just before the first logic lesson,
                    // so the dashed rail stops before the section heading; with lessons 1 to 20,
                    // lesson 12 is last because lesson 13 follows it.
                    bool last = i == all.Count - 1 || all[i + 1].Number == FirstLogicLesson;
                    Steps.Children.Add(Row(lesson.Number.ToString(), $"الدرس {lesson.Number}: {lesson.Title}",
                        lesson.Concept, lesson.Goal, StudioPage.IsDone(lesson), lesson == next, last,
                        async () =>
            {
                // Holds the lesson object itself, and the absolute route switches to the studio.
                StudioPage.PendingLesson = lesson;  // يدرّسها الاستوديو مباشرة
                await Shell.Current.GoToAsync("//studio");
            }));
                }
                break;
        }
    }

    View StoryRow(Story story)
    {
        // Counts finished chapters in any order; it picks both the chapter line and the button
        // text.
        int read = story.Chapters.Count(StoryPage.IsDone);

        // The cartoon view is forced left-to-right so the drawing is not mirrored under the page's
        // right-to-left flow.
        var cover = new Border
        {
            StrokeThickness = 0,
            WidthRequest = _narrow ? 112 : 132,
            HeightRequest = _narrow ? 74 : 86,
            VerticalOptions = LayoutOptions.Start,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
            Content = new GraphicsView { Drawable = new StoryCartoonDrawable(story.Theme), FlowDirection = FlowDirection.LeftToRight },
        };

        var badge = new Border
        {
            BackgroundColor = (Color)Application.Current!.Resources["Magenta"],
            Padding = new Thickness(8, 1), VerticalOptions = LayoutOptions.Center,
            StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 },
            Content = new Label { Text = story.Tagline, FontSize = 11, FontFamily = "TajawalBold", TextColor = Colors.White },
        };

        // The last label shows the next chapter as read + 1: with 3 chapters and 1 done it reads
        // chapter 2 of 3, and with all 3 done it shows the finished text.
        var content = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new FlexLayout
                {
                    Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                    AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start,
                    Children =
                    {
                        new Label { Text = story.Title, FontFamily = "TajawalBold", FontSize = 18,
                            TextColor = (Color)Application.Current.Resources["TextOnPlate"], Margin = new Thickness(0, 0, 10, 2) },
                        badge,
                    },
                },
                new Label { Text = story.Intro, FontSize = 13, TextColor = (Color)Application.Current.Resources["TextMuted"],
                    LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2 },
                new Label { Text = read == story.Chapters.Count ? "اكتملت الحكاية ✓" : $"الفصل {read + 1} من {story.Chapters.Count}",
                    FontFamily = "TajawalBold", FontSize = 12, TextColor = LegoPalette.Yellow },
            },
        };

        // Reads "read" when no chapter is done and "continue" otherwise; it has no tap handler of
        // its own, so the row's recognizer handles taps on it.
        var go = new Border
        {
            Style = (Style)Application.Current!.Resources["BrickButton"],
            BackgroundColor = (Color)Application.Current.Resources["Magenta"],
            VerticalOptions = LayoutOptions.Start,
            Content = new Label { Text = read == 0 ? "اقرأ ←" : "تابع ←",
                FontFamily = "TajawalBold", FontSize = 14, TextColor = Colors.White, VerticalOptions = LayoutOptions.Center },
        };

        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = _narrow ? 12 : 16,
            Margin = new Thickness(0, 0, 0, 18),
        };
        row.Add(cover, 0, 0);
        // On narrow screens the button moves under the text and the content spans columns 1 and 2,
        // leaving the third column empty.
        if (_narrow)
        {
            go.HorizontalOptions = LayoutOptions.Start;
            go.Margin = new Thickness(0, 4, 0, 0);
            content.Children.Add(go);
            row.Add(content, 1, 0);
            Grid.SetColumnSpan(content, 2);
        }
        else
        {
            row.Add(content, 1, 0);
            row.Add(go, 2, 0);
        }

        row.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                // The story id is stored before the relative navigation so the story page knows
                // which one to show.
                StoryPage.Current = story.Id;
                await Shell.Current.GoToAsync("story");
            }),
        });
        return row;
    }

    /// <summary>
    /// A section heading with the title in the star column and the short tag in the auto column.
    /// </summary>
    View Section(string title, string tag)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Margin = new Thickness(0, 6, 0, 12),
        };
        grid.Add(new Label { Text = title, FontFamily = "TajawalBold", FontSize = 20,
            TextColor = (Color)Application.Current!.Resources["TextOnPlate"] });
        var chip = new Label { Text = tag, Style = (Style)Application.Current.Resources["Mono"], VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(chip, 1);
        grid.Add(chip);
        return grid;
    }

    /// <summary>
    /// Shared by build guides and lessons; done, current and last control colours, labels and
    /// whether the connecting rail is drawn.
    /// </summary>
    View Row(string numberText, string title, string concept, string goal, bool done, bool current, bool last, Func<Task> open)
    {
        var magenta = (Color)Application.Current!.Resources["Magenta"];
        var ink = (Color)Application.Current.Resources["Ink"];

        var node = new Grid
        {
            WidthRequest = 64,
            RowDefinitions = { new RowDefinition(9), new RowDefinition(GridLength.Auto) },
            VerticalOptions = LayoutOptions.Start,
        };
        // The stud strip and the brick share one colour so they look like a single brick: green
        // when done, yellow otherwise.
        var nodeColor = done ? Color.FromArgb("#237841") : LegoPalette.Yellow;
        node.Add(new GraphicsView { Drawable = new StudStripDrawable(nodeColor, 2),
            HeightRequest = 9, Margin = new Thickness(8, 0), InputTransparent = true });
        // A finished step shows a glyph from the FA font in place of its number.
        var brick = new Border
        {
            HeightRequest = 56, StrokeThickness = 0, BackgroundColor = nodeColor,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
            Content = new Label
            {
                Text = done ? "\uF00C" : numberText,
                FontFamily = done ? "FA" : "TajawalBold", FontSize = done ? 22 : 28,
                TextColor = done ? Colors.White : ink, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            },
        };
        Grid.SetRow(brick, 1);
        node.Add(brick);

        // The node and the dash share one grid cell, so the dash can run below the brick.
        var rail = new Grid { WidthRequest = 64, VerticalOptions = LayoutOptions.Fill };
        rail.Add(node);
        // The dash's top margin of 70 clears the 9-unit stud strip plus the 56-unit brick (65)
        // with a 5-unit gap, and it then fills the rest of the row's height.
        if (!last)
        {
            // الوصلة تربط كل خطوة بالتي تليها
            var dash = new GraphicsView
            {
                Drawable = new DashRail(magenta), WidthRequest = 6,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(0, 70, 0, 4), InputTransparent = true
            };
            rail.Add(dash);
        }

        var tag = new Border
        {
            BackgroundColor = magenta, Padding = new Thickness(8, 1), StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 }, HorizontalOptions = LayoutOptions.Start,
            Content = new Label { Text = concept, FontSize = 11, FontFamily = "TajawalBold", TextColor = Colors.White },
        };
        var content = new VerticalStackLayout
        {
            Spacing = 4, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new FlexLayout
                {
                    Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                    AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start,
                    Children =
                    {
                        new Label { Text = title, FontFamily = "TajawalBold", FontSize = 18,
                            TextColor = (Color)Application.Current.Resources["TextOnPlate"], Margin = new Thickness(0, 0, 10, 2) },
                        tag,
                    },
                },
                new Label { Text = goal, FontSize = 13, TextColor = (Color)Application.Current.Resources["TextMuted"],
                    LineBreakMode = LineBreakMode.WordWrap },
            },
        };
        // Yellow with ink text only for the current step that is not done; done and other steps
        // use Beam with white text and read "retry" or "open".
        var go = new Border
        {
            Style = (Style)Application.Current!.Resources["BrickButton"],
            BackgroundColor = done ? (Color)Application.Current.Resources["Beam"] : current ? LegoPalette.Yellow : (Color)Application.Current.Resources["Beam"],
            VerticalOptions = LayoutOptions.Start, Margin = new Thickness(0, 16, 0, 0),
            Content = new Label { Text = done ? "أعد المحاولة" : current ? "ابدأ ←" : "افتح",
                FontFamily = "TajawalBold", FontSize = 14, TextColor = !done && current ? ink : Colors.White, VerticalOptions = LayoutOptions.Center },
        };

        // The minimum height keeps room for the dash below the 65-unit node even when the text is
        // short.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 18, MinimumHeightRequest = 118,
        };
        row.Add(rail, 0, 0);
        if (_narrow)
        {
            // The narrow layout mirrors StoryRow: tighter spacing, and the button moves under the
            // text.
            row.ColumnSpacing = 12;
            go.HorizontalOptions = LayoutOptions.Start;
            go.Margin = new Thickness(0, 4, 0, 14);
            content.Children.Add(go);
            row.Add(content, 1, 0);
            Grid.SetColumnSpan(content, 2);
        }
        else
        {
            row.Add(content, 1, 0);
            row.Add(go, 2, 0);
        }

        // The whole row is tappable, and the open callback supplied by Build does the navigation.
        row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await open()) });
        return row;
    }

    /// <summary>خط متقطّع يصل رقم الخطوة بالذي يليه.</summary>
    internal sealed class DashRail(Color colour) : IDrawable
    {
        /// <summary>
        /// Draws one vertical line through the centre of the view, inset 2 units at each end, with
        /// round caps and a 2.5-unit dash pattern.
        /// </summary>
        public void Draw(ICanvas c, RectF r)
        {
            c.StrokeColor = colour;
            c.StrokeSize = 4;
            c.StrokeLineCap = LineCap.Round;
            c.StrokeDashPattern = [2.5f, 2.5f];
            c.DrawLine(r.Center.X, r.Top + 2, r.Center.X, r.Bottom - 2);
        }
    }

    /// <summary>
    /// Goes back one level in the Shell navigation stack.
    /// </summary>
    async void OnBack(object? sender, TappedEventArgs e) => await Shell.Current.GoToAsync("..");
}
