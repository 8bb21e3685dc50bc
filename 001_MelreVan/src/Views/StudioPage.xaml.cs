/*
 * Runs the robot simulation page: a SimHost drives the arena drawing, the hub face and a set of
 * readout meters, while the block editor's program is saved to disk on every change. Lesson mode
 * swaps in the lesson's robot and arena and keeps the editor's blocks in a separate file per
 * lesson. Leaving the lesson restores the stored design, the training mat and the normal
 * workspace. PendingLesson and RobotStore changes are only acted on when the page appears. A width
 * threshold switches the layout between two panes side by side and one compact column.
 */
using MelreVan.Canvas;
using MelreVan.Core;
using MelreVan.Core.Blocks;
using MelreVan.Simulation;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Maui.Storage;
using Lessons = MelreVan.Core.Lessons;

namespace MelreVan.Views;

public partial class StudioPage : ContentPage
{
    private readonly SimHost _host = new(RobotStore.Design);
    /// <summary>
    /// Set whenever the stored robot design changes; OnAppearing reads and clears it so the new
    /// design is applied on return to this page.
    /// </summary>
    private bool _designChanged;
    private readonly HubFaceDrawable _hubFace;
    private HubPart _hubPress = HubPart.None;
    private PointF _tiltStart;
    private readonly ArenaDrawable _arena;
    private int _speedIndex;
    private int _frame;
    private PointF _dragOffset;
    private bool _dragging;
    private bool _wasRunning;
    public ObservableCollection<Readout> ReadoutsA { get; } = new();
    public ObservableCollection<Readout> ReadoutsB { get; } = new();
    /// <summary>
    /// Every meter, in creation order; ReadoutsA and ReadoutsB hold the same instances split into
    /// two columns.
    /// </summary>
    private readonly List<Readout> _readouts = new();
    public StudioPage()
    {
        InitializeComponent();
        Baseplate.Drawable = new BaseplateDrawable();
        HeaderStuds.Drawable = new StudStripDrawable(LegoPalette.Yellow, 28);
        _arena = new ArenaDrawable(_host) { Zoom = 3 };
        ArenaView.Drawable = _arena;
        _hubFace = new HubFaceDrawable(_host.Engine.Hub);
        HubFace.Drawable = _hubFace;
        ArenaTitle.Text = _host.World.Arena.Name;
        // The meters live in two columns.
        foreach (var port in Enum.GetValues<Port>())
            _readouts.Add(new Readout(port.ToString(), LegoPalette.DarkGray));
        _readouts.Add(new Readout("Y", LegoPalette.DarkGray));
        _readouts.Add(new Readout("t", LegoPalette.DarkGray));
        // Rounding up gives column A the extra meter on an odd count: with 7 meters, half is 4, so
        // A gets 4 and B gets 3.
        var half = (_readouts.Count + 1) / 2;
        foreach (var r in _readouts.Take(half)) ReadoutsA.Add(r);
        foreach (var r in _readouts.Skip(half)) ReadoutsB.Add(r);
        Editor.Ready += OnEditorReady;
        Editor.ProgramChanged += OnProgramChanged;
        // Interpreter errors are shown both as a banner and on the failing block in the editor.
        _host.Engine.Interpreter.ErrorRaised += error =>
        {
            ShowBanner(error.Message);
            Editor.ShowError(error.BlockId, error.Message);
        };
        _host.Frame += OnFrame;
        RobotStore.Changed += () => _designChanged = true;
        BindingContext = this;  // the meters bind to this page's collections
        RefreshReadouts();
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        Remote.Services.ScreenMode.Landscape(this);
        // Coming back from the builder applies the new design.
        if (PendingLesson is { } pending) { PendingLesson = null; _designChanged = false; StartLesson(pending); }
        else if (_designChanged && _lesson is null) { _designChanged = false; _host.ApplyDesign(RobotStore.Design); HideBanner(); RefreshReadouts(); }
        // Started on every appearance and paused in OnDisappearing, so the simulation only runs
        // while the page is visible.
        _host.Start(Dispatcher);
    }
    protected override void OnDisappearing()
    {
        _host.Pause();
        base.OnDisappearing();
        Remote.Services.ScreenMode.Release(this);
    }

    // -- Lesson mode ---------------------------------------------------------

    /// Set by the lessons screen before navigating here.
    public static Lessons.Lesson? PendingLesson { get; set; }

