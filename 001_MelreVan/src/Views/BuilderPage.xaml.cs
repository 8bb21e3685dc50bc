/*
 * Code-behind for the robot builder screen, which walks the user through a step-by-step build
 * guide over the shared robot design. A guide starts from the home screen through the static
 * PendingGuide hand-off, or from the guide list. StartGuideAsync either resumes from the guide's
 * measured progress or replaces the design with the guide's starting robot, after saving the old
 * design for undo. After edits, UpdateGuide measures progress again, restores the ports of
 * finished parts and switches the tool, target marker and panel to the next step. BuildGuidePanel
 * rebuilds the yellow instruction card each time the step changes.
 */
using MelreVan.Canvas;
using MelreVan.Core;
using MelreVan.Core.Build;
using MelreVan.Remote.Services;
using MelreVan.Simulation;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls.Shapes;

namespace MelreVan.Views;

public partial class BuilderPage : ContentPage
{
    /// <summary>
    /// Guide in progress; null while no guide is shown.
    /// </summary>
    private BuildGuide? _guide;
    /// <summary>
    /// Last step the panel was built for; -1 means none yet, so the next UpdateGuide always
    /// rebuilds the panel and does not show the praise notice.
    /// </summary>
    private int _guideStep = -1;
    /// <summary>
    /// Undo and redo history of designs, stored as their JSON text.
    /// </summary>
    private readonly Stack<string> _undo = new(), _redo = new();
    private Microsoft.Maui.Controls.GraphicsView? _guideIcon;
    private PartIconDrawable? _guideDrawable;
    private Microsoft.Maui.Controls.Label? _guideTitle, _guideCount, _guideText;
    private Microsoft.Maui.Controls.HorizontalStackLayout? _guideButtons;
    /// <summary>
    /// Tool, part, rotation and selected part id currently sent to the builder canvas; guide steps
    /// overwrite these.
    /// </summary>
    private Tool _tool;
    private PartDef? _placing;
    private int _rot;
    private int? _selected;
    /// <summary>
    /// Guide id handed over by another screen, used once on the next appearance.
    /// </summary>
    public static string? PendingGuide { get; set; }
    /// <summary>
    /// Set when the guide was opened from the story, so the finish panel offers a way back instead
    /// of a follow-up guide.
    /// </summary>
    public static bool FromStory { get; set; }
    /// <summary>
    /// Completion is kept per guide id in Preferences and written when UpdateGuide reaches the last
    /// step.
    /// </summary>
    public static bool IsGuideDone(BuildGuide g)
        => Preferences.Default.Get("guide_done_" + g.Id, false);
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Header and body padding are recomputed on every size change so content stays inside the
        // safe screen edges.
        HeaderBar.Padding = SafeEdges.Around(new Thickness(20, 2, 20, 10));
        Body.Padding = SafeEdges.Around(new Thickness(12));
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Releases the landscape lock taken in OnAppearing.
        ScreenMode.Release(this);
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ScreenMode.Landscape(this);
        // جاء من الشاشة الرئيسية باختيار دليل (أو من الحكاية بتعليمات إلزامية)
        if (PendingGuide is { } id)
        {
            // Cleared before starting, so returning to this page does not start the same guide
            // again.
            PendingGuide = null;
            _ = StartGuideAsync(BuildGuides.Get(id));
        }
    }

    // قائمة التعليمات: مع كل دليل علامة ✓ للمكتمل
    private async void OnGuides(object? sender, TappedEventArgs e)
    {
        var names = BuildGuides.All.Select(g =>
            $"{g.Number}. {g.Title}{(IsGuideDone(g) ? "  ✓" : "")}").ToArray();
        var picked = await DisplayActionSheetAsync("تعليمات البناء", "إلغاء", null, names);
        // Cancelling returns the cancel label or null, neither of which is in names, so idx is -1
        // and nothing starts.
        int idx = System.Array.IndexOf(names, picked);
        if (idx >= 0) await StartGuideAsync(BuildGuides.All[idx]);
    }

    private async Task StartGuideAsync(BuildGuide guide)
    {
        // Progress counts the guide steps the current design already satisfies; resuming is
        // offered only partway through, e.g. 3 of 5 steps done gives "continue from step 4", while
        // 0 or 5 goes straight to a restart.
        int progress = guide.Progress(Design);
        bool resume = progress > 0 && progress < guide.Steps.Count;
        if (resume)
        {
            string cont = "أكمل من الخطوة " + (progress + 1), restart = "ابدأ من جديد";
            var pick = await DisplayActionSheetAsync(guide.Title, "إلغاء", null, cont, restart);
            // Dismissing the sheet or choosing cancel leaves the design and any running guide
            // untouched.
            if (pick is null or "إلغاء") return;
            resume = pick == cont;
        }
        if (!resume)
        {
            // ابدأ من جديد: إن وُجد روبوت مختلف نسأل قبل استبداله
            var start = guide.Start();
            // The replacement is confirmed only when the board holds parts that differ from the
            // guide's start, compared by their JSON.
            if (Design.Parts.Count > 0 && Design.ToJson() != start.ToJson())
            {
                string on = guide.BaseId is null ? "لوح فارغ"
                    : "روبوت «" + BuildGuides.Get(guide.BaseId).Title + "»";
                if (!await DisplayAlertAsync(guide.Title,
                        $"يبدأ هذا الدليل من {on}. روبوتك الحالي يعود بزر «تراجع».",
                        "ابدأ", "إلغاء")) return;
            }
            // The old design is pushed to undo before replacement, which is what the dialog's
            // promise about the undo button relies on.
            PushUndo(Design.ToJson());
            RobotStore.Replace(start);
        }
        _guide = guide;
        // Forces the next UpdateGuide to rebuild the panel for the new guide.
        _guideStep = -1;
        _selected = null;
        Refresh();
        Builder.ResetView();
    }

    private void EndGuide()
    {
        _guide = null;
        _guideStep = -1;
        GuideHost.Children.Clear();
        // Removes the target marker so no ghost of the next part stays on the canvas.
        Builder.SetTarget(null);
        SetTool(Tool.Select);
    }

    // يُعاد حسابها بعد كل تعديل: تصحّح منافذ القطع، وتدخل خطوة جديدة
    private void UpdateGuide()
    {
        if (_guide is not { } g) return;
        // n is both the count of finished steps and the index of the next step; n equal to the
        // step count means the guide is complete.
        int n = g.Progress(Design);

        // قطعة منجزة في الدليل ومنفذها غير المنفذ المطلوب: أعده
        bool portsFixed = false;
        for (int i = 0; i < n; i++)
        {
            // Only steps that require a port are checked; a matched part on another port is moved
            // back to the required one.
            if (g.Steps[i].Port is not { } want) continue;
            var part = g.Match(Design, i);
            if (part is null || part.Port == want) continue;
            Design.SetPort(part.Id, want);
            portsFixed = true;
        }
        // Port fixes are committed and reloaded before the early return, so they apply even when
        // the step did not change.
        if (portsFixed) { RobotStore.Commit(); Builder.Load(Design, _selected); RefreshStatus(); }
        if (n == _guideStep) return;
        // Praise is shown only on forward movement from a real step, e.g. going from 2 to 3
        // finished steps; undoing back to 2 rebuilds the panel silently.
        bool advanced = _guideStep >= 0 && n > _guideStep;
        _guideStep = n;
        BuildGuidePanel(g, n);
        if (n < g.Steps.Count && g.Steps[n].IsGear)
        {
            // خطوة الترس: موقعه تابع للموتور — نحدد الموتور ونختار أداة الترس
            var motor = BuildGuide.MotorOn(Design, g.Steps[n].Port);
            Builder.SetTarget(null);
            _tool = Tool.Gear;
            _placing = PartCatalog.Get(g.Steps[n].Key);
            _selected = motor?.Id;
            PushTool();
            Builder.Load(Design, _selected);
            RefreshChrome();
            if (advanced) Notice("أحسنت! الخطوة التالية");
        }
        else if (n < g.Steps.Count)
        {
            var s = g.Steps[n];
            // The exact position and rotation the step expects, shown as the target on the canvas.
            var expected = g.Expected(n);   // موقع القطعة نفسه تمامًا
            Builder.SetTarget(expected);    // نورّي مكان توصيلها
            _rot = s.Rot;
            _tool = Tool.Place;
            _placing = PartCatalog.Get(s.Key);
            _selected = null;
            PushTool();
            RefreshChrome();
            if (advanced) Notice("أحسنت! الخطوة التالية");
        }
        else
        {
            Builder.SetTarget(null);
            // Reaching the end marks the guide done, which adds the ✓ in the guide list.
            Preferences.Default.Set("guide_done_" + g.Id, true);
            _tool = Tool.Select;
            _placing = null;
            PushTool();
            RefreshChrome();
        }
    }

    private void BuildGuidePanel(BuildGuide g, int step)
    {
        GuideHost.Children.Clear();
        var fg = Res("Ink");
        bool done = step >= g.Steps.Count;

        _guideTitle = new Microsoft.Maui.Controls.Label
        {
            Text = $"تعليمات البناء {g.Number}: {g.Title}",
            FontFamily = "TajawalBold", FontSize = 15, TextColor = fg
        };
        _guideCount = new Microsoft.Maui.Controls.Label
        {
            FontFamily = "TajawalBold", FontSize = 13, TextColor = fg,
            VerticalOptions = LayoutOptions.Center
        };
        // العنوان يمينًا، و«الخطوة/اكتمل» يسارًا (يعكسها RTL)
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        head.Add(_guideTitle);
        head.Add(_guideCount, 1, 0);
        var dots = new HorizontalStackLayout { Spacing = 4 };
        // One dot per step: finished steps green, the current step in the ink colour, later ones
        // pale white; when done, every dot is green.
        for (int i = 0; i < g.Steps.Count; i++)
            dots.Children.Add(new Border
            {
                WidthRequest = 14, HeightRequest = 14, StrokeThickness = 0,
                StrokeShape = new Ellipse(),
                BackgroundColor = i < step ? Res("Green") : i == step ? fg : Colors.White.WithAlpha(0.55f)
            });

        _guideText = new Microsoft.Maui.Controls.Label
        {
            FontSize = 13, TextColor = fg, LineBreakMode = LineBreakMode.WordWrap
        };
        _guideButtons = new HorizontalStackLayout { Spacing = 6 };

        var body = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10
        };
        if (!done)
        {
            var s = g.Steps[step];
            var def = PartCatalog.Get(s.Key);
            _guideCount.Text = $"الخطوة {step + 1} من {g.Steps.Count}";
            // صورة القطعة نفسها من كتالوجها (أبعادها الحقيقية)، فوق عدادها «1×»
            _guideDrawable = new PartIconDrawable(def) { Color = def.Color };
            // The icon view is sized to the part's own drawing size so parts appear at their true
            // proportions.
            var (gw, gh) = PartIconDrawable.SizeOf(def);
            var iconCard = new Border { BackgroundColor = Colors.White, StrokeThickness = 0, Padding = 6,
                StrokeShape = new RoundRectangle { CornerRadius = 4 }, VerticalOptions = LayoutOptions.Start };
            iconCard.Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    (_guideIcon = new GraphicsView
                    {
                        Drawable = _guideDrawable, WidthRequest = gw, HeightRequest = gh,
                        FlowDirection = FlowDirection.LeftToRight,
                        HorizontalOptions = LayoutOptions.Center
                    }),
                    new Microsoft.Maui.Controls.Label
                    {
                        Text = "1×", FontFamily = "TajawalBold", FontSize = 12, TextColor = fg,
                        HorizontalOptions = LayoutOptions.Center
                    }
                }
            };
            body.Add(iconCard);
            _guideText.Text = s.Text;
            body.Add(_guideText, 1, 0);
            // The button captures this step index, so it places the part for the step shown when
            // the panel was built.
            _guideButtons.Children.Add(GuideButton("ضعها لي", "\uF0A7", Res("Ink"), Colors.White,
                () => PlaceStepForMe(g, step)));
        }
        else
        {
            _guideCount.Text = "اكتمل";
            body.Add(new Microsoft.Maui.Controls.Label
            {
                Text = "\uF058", FontFamily = "FA", FontSize = 30,
                TextColor = Res("Green"), VerticalOptions = LayoutOptions.Center
            });
            _guideText.Text = "اكتمل الروبوت! جرّبه في الساحة، ثم برمجه في الدروس.";
            body.Add(_guideText, 1, 0);
            if (FromStory)
                _guideButtons.Children.Add(GuideButton("تابع الحكاية", "\uF02D", Res("Magenta"), Colors.White,
                    () => { FromStory = false; EndGuide(); _ = Shell.Current.GoToAsync(".."); }));
            _guideButtons.Children.Add(GuideButton("جرّب في الساحة", "\uF04B", Res("Green"), Colors.White,
                () => OnTryInArena(null, null)));
            // خارج الحكاية: الدليل التالي المبني على هذا الدليل
            var next = FromStory ? null : BuildGuides.All.FirstOrDefault(x => x.BaseId == g.Id && !x.InStory);
            if (next != null)
                _guideButtons.Children.Add(GuideButton("التالي: " + next.Title, "\uF061", Res("Magenta"), Colors.White,
                    () => _ = StartGuideAsync(next)));
        }
        // Every panel, finished or not, ends with a close button that runs EndGuide.
        _guideButtons.Children.Add(GuideButton("إغلاق", "\uF00D", Res("BeamDark"), Colors.White, EndGuide));
        var panel = new Border
        {
            BackgroundColor = LegoPalette.Yellow, StrokeThickness = 0, Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { head, dots, body, new ScrollView
                {
                    Orientation = ScrollOrientation.Horizontal,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                    Content = _guideButtons
                } }
            }
        };
        GuideHost.Children.Add(panel);
    }

    private Microsoft.Maui.Controls.Border GuideButton(string text, string icon,
        Color background, Color foreground, System.Action tap)
    {
        var b = new Border
        {
            Style = (Style)Application.Current!.Resources["BrickButton"],
            HeightRequest = 32, Padding = new Thickness(10, 0), BackgroundColor = background
        };
        b.Content = new HorizontalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new Microsoft.Maui.Controls.Label
                {
                    Text = icon, FontFamily = "FA", FontSize = 12, TextColor = foreground,
                    VerticalOptions = LayoutOptions.Center
                },
                new Microsoft.Maui.Controls.Label
                {
                    Text = text, FontFamily = "TajawalBold", FontSize = 13, TextColor = foreground,
                    VerticalOptions = LayoutOptions.Center
                }
            }
        };
        // The tap action is wrapped in a Command so the whole brick-styled border acts as the
        // button.
        b.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(tap) });
        return b;
    }

    private void PlaceStepForMe(BuildGuide g, int step)
    {
        var s = g.Steps[step];
        // A gear step needs a motor on the step's port and adds the gear to that motor rather than
        // at a board position.
        if (s.IsGear)
        {
            // ترس على الموتور: تابع له لا يُوضع وحده
            var motor = BuildGuide.MotorOn(Design, s.Port);
            if (motor is null) { Flash($"لا يوجد موتور في المنفذ {s.Port}"); return; }
            TryEdit(() => Design.AddGear(motor.Id, PartCatalog.Get(s.Key).Teeth));
            return;
        }
        // CannotPlace returns a reason when the step's spot is blocked, or null when it is free;
        // the reason is flashed and nothing is placed.
        string? why = Design.CannotPlace(s.Key, s.X, s.Z, s.Rot);
        if (why != null) { Flash("شيء ما يشغل مكانها: " + why); return; }
        Edit(() => Design.Place(s.Key, s.X, s.Z, s.Rot));
    }
    /// <summary>
    /// Part tray entries, colour chips, tool buttons and port buttons are kept so their look can be
    /// updated to show the current choice.
    /// </summary>
    private readonly List<(PartDef def, PartIconDrawable drawable, Microsoft.Maui.Controls.GraphicsView view)> _tray = new();
    private readonly List<(string hex, Microsoft.Maui.Controls.Border chip)> _swatches = new();
    private readonly Dictionary<Tool, Microsoft.Maui.Controls.Border> _toolButtons = new();
    private readonly Dictionary<Port, Microsoft.Maui.Controls.Border> _portButtons = new();
    private string _color = PartCatalog.Colors[0].Hex;
    /// <summary>
    /// Read from RobotStore on every access rather than cached, so it follows RobotStore.Replace.
    /// </summary>
    static RobotDesign Design => RobotStore.Design;

    public BuilderPage()
    {
        InitializeComponent();
        Baseplate.Drawable = new BaseplateDrawable();
        HeaderStuds.Drawable = new StudStripDrawable(LegoPalette.Yellow, 28);
        BuildToolRow();
        BuildColorRow();
        BuildTray();
        BuildPortRow();
        // Runs whenever the canvas reports it is ready: it sends the part catalog, then resets
        // _guideStep so the guide panel and tool are rebuilt for the new canvas.
        Builder.Ready += () =>
        {
            Builder.SendCatalog();            // القطع مع صورها الحقيقية
            _guideStep = -1;                   // أعد إطلاق التعليمات على الجسم الجديد
            Refresh();
            PushTool();
        };
        Builder.Message += OnBuilderMessage;
        RefreshStatus();
        RefreshChrome();
    }

}
