/*
 * Builds a right-to-left cartoon-strip page for one story. The constructor lays out a fixed header
 * over a yellow stud strip and a full-page baseplate. Each time the page appears, it looks the
 * story up from the static Current id and Build refills the scrolling body: the scene drawing, the
 * intro, one ChapterRow per chapter and, once no chapter is unfinished, an ending card. IsDone
 * checks completion through BuilderPage or StudioPage, and the first unfinished chapter gets the
 * highlighted go brick. OpenAsync hands the chosen chapter to the target page through its static
 * pending fields before navigating.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using MelreVan.Canvas;
using MelreVan.Core.Lessons;

namespace MelreVan.Views;

/// One story as a cartoon strip: the scene up top, then the chapters in order — each with the
/// STEAM disciplines it uses and the guide or lesson it opens. The first left unfinished is
/// marked as where the journey is right now.
public sealed class StoryPage : ContentPage
{
    /// <summary>
    /// Kept so OnSizeAllocated can swap its padding between portrait and landscape values after
    /// construction.
    /// </summary>
    private readonly Grid _header;
    /// <summary>
    /// Cleared and refilled by every Build call. The 900 cap keeps rows from stretching across very
    /// wide windows.
    /// </summary>
    private readonly VerticalStackLayout _body;
    /// <summary>
    /// The story last loaded. It is kept when Current is null, so a resize can still rebuild.
    /// </summary>
    private Story? _story;
    /// <summary>
    /// Held so Build can change the title text without recreating the header.
    /// </summary>
    private readonly Label _titleLabel;
    private readonly Label _taglineLabel;
    /// <summary>
    /// Starts false, so the first allocation narrower than 600 counts as a change and triggers a
    /// rebuild if a story is loaded.
    /// </summary>
    private bool _narrow;

    /// Set before navigating.
    public static string? Current { get; set; }

    /// <summary>
    /// Looks a colour up in the app-wide resources by key; the cast fails if the stored value is
    /// not a Color.
    /// </summary>
    private static Color Res(string key) => (Color)Application.Current!.Resources[key];

    public StoryPage()
    {
        _body = new VerticalStackLayout { MaximumWidthRequest = 900, Spacing = 0 };

        // The whole page runs right to left. The scene drawing and the STEAM letters set
        // LeftToRight on themselves to opt back out.
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Res("Plate");
        Shell.SetNavBarIsVisible(this, false);

        var title = new Label { FontFamily = "TajawalBold", FontSize = 22, TextColor = Res("Ink") };
        var tagline = new Label
        {
            FontSize = 12,
            TextColor = Res("Ink"),
            Opacity = 0.8
        };

        // The back brick pops one level off the Shell stack with the relative route "..".
        var back = Brick("الحكايات", "\uF054", Res("Ink"), Colors.White,
            async () => await Shell.Current.GoToAsync(".."));

        // Logo and back brick take only their own width, and the title block takes whatever is
        // left between them.
        _header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 14,
            Padding = new Thickness(20, 2, 20, 10),
        };
        _header.Add(new Image
        {
            Source = "logo_mark.png",
            WidthRequest = 40,
            HeightRequest = 40,
            VerticalOptions = LayoutOptions.Center,
        });
        _header.Add(new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Children = { title, tagline },
        }, column: 1);
        // Under the page's RightToLeft flow, column 0 sits at the right edge, so the back brick
        // ends up on the left.
        _header.Add(back, column: 2);
        // The labels are made before the header so they can go straight into its stack; the fields
        // are filled afterwards.
        _titleLabel = title;
        _taglineLabel = tagline;

        // A yellow stud strip over the header, with the baseplate behind everything.
        var content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
        };
        // Row 0 is a fixed 10-unit band for the stud strip, and row 1 holds the header at its
        // natural height.
        var frame = new Grid { BackgroundColor = LegoPalette.Yellow };
        frame.RowDefinitions.Add(new RowDefinition(new GridLength(10)));
        frame.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Added without a row, so it lands in row 0. InputTransparent lets taps fall through the
        // decoration.
        frame.Add(new GraphicsView
        {
            Drawable = new StudStripDrawable(LegoPalette.Yellow, 28),
            HeightRequest = 10,
            Margin = new Thickness(12, 2, 12, 0),
            InputTransparent = true,
        });
        frame.Add(_header, row: 1);

        // AddWithSpan takes row 0, column 0, two rows and one column, so the baseplate covers both
        // header and body. Being added first, it draws behind them.
        content.AddWithSpan(new GraphicsView { Drawable = new BaseplateDrawable(), InputTransparent = true }, 0, 0, 2, 1);
        content.Add(frame, row: 0);
        // The scroll view takes the star row, so only the body scrolls while the header stays
        // fixed.
        content.Add(new ScrollView { Content = _body }, row: 1);
        Content = content;
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Portrait is simply height greater than width. Only the landscape paddings go through
        // SafeEdges.Around.
        var portrait = height > width;
        _header.Padding = portrait ? new Thickness(16, 2, 16, 10) : SafeEdges.Around(new Thickness(20, 2, 20, 10));
        _body.Padding = portrait ? new Thickness(14, 14, 14, 30) : SafeEdges.Around(new Thickness(20, 16, 20, 30));
        var narrow = width < 600;
        // The width > 0 guard ignores zero-size allocations. For example, turning from 800 to 400
        // wide flips _narrow to true and rebuilds with the stacked layout.
        if (narrow != _narrow && width > 0)
        {
            _narrow = narrow;
            if (_story is not null) Build(_story);
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Current is not cleared, so coming back from the builder or studio reloads the same
        // story.
        if (Current is { } id) _story = StoryCatalog.Get(id);
        // Building on every appearance refreshes the done marks and the current chapter after work
        // elsewhere.
        if (_story is not null) Build(_story);
    }

    /// A chapter counts done by its own progress record — its build guide's, or else its lesson's.
    public static bool IsDone(Chapter c) =>
        c.GuideId is { } id ? BuilderPage.IsGuideDone(MelreVan.Core.Build.BuildGuides.Get(id)) : c.Lesson is { } l && StudioPage.IsDone(l);

    /// <summary>
    /// Builds the page from scratch every time; no row is updated in place.
    /// </summary>
    private void Build(Story s)
    {
        _titleLabel.Text = s.Title;
        _taglineLabel.Text = "حكاية 4MY-Robot · " + s.Tagline;
        // Clearing first stops repeated builds from stacking duplicate rows.
        _body.Children.Clear();

        // The scene: the whole story as one drawing, shorter on narrow screens.
        _body.Children.Add(new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = new GraphicsView
            {
                Drawable = new StoryCartoonDrawable(s.Theme),
                HeightRequest = _narrow ? 200 : 240,
                FlowDirection = FlowDirection.LeftToRight,
            },
        });

        _body.Children.Add(new Label
        {
            Text = s.Intro,
            FontSize = 16,
            TextColor = Res("TextOnPlate"),
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(4, 16, 4, 22),
        });

        // The first chapter not done becomes the current one; it is null when every chapter is
        // done or there are none. For example, with chapter 1 done and chapters 2 and 3 open,
        // chapter 2 is current. ChapterRow calls IsDone again, so progress is read twice per
        // chapter.
        var next = s.Chapters.FirstOrDefault(c => !IsDone(c));
        for (var i = 0; i < s.Chapters.Count; i++)
            _body.Children.Add(ChapterRow(s, i, last: i == s.Chapters.Count - 1, current: s.Chapters[i] == next));

        // The ending, once everything is done.
        if (next is null)
        {
            // The ending card has a trophy glyph in column 0 and the ending text, added next, in
            // column 1.
            var done = new Border
            {
                BackgroundColor = Res("Green"),
                StrokeThickness = 0,
                Padding = new Thickness(16, 12),
                Margin = new Thickness(0, 8, 0, 0),
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                Content = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                    ColumnSpacing = 12,
                    Children =
                    {
                        new Label { Text = "\uF091", FontFamily = "FA", FontSize = 26, TextColor = LegoPalette.Yellow, VerticalOptions = LayoutOptions.Center },
                    }
                },
            };
            // The cast recovers the grid from Content so the label can be placed in column 1.
            var grid = (Grid)done.Content;
            var label = new Label
            {
                Text = "النهاية: " + s.Ending,
                FontFamily = "TajawalBold",
                FontSize = 15,
                TextColor = Colors.White,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.Center,
            };
            grid.Add(label, column: 1);
            _body.Children.Add(done);
        }
    }

    /// <summary>
    /// Returns a three-column grid: a tag-and-rail column, the chapter text, and the go brick. On
    /// narrow screens, the text spans the last two columns and the brick moves inside it.
    /// </summary>
    private View ChapterRow(Story s, int index, bool last, bool current)
    {
        var ch = s.Chapters[index];
        var done = IsDone(ch);
        var ink = Res("Ink");

        // The tag is green when the chapter is done and yellow otherwise. The same colour is used
        // for both its studs and its brick.
        var tagColour = done ? Res("Green") : LegoPalette.Yellow;

        var tag = new Grid
        {
            WidthRequest = 64,
            RowDefinitions = { new RowDefinition(new GridLength(9)), new RowDefinition(GridLength.Auto) },
            VerticalOptions = LayoutOptions.Start,
        };

        // The chapter's tag: a stud strip over a brick showing its number, or a check once done.
        tag.Add(new GraphicsView
        {
            Drawable = new StudStripDrawable(tagColour, 2),
            HeightRequest = 9,
            Margin = new Thickness(8, 0),
            InputTransparent = true,
        });
        // Row 1 holds a 56-high brick. It shows the one-based chapter number, or an icon-font
        // glyph once the chapter is done.
        tag.Add(new Border
        {
            HeightRequest = 56,
            StrokeThickness = 0,
            BackgroundColor = tagColour,
            StrokeShape = new RoundRectangle { CornerRadius = 5 },
            Content = new Label
            {
                Text = done ? "\uF00C" : (index + 1).ToString(),
                FontFamily = done ? "FA" : "TajawalBold",
                FontSize = done ? 22 : 28,
                TextColor = done ? Colors.White : ink,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }
        }, row: 1);

        // The tag and the rail share one cell. The rail's top margin of 70 starts it just below
        // the tag (9 + 56 = 65), and Fill stretches it down the row.
        var column = new Grid { WidthRequest = 64, Children = { tag } };
        // No rail is drawn under the last chapter, so the line ends at the final tag.
        if (!last)
            column.Add(new GraphicsView
            {
                Drawable = new LessonsPage.DashRail(Res("Magenta")),
                WidthRequest = 6,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(0, 70, 0, 4),
                InputTransparent = true,
            });

        const string legend = "STEAM";
        var letters = new HorizontalStackLayout { Spacing = 3, FlowDirection = FlowDirection.LeftToRight, VerticalOptions = LayoutOptions.Center };
        // Each letter of STEAM becomes a small brick, lit in magenta when ch.Steam contains that
        // exact character. The match is case-sensitive, and letters not in STEAM are ignored.
        foreach (var letter in legend)
        {
            var on = ch.Steam.Contains(letter);
            letters.Children.Add(new Border
            {
                WidthRequest = 22,
                HeightRequest = 22,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 4 },
                BackgroundColor = on ? Res("Magenta") : Colors.White.WithAlpha(0.12f),
                Content = new Label
                {
                    Text = letter.ToString(),
                    FontFamily = "Mono",
                    FontSize = 12,
                    TextColor = on ? Colors.White : Colors.White.WithAlpha(0.35f),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                }
            });
        }

        // The badge text and its colour (Azure or Green) both follow IsBuild.
        var kind = ch.IsBuild ? "ابنِ" : "برمج";
        letters.Margin = new Thickness(0, 0, 0, 4);

        var body = new VerticalStackLayout
        {
            Spacing = 6,
            Margin = new Thickness(0, 10, 0, 18),
            Children =
            {
                new FlexLayout
                {
                    // Wrapping lets the title, badge and letters drop to a new line instead of
                    // overflowing on narrow widths.
                    Wrap = FlexWrap.Wrap,
                    AlignItems = FlexAlignItems.Center,
                    Children =
                    {
                        new Label
                        {
                            Text = ch.Title, FontFamily = "TajawalBold", FontSize = 19,
                            TextColor = Res("TextOnPlate"), VerticalOptions = LayoutOptions.Center,
                            Margin = new Thickness(0, 0, 10, 4)
                        },
                        new Border
                        {
                            StrokeThickness = 0,
                            Padding = new Thickness(8, 1),
                            VerticalOptions = LayoutOptions.Center,
                            Margin = new Thickness(0, 0, 10, 4),
                            BackgroundColor = ch.IsBuild ? Res("Azure") : Res("Green"),
                            StrokeShape = new RoundRectangle { CornerRadius = 9 },
                            Content = new Label { Text = kind, FontFamily = "TajawalBold", FontSize = 11, TextColor = Colors.White }
                        },
                        letters
                    }
                },
                new Label
                {
                    Text = ch.Narrative,
                    FontSize = 14,
                    TextColor = Res("TextOnPlate"),
                    LineBreakMode = LineBreakMode.WordWrap,
                },
                new Border
                {
                    BackgroundColor = Res("Ink"),
                    StrokeThickness = 0,
                    Padding = new Thickness(12, 8),
                    Margin = new Thickness(0, 4, 0, 0),
                    StrokeShape = new RoundRectangle { CornerRadius = 5 },
                    Content = new VerticalStackLayout
                    {
                        Spacing = 2,
                        Children =
                        {
                            new HorizontalStackLayout
                            {
                                Spacing = 6,
                                Children =
                                {
                                    new Label { Text = "\uF0EB", FontFamily = "FA", FontSize = 13, TextColor = LegoPalette.Yellow, VerticalOptions = LayoutOptions.Center },
                                    new Label { Text = "هل تعلم؟", FontFamily = "TajawalBold", FontSize = 13, TextColor = LegoPalette.Yellow },
                                }
                            },
                            new Label { Text = ch.Fact, FontSize = 13, TextColor = Colors.White, LineBreakMode = LineBreakMode.WordWrap }
                        }
                    }
                },
            }
        };

        // A done chapter always gets the first label. Only the current unfinished chapter gets
        // yellow with ink text; every other chapter gets Beam with white.
        var go = Brick(done ? "أعد" : ch.IsBuild ? "ابنِ ←" : "ابدأ المهمة ←",
            ch.IsBuild ? "\uF1B2" : "\uF04B",
            !done && current ? LegoPalette.Yellow : Res("Beam"),
            !done && current ? ink : Colors.White,
            () => OpenAsync(s, ch));
        go.VerticalOptions = LayoutOptions.Start;
        go.Margin = new Thickness(0, 16, 0, 0);

        var frame = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = _narrow ? 12 : 16,
        };
        frame.Add(column, column: 0, row: 0);
        // The brick's Start alignment and margin are reset here because the wide-layout values
        // were set above.
        if (_narrow)
        {
            // On a narrow screen there's no room for the go brick beside the chapter, so it
            // moves into the chapter's text, under the narrative.
            go.HorizontalOptions = LayoutOptions.Start;
            go.Margin = new Thickness(0, 2, 0, 2);
            // Index 2 places the brick after the title row and narrative, before the fact box.
            body.Children.Insert(2, go);
            // Arguments are row 0, column 1, one row and two columns, so the text also takes the
            // empty brick column.
            frame.AddWithSpan(body, 0, 1, 1, 2);
        }
        else
        {
            // The wide layout keeps the text and go brick side by side in separate columns.
            frame.Add(body, column: 1, row: 0);
            frame.Add(go, column: 2, row: 0);
        }
        return frame;
    }

    /// <summary>
    /// A guide id wins over a lesson. A chapter with neither does nothing when tapped.
    /// </summary>
    private static async Task OpenAsync(Story s, Chapter ch)
    {
        if (ch.GuideId is { } id)
        {
            // These statics are set before navigating so the builder finds them on arrival.
            // FromStory marks the trip as coming from a story.
            BuilderPage.PendingGuide = id;
            BuilderPage.FromStory = true;
            // Hand back to the story when it's done.
            await Shell.Current.GoToAsync("builder");
        }
        else if (ch.Lesson is { } l)
        {
            StudioPage.PendingLesson = l;
            // The absolute route "//studio" switches to the studio root, while "builder" above is
            // pushed relative to this page.
            await Shell.Current.GoToAsync("//studio");
        }
    }

    /// <summary>
    /// Makes a tappable brick styled by the BrickButton resource, with an icon-font glyph followed
    /// by the text in the given colours.
    /// </summary>
    private static Border Brick(string text, string icon, Color background, Color foreground, Func<Task> tap)
    {
        var b = new Border
        {
            Style = (Style)Application.Current!.Resources["BrickButton"],
            BackgroundColor = background,
            Content = new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                    {
                        new Label { Text = icon, FontFamily = "FA", FontSize = 14, TextColor = foreground, VerticalOptions = LayoutOptions.Center },
                        new Label { Text = text, FontFamily = "TajawalBold", FontSize = 15, TextColor = foreground, VerticalOptions = LayoutOptions.Center }
                    }
            }
        };
        // The Command awaits the supplied Func<Task>, so one helper serves both the back brick and
        // the chapter go bricks.
        b.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await tap()) });
        return b;
    }
}
