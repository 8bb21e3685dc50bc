/*
 * Builds a right-to-left profile screen showing the current subscription tier, which features it
 * unlocks, progress counts for lessons, build guides and stories, and the device identifier. The
 * constructor builds a fixed frame once: a header row, a non-interactive background drawing behind
 * both rows, and a scrolling column held in _body. Each time the page appears, it locks portrait
 * mode and rebuilds _body from SubscriptionService.Instance.Current and the catalogs. Leaving the
 * page releases that lock. Meter turns a done/total pair into a row of equal cells.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using MelreVan.Canvas;
using MelreVan.Core.Build;
using MelreVan.Core.Lessons;
using MelreVan.Remote.Services;
using MelreVan.Subscription;

namespace MelreVan.Views;

/// <summary>
/// ملفّي — إيش باقتك وشقدّيش تقدّمت.
/// </summary>
public sealed class ProfilePage : ContentPage
{
    /// <summary>
    /// This is the only container that is rebuilt. The header, background and scroll view around it
    /// are created once, in the constructor.
    /// </summary>
    private readonly VerticalStackLayout _body;

    public ProfilePage()
    {
        _body = new VerticalStackLayout { Spacing = 14, MaximumWidthRequest = 640, Padding = new Thickness(18, 16, 18, 30) };
        BackgroundColor = Ui.Res("Plate");
        Shell.SetNavBarIsVisible(this, false);
        FlowDirection = FlowDirection.RightToLeft;

        var header = Ui.Header("ملفي", "اشتراكك وتقدّمك",
            Ui.Brick("رجوع", "\uf054", Ui.Res("Ink"), Colors.White, () => Shell.Current.GoToAsync(".."), 40, 15),
            out _);

        // حصير اللِّغو تحت اللوحة نفسها
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
        };
        // The drawing is added first so it sits beneath the header and content. InputTransparent
        // lets touches pass through it to the controls above.
        var baseplate = new GraphicsView { Drawable = new BaseplateDrawable(), InputTransparent = true };
        root.Add(baseplate);
        // Spanning both rows makes the drawing fill the whole page, including behind the header.
        Grid.SetRowSpan(baseplate, 2);
        root.Add(header, 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);

        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Paired with the Release call in OnDisappearing, so the orientation lock only lasts while
        // this page is shown.
        ScreenMode.Portrait(this);
        // Rebuilding on every appearance shows subscription or progress changes made while another
        // page was on top.
        Build();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ScreenMode.Release(this);
    }

    private void Build()
    {
        // Without clearing, each appearance would append a second copy of every panel.
        _body.Children.Clear();
        var sub = SubscriptionService.Instance.Current;

        // The cases are checked in order: an advanced tier gets yellow, otherwise an active one
        // gets Azure, otherwise PlateStud.
        var accent = sub.IsAdvanced ? LegoPalette.Yellow
            : sub.IsActive ? Ui.Res("Azure") : Ui.Res("PlateStud");
        // Ink text on an active accent, white text on the inactive PlateStud colour.
        var onAccent = sub.IsActive ? Ui.Res("Ink") : Colors.White;

        // There are three outcomes: active with an expiry date shows the local date, active
        // without one shows the renewal text, and anything inactive shows the no-subscription
        // text.
        var expiry = sub.IsActive && sub.ExpiryDate is { } e
            ? $"فعّال حتى {e.ToLocalTime():yyyy/MM/dd}"
            : sub.IsActive ? "فعّال · يتجدد من جوجل بلاي" : "لا يوجد اشتراك فعّال";

        // ——— الباقة ———
        var tier = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new Label { Text = "باقتك", FontSize = 12, TextColor = onAccent, Opacity = .8 },
                new Label { Text = sub.TierName, FontFamily = "TajawalBold", FontSize = 28, TextColor = onAccent },
                new Label { Text = expiry, FontSize = 13, TextColor = onAccent, FlowDirection = FlowDirection.RightToLeft },
                new VerticalStackLayout
                {
                    Spacing = 4,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        Row("الاستوديو", Feature.Studio),
                        Row("الباني", Feature.Builder),
                        Row("كتيّبات البناء", Feature.Guides),
                        Row("دروس البرمجة", Feature.Lessons),
                        Row("الجويستك", Feature.Joystick),
                        Row("حكايات SYNEZA-Robot", Feature.Stories),
                    },
                },
            },
        };

        // Captures onAccent from Build. CanUse is asked once per feature: an allowed feature gets
        // a check glyph at full opacity, a blocked one gets a lock glyph dimmed to 0.6.
        View Row(string label, Feature f)
        {
            var ok = SubscriptionService.Instance.CanUse(f);
            return new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Label { Text = ok ? "\uf00c" : "\uf023", FontFamily = "FA", FontSize = 12, TextColor = onAccent,
                                Opacity = ok ? 1 : .6, VerticalOptions = LayoutOptions.Center },
                    new Label { Text = label, FontSize = 14, TextColor = onAccent, Opacity = ok ? 1 : .6 },
                },
            };
        }

        // ——— الأزرار ———
        var actions = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // When no subscription is active, the colours swap to yellow with ink text. An advanced
        // tier changes the label but keeps the same paywall action.
        actions.Add(Ui.Brick(sub.IsAdvanced ? "الباقات" : "ترقية الاشتراك", "\uf062",
            sub.IsActive ? Ui.Res("Ink") : LegoPalette.Yellow,
            sub.IsActive ? Colors.White : Ui.Res("Ink"),
            () => Navigation.PushModalAsync(new PaywallPage(true)), 44, 15), 0, 0);
        // A 20% black fill darkens whatever accent colour lies beneath it.
        actions.Add(Ui.Brick("كود تفعيل", "\uf145",
            Colors.Black.WithAlpha(.2f), onAccent, () => Navigation.PushModalAsync(new PromoCodePage()), 44, 15), 1, 0);

        tier.Add(actions);

        // The first row is a fixed 10-unit strip of studs. Its 18-unit side margin matches the
        // card's inner padding.
        var tierCard = new Grid
        {
            RowDefinitions = { new RowDefinition(new GridLength(10)), new RowDefinition(GridLength.Auto) },
        };
        tierCard.Add(new GraphicsView
        {
            Drawable = new StudStripDrawable(accent, 6),
            HeightRequest = 10,
            Margin = new Thickness(18, 0),
            InputTransparent = true,
        }, 0, 0);
        tierCard.Add(new Border
        {
            BackgroundColor = accent,
            StrokeThickness = 0,
            Padding = new Thickness(18, 16),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = tier,
        }, 0, 1);
        _body.Children.Add(tierCard);

        // ——— التقدّم ———
        var guides = BuildGuides.All.Where(g => !g.InStory).ToList();
        // Guides marked InStory were filtered out above, so they are not counted as build guides.
        // A story counts as done only when every chapter is done: a story with 2 of 3 chapters
        // done adds nothing, and one with no chapters counts as done.
        var progress = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                Ui.Text("تقدّمي", 18, bold: true),
                Meter("دروس البرمجة", LessonCatalog.All.Count(StudioPage.IsDone), LessonCatalog.All.Count, Ui.Res("Red")),
                Meter("كتيّبات البناء", guides.Count(BuilderPage.IsGuideDone), guides.Count, LegoPalette.Yellow),
                Meter("حكايات SYNEZA-Robot", StoryCatalog.All.Count(s => s.Chapters.All(StoryPage.IsDone)), StoryCatalog.All.Count, Ui.Res("Magenta")),
            },
        };
        _body.Children.Add(Ui.Panel(progress));

        // ——— الجهاز ———
        var device = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                Ui.Text("رقم الجهاز (للدعم الفني)", 12, Ui.Res("TextMuted")),
                new Label
                {
                    Text = PrimeFirebase.DeviceId, FontFamily = "Mono", FontSize = 15,
                    TextColor = Ui.Res("TextOnPlate"),
                    FlowDirection = FlowDirection.LeftToRight, HorizontalOptions = LayoutOptions.Start,
                },
                Ui.Text($"الإصدار {Microsoft.Maui.ApplicationModel.AppInfo.VersionString}", 12, Ui.Res("TextMuted")),
            },
        };
        // The identifier label is forced left-to-right so its characters keep their order inside
        // the right-to-left page.
        _body.Children.Add(Ui.Panel(device));
    }

    /// <summary>مسطرة تقدّم بجوسنات المكعّبات — كلُّ مكعّب = عنصر واحد مُنجَز.</summary>
    private static View Meter(string name, int done, int total, Color plastic)
    {
        var top = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        top.Add(Ui.Text(name, 14), 0, 0);
        // Forced left-to-right so "3 / 5" is not mirrored to "5 / 3" in the RTL layout.
        top.Add(new Label { Text = $"{done} / {total}", FontFamily = "Mono", FontSize = 13, TextColor = Ui.Res("TextMuted"), FlowDirection = FlowDirection.LeftToRight }, 1, 0);

        // The bar gets one star column per item, so all cells share the width equally. A total of
        // 0 leaves an empty bar.
        var bar = new Grid { ColumnSpacing = 3, HeightRequest = 12 };
        for (var i = 0; i < total; i++)
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Cells below done get the plastic colour. For example, done 3 of total 5 fills cells
            // 0–2 and leaves cells 3–4 as PlateStud.
            bar.Add(new BoxView
            {
                Color = i < done ? plastic : Ui.Res("PlateStud"), CornerRadius = 2,
            }, i, 0);
        }

        return new VerticalStackLayout { Spacing = 6, Children = { top, bar } };
    }
}