    /// Where a lesson's blocks are saved.
    private static string LessonFile(Lessons.Lesson l) =>
        Path.Combine(FileSystem.AppDataDirectory, $"lesson_{l.Id}.json");

    /// <summary>
    /// Reads the flag that ShowLessonResult stores when a lesson passes; a lesson never passed
    /// reads as false.
    /// </summary>
    public static bool IsDone(Lessons.Lesson l) =>
        Preferences.Default.Get<bool>("lesson_done_" + l.Id, false);

    /// <summary>
    /// Also called by EndLesson to restore the normal workspace. A missing, unreadable or blank
    /// workspace file falls back to the first sample program, because read errors are swallowed.
    /// </summary>
    private void OnEditorReady()
    {
        string? ws = null;
        try { if (File.Exists(WorkspaceFile)) ws = File.ReadAllText(WorkspaceFile); }
        catch { }
        if (!string.IsNullOrWhiteSpace(ws))
            Editor.LoadWorkspace(ws);
        else
            Editor.LoadProgram(Samples.All[0].Program);
    }
    /// <summary>
    /// Every editor change overwrites the file, so the saved blocks always match the editor. A
    /// failed write is ignored and editing carries on.
    /// </summary>
    private void OnProgramChanged(PrimeProgram program, string workspace)
    {
        try
        {
            // Lesson work is saved separately; the normal workspace stays put.
            File.WriteAllText(_lesson is { } l ? LessonFile(l) : WorkspaceFile, workspace);
        }
        catch { }
    }

    private Lessons.Lesson? _lesson;
    private Lessons.LessonSession? _session;

    /// <summary>
    /// For a story lesson in chapter ch, the next chapter's lesson starts if one exists and has a
    /// lesson; otherwise the story page opens on that story. Other lessons move to the one numbered
    /// one higher, so lesson 3 leads to lesson 4. When there is none, or no lesson is active, the
    /// catalogue opens instead.
    /// </summary>
    private async void OnNextLesson(object? sender, TappedEventArgs e)
    {
        var done = _lesson;
        // Story lessons continue the adventure map; otherwise the catalogue.
        if (done is not null
            && Lessons.StoryCatalog.Of(done) is (var story, var ch))
        {
            if (ch + 1 < story.Chapters.Count
                && story.Chapters[ch + 1].Lesson is { } nextStory)
            {
                StartLesson(nextStory);
                return;
            }
            EndLesson();
            StoryPage.Current = story.Id;
            await Shell.Current.GoToAsync("story");
            return;
        }
        var next = done is null ? null
            : Lessons.LessonCatalog.All.FirstOrDefault(l => l.Number == done.Number + 1);
        if (next is not null) StartLesson(next);
        else { EndLesson(); await OpenLessonsAsync(); }
    }

    private Task OpenLessonsAsync()
    {
        // Sets which part the lessons screen shows before navigating to it.
        LessonsPage.Show = LessonsPage.Part.Code;   // the code blocks are the point here
        return Shell.Current.GoToAsync("lessons");
    }
    private async void OnHome(object? sender, TappedEventArgs e) =>
        await Shell.Current.GoToAsync("//home");
    /// Hardware back = leave the code page, back to the main page.
    protected override bool OnBackButtonPressed()
    {
        // Navigation is not awaited; returning true stops the platform's default back handling.
        _ = Shell.Current.GoToAsync("//home");
        return true;
    }
    private async void OnExamples(object? sender, TappedEventArgs e)
    {
        var titles = Samples.All.Select(s => s.Title).ToArray();
        // Cancelling or dismissing the sheet returns a value that matches no title, so the lookup
        // below finds nothing and the method returns.
        var pick = await DisplayActionSheetAsync("أمثلة جاهزة", "إلغاء", null, titles);
        var sample = Samples.All.FirstOrDefault(s => s.Title == pick);
        if (sample is null) return;
        // Confirmation is only asked for when the editor already holds scripts; an empty editor is
        // replaced without asking.
        if (Editor.Program.Scripts.Count > 0
            && !await DisplayAlertAsync("فتح مثال",
                "سيحل المثال محل البلوكات الحالية. هل تريد المتابعة؟",
                "افتح", "إلغاء")) return;
        _host.ResetRobot();
        HideBanner();
        Editor.LoadProgram(sample.Program);
    }
    /// <summary>
    /// _lesson is set before any blocks load, so OnProgramChanged, if raised, writes to this
    /// lesson's file rather than the normal workspace. A lesson with no saved work starts from a
    /// program holding one start-event block.
    /// </summary>
    private void StartLesson(Lessons.Lesson lesson)
    {
        _lesson = lesson;
        _session = new Lessons.LessonSession(lesson);
        _host.ApplyDesign(lesson.Robot());
        _host.UseArena(lesson.Arena());
        ArenaTitle.Text = _host.World.Arena.Name;
        LessonNumber.Text = lesson.Number.ToString();
        LessonTitle.Text = $"{lesson.Title}  ·  {lesson.Concept}";
        LessonGoal.Text = lesson.Goal;
        LessonPanel.IsVisible = true;
        ResultBanner.IsVisible = false;
        HideBanner();
        Editor.ClearError();
        string? saved = null;
        try { if (File.Exists(LessonFile(lesson))) saved = File.ReadAllText(LessonFile(lesson)); }
        catch { }
        if (!string.IsNullOrWhiteSpace(saved))
            Editor.LoadWorkspace(saved);
        else
            Editor.LoadProgram(new PrimeProgram
            {
                Scripts = { new Node("event_start") }
            });
        RefreshReadouts();
    }
    private void EndLesson()
    {
        // The lesson is cleared before OnEditorReady runs, so later saves go back to the normal
        // workspace file.
        _lesson = null;
        _session = null;
        _host.ApplyDesign(RobotStore.Design);
        _host.UseArena(Samples.TrainingMat());
        ArenaTitle.Text = _host.World.Arena.Name;
        LessonPanel.IsVisible = false;
        ResultBanner.IsVisible = false;
        OnEditorReady();
        RefreshReadouts();
    }
    /// <summary>
    /// Must only be called while a lesson is active, since the lesson is dereferenced unchecked.
    /// The next-button caption prefers the story wording, then the next-lesson wording, and
    /// otherwise shows the all-lessons wording. The button itself only appears on a pass.
    /// </summary>
    private void ShowLessonResult(Lessons.LessonResult result)
    {
        var lesson = _lesson;
        if (result.Passed) Preferences.Default.Set("lesson_done_" + lesson!.Id, true);
        var next = Lessons.LessonCatalog.All.FirstOrDefault(l => l.Number == lesson!.Number + 1);
        bool story = Lessons.StoryCatalog.Of(lesson!).HasValue;
        ResultBanner.BackgroundColor =
            result.Passed ? Color.FromArgb("#237841") : Color.FromArgb("#B26A00");
        ResultIcon.Text = result.Passed ? "\uF091" : "\uF0EB";
        ResultLabel.Text = result.Message;
        NextLessonButton.IsVisible = result.Passed;
        NextLessonLabel.Text = story ? "تابع الحكاية ←" : next is not null ? "الدرس التالي ←" : "كل الدروس ✓";
        ResultBanner.IsVisible = true;
    }
    private async void OnLessonSteps(object? sender, TappedEventArgs e)
    {
        // Steps are numbered from 1 under the goal text.
        if (_lesson is not { } l) return;
        var steps = string.Join("\n", l.Steps.Select((s, i) => $"{i + 1}. {s}"));
        await DisplayAlertAsync($"الدرس {l.Number}: {l.Title}",
            l.Goal + "\n\n" + steps, "حسناً");
    }
    private async void OnLessonSolution(object? sender, TappedEventArgs e)
    {
        if (_lesson is not { } l) return;
        if (!await DisplayAlertAsync("عرض الحل",
            "سيحل الحل محل بلوكاتك في هذا الدرس. جرّب بنفسك أولاً!",
            "اعرض الحل", "سأحاول")) return;
        Editor.LoadProgram(l.Solution);
    }
    private void OnLessonExit(object? sender, TappedEventArgs e) => EndLesson();

    // -- Responsive layout ---------------------------------------------------

    /// Below this the side-by-side panes don't fit: one stacked column.
    private const double CompactWidth = 1100;
    private bool _compact;
    private bool _showArena;
    /// Screen cutout (notch / camera hole) per edge — the page extends
    /// behind it, so chrome near an edge must shift past it.
    private Thickness _cut;
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Relayout is skipped when the mode and cutout are unchanged and the body already has the
        // matching column count. The count check forces the first real sizing to build the grids,
        // even though _compact starts false. For example, a width of 900 is compact and 1280 is
        // not.
        if (width <= 0) return;   // not sized yet — XAML defaults apply
        var compact = width < CompactWidth;
        var cut = Cutout();
        if (compact == _compact && cut == _cut
            && Body.ColumnDefinitions.Count == (compact ? 1 : 2)) return;
        _cut = cut;
        _compact = compact;
        ApplyLayout();
    }

    private void ApplyLayout()
    {
        // Compact mode trades the title text for the view toggle and adds the screen cutout insets
        // to the horizontal padding of the header and body.
        TitleText.IsVisible = !_compact;
        ViewToggle.IsVisible = _compact;
        HeaderBar.Padding = _compact
            ? new Thickness(12 + _cut.Right, 0, 12 + _cut.Left, 6)
            : new Thickness(20, 2, 20, 10);
        LogoMark.WidthRequest = LogoMark.HeightRequest = _compact ? 32 : 40;
        Body.Padding = _compact
            ? new Thickness(8 + _cut.Right, 8, 8 + _cut.Left, 8)
            : new Thickness(12);
        HeaderButtons.Spacing = _compact ? 6 : 10;
        for (int i = 0; i < HeaderButtons.Count; i++)
            if (HeaderButtons[i] is Border b && b.Content is HorizontalStackLayout h)
            {
                // A header button is icon-only if its ClassId is "icon", or in compact mode if it
                // sits at index 4 or 5. Icon-only buttons hide the label that is the second child
                // of their content row.
                var icon = b.ClassId == "icon" || (_compact && i is >= 4 and <= 5);
                b.Padding = _compact ? new Thickness(icon ? 12 : 10, 0) : new Thickness(14, 0);
                if (h.Count > 1 && h[1] is VisualElement label) label.IsVisible = !icon;
            }

        // All definitions are cleared first, because each call adds a fresh set and repeated calls
        // would otherwise pile them up.
        Body.ColumnDefinitions.Clear();
        ArenaPane.ColumnDefinitions.Clear();
        Monitor.ColumnDefinitions.Clear();
        Monitor.RowDefinitions.Clear();
        if (_compact)
        {
            // One column: the code and the robot are shown one at a time.
            Body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(ArenaPane, 0);
            // The arena takes the rest; the hub and its meters sit in a
            // fixed-width column beside it.
            ArenaPane.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The monitor column is fixed at 380 and the arena takes the rest. The monitor spans
            // three rows and is centred vertically.
            ArenaPane.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(380)));
            Grid.SetColumn(Monitor, 1);
            Grid.SetRow(Monitor, 0);
            Grid.SetRowSpan(Monitor, 3);
            Monitor.VerticalOptions = LayoutOptions.Center;
            // Two equal columns: the hub face spans both in the top row and the two meter columns
            // sit below it.
            Monitor.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Monitor.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Monitor.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Monitor.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumnSpan(HubFace, 2);
            HubFace.HorizontalOptions = LayoutOptions.Center;
            Grid.SetRow(ColumnA, 1); Grid.SetColumn(ColumnA, 0);
            Grid.SetRow(ColumnB, 1); Grid.SetColumn(ColumnB, 1);
            // ShowArena is called with the current toggle, so the pane the user chose stays
            // visible after a relayout.
            ShowArena(_showArena);
            return;
        }
        // Wide mode gives code and arena equal halves, with the arena pane in the second column.
        Body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(ArenaPane, 1);
        ArenaPane.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(Monitor, 0);
        // The monitor moves to column 0, row 3 of the arena pane, below the arena.
        Grid.SetRow(Monitor, 3);
        Grid.SetRowSpan(Monitor, 1);
        Monitor.VerticalOptions = LayoutOptions.Fill;
        // The hub face takes an auto-sized first column, and the two meter columns share the rest
        // in the same row.
        Monitor.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Monitor.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Monitor.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumnSpan(HubFace, 1);
        HubFace.HorizontalOptions = LayoutOptions.Fill;
        Grid.SetRow(ColumnA, 0); Grid.SetColumn(ColumnA, 1);
        Grid.SetRow(ColumnB, 0); Grid.SetColumn(ColumnB, 2);
        ShowArena(_showArena);
    }
}
