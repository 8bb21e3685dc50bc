/*
 * Shows one class as a right-to-left dashboard, fetched from ClassroomService using the static
 * Code field. The constructor builds a fixed header over a background drawing, with a refreshable
 * scroll area below it. OnAppearing and the pull-to-refresh command both call LoadAsync, which
 * shows a spinner, awaits the class and then rebuilds the whole body. StudentRow builds one panel
 * per student, with Stat bars measured against ProgressService totals. Removing a student reloads
 * the board, and deleting the class navigates back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using MelreVan.Canvas;
using MelreVan.Remote.Services;
using MelreVan.Services;

namespace MelreVan.Views;

/// <summary>
/// Parent/teacher dashboard for one of their classes: name, code and the
/// student board — every child's level, badges, lessons/guides/chapters and
/// progress bars. The board is reloaded from the server on pull-to-refresh
/// and on every open, so the parent sees live progress.
/// </summary>
public sealed class ClassDashboardPage : ContentPage
{
    /// <summary>
    /// These are static, so every instance shares them. LoadAsync, the delete dialog and the remove
    /// action all read them when they run, so they must hold the class before the page appears.
    /// </summary>
    public static string Code = "";
    public static string ClassName = "";

    private readonly VerticalStackLayout _body;
    private readonly Microsoft.Maui.Controls.Label _subtitle;
    private readonly Grid _header;

    public ClassDashboardPage()
    {
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Ui.Res("Plate");
        Shell.SetNavBarIsVisible(this, false);

        _body = new VerticalStackLayout
        {
            Spacing = 10,
            MaximumWidthRequest = 720,
            Padding = new Thickness(18, 16, 18, 30),
        };
        _subtitle = new Microsoft.Maui.Controls.Label();

        var header = Ui.Header("لوحة الفصل", "",
            Ui.Brick("رجوع", "", Ui.Res("Ink"), Colors.White,
                () => Shell.Current.GoToAsync(".."), 40, 15), out _);
        _header = header;

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        // The drawing spans both rows and ignores input, so the header and refresh view added
        // after it draw on top and still get touches.
        var plate = new GraphicsView
        {
            Drawable = new Canvas.BaseplateDrawable(),
            InputTransparent = true,
        };
        root.Add(plate);
        Grid.SetRowSpan(plate, 2);
        root.Add(header, 0, 0);

        var refresh = new RefreshView
        {
            RefreshColor = Ui.Res("Ink"),
            Content = new ScrollView { Content = _body },
        };
        refresh.Command = new Microsoft.Maui.Controls.Command(async () =>
        {
            // The finally resets IsRefreshing even if LoadAsync throws; without it the pull
            // spinner would keep turning.
            try
            {
                await LoadAsync();
            }
            finally
            {
                refresh.IsRefreshing = false;
            }
        });
        root.Add(refresh, 0, 1);
        Content = root;
    }

    /// <summary>
    /// The page reloads on every appearance, so coming back from another page shows fresh progress.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Portrait here is paired with Release in OnDisappearing.
        ScreenMode.Portrait(this);
        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ScreenMode.Release(this);
    }

    private async Task LoadAsync()
    {
        // The first clear shows a name/code placeholder with a spinner while the request runs. The
        // clear after the await replaces it with the real content.
        _body.Children.Clear();
        _body.Children.Add(Ui.Text($"{ClassName} · كود {Code}", 18, bold: true));
        _body.Children.Add(new ActivityIndicator { IsRunning = true, Color = LegoPalette.Yellow, HeightRequest = 30 });

        var view = await ClassroomService.Instance.LoadClassAsync(Code);
        _body.Children.Clear();

        var titleRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        // If the load failed, the title falls back to the stored ClassName.
        titleRow.Add(Ui.Text(view?.Name ?? ClassName, 20, bold: true));
        var codeLabel = new Microsoft.Maui.Controls.Label
        {
            Text = Code,
            FontFamily = "Mono",
            FontSize = 20,
            TextColor = LegoPalette.Yellow,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalOptions = LayoutOptions.Center,
        };
        titleRow.Add(codeLabel, 1, 0);
        _body.Children.Add(titleRow);

        // The title row is added before this check, so a failed load still shows the code above
        // the retry hint.
        if (view is null)
        {
            _body.Children.Add(Ui.Text("تعذّر تحميل الفصل. تحقق من الإنترنت واسحب للتحديث.",
                14, Ui.Res("TextMuted")));
            return;
        }

        var students = view.Students;
        // A student counts as active only if LastSeen is within seven days of local now. For
        // example, a student seen 3 days ago counts, while one seen 8 days ago or never seen does
        // not.
        var activeWeek = students.Count(s => s.LastSeen is { } t && t > DateTime.Now.AddDays(-7));
        // The count check avoids Average on an empty list, which throws. The cast truncates, so
        // points of 10 and 15 give 12.5 and are shown as 12.
        _body.Children.Add(Ui.Text(
            $"{students.Count} طالب · {activeWeek} نشِط هذا الأسبوع · متوسط النقاط {(students.Count > 0 ? (int)students.Average(s => s.Points) : 0)}",
            13, Ui.Res("TextMuted")));

        // An empty class shows the invite text with the code, plus the delete button, and skips
        // the totals and rows.
        if (students.Count == 0)
        {
            _body.Children.Add(Ui.Panel(Ui.Text(
                $"لا يوجد طلاب بعد. أعطِ طلابك الكود {Code} ليكتبوه في تبويب «فصلي».", 14)));
            _body.Children.Add(DeleteButton());
            return;
        }

        // The totals are read once and shared by every row's bars.
        var totals = ProgressService.Snapshot();
        // Rank is the list position plus one. No sorting happens here, so the order is whatever
        // LoadClassAsync returned.
        for (int i = 0; i < students.Count; i++)
            _body.Children.Add(StudentRow(i + 1, students[i], totals));
        _body.Children.Add(Ui.Text("اسحب للأسفل للتحديث. يتحدّث تقدّم الطالب كلما فتح التطبيق.",
            11, Ui.Res("TextMuted")));
        _body.Children.Add(DeleteButton());
    }

    /// <summary>Permanently deletes the class after confirmation.</summary>
    private View DeleteButton()
    {
        var del = Ui.Brick("حذف الفصل", "\uF1F8", Ui.Res("Red"), Colors.White, async () =>
        {
            bool ok = await DisplayAlert("حذف الفصل",
                $"حذف «{ClassName}» نهائياً؟ سيُحذف كل طلابه وتقدّمهم، ولن يعمل كوده {Code} بعد ذلك. لا يمكن التراجع.",
                "حذف نهائي", "إلغاء");
            if (!ok) return;
            // The page goes back only on success. On failure it stays and shows a retry alert.
            bool done = await ClassroomService.Instance.DeleteClassAsync(Code);
            if (done)
                await Shell.Current.GoToAsync("..");
            else
                await DisplayAlert("تعذّر الحذف", "تحقق من الإنترنت وأعد المحاولة.", "حسناً");
        }, 46, 15);
        del.Margin = new Thickness(0, 18, 0, 0);
        return del;
    }

    private View StudentRow(int rank, ClassStudent s, ProgressSnapshot totals)
    {
        // Name + level + points row.
        var top = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };
        // Ranks 1 to 3 are drawn in yellow and the rest in the muted color.
        top.Add(new Microsoft.Maui.Controls.Label
        {
            Text = $"{rank}", FontFamily = "TajawalBold", FontSize = 16,
            TextColor = rank <= 3 ? LegoPalette.Yellow : Ui.Res("TextMuted"),
            VerticalOptions = LayoutOptions.Center,
        }, 0, 0);
        // An empty Level falls back to the default beginner label. LastSeen goes through Ago.
        top.Add(new VerticalStackLayout
        {
            Spacing = 0,
            Children =
            {
                new Microsoft.Maui.Controls.Label { Text = s.Name, FontFamily = "TajawalBold", FontSize = 16, TextColor = Ui.Res("TextOnPlate") },
                new Microsoft.Maui.Controls.Label
                {
                    Text = $"{(s.Level.Length > 0 ? s.Level : "مبتدئ")} · {s.Badges} جائزة · {Ago(s.LastSeen)}",
                    FontSize = 11, TextColor = Ui.Res("TextMuted"),
                },
            },
        }, 1, 0);
        top.Add(new Microsoft.Maui.Controls.Label
        {
            Text = $"{s.Points}",
            FontFamily = "TajawalBold", FontSize = 22, TextColor = LegoPalette.Yellow,
            VerticalOptions = LayoutOptions.Center,
        }, 2, 0);

        // Three completion bars.
        var bars = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        // Three equal star columns give the lessons, build and story-chapter bars the same width.
        bars.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bars.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bars.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bars.Add(Stat("دروس", s.Lessons, totals.LessonsTotal, Ui.Res("Magenta")), 0, 0);
        bars.Add(Stat("بناء", s.Guides, totals.GuidesTotal, Ui.Res("Azure")), 1, 0);
        bars.Add(Stat("فصول حكايات", s.Chapters, totals.ChaptersTotal, Ui.Res("Magenta")), 2, 0);

        // Remove student from the class.
        var remove = new Microsoft.Maui.Controls.Label
        {
            Text = "إخراج من الفصل",
            FontSize = 11,
            TextColor = Ui.Res("TextMuted"),
            HorizontalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 6, 0, 0),
        };
        remove.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Microsoft.Maui.Controls.Command(async () =>
            {
                bool ok = await DisplayAlert("إخراج طالب",
                    $"إخراج «{s.Name}» من الفصل وحذف تقدّمه من اللوحة؟", "إخراج", "إلغاء");
                if (!ok) return;
                // LoadAsync then rebuilds the board from the server, so the panel reflects
                // whatever the server now holds for this student.
                await ClassroomService.Instance.RemoveStudentAsync(Code, s.Uid);
                await LoadAsync();
            }),
        });

        var stack = new VerticalStackLayout { Spacing = 0, Children = { top, bars, remove } };
        return Ui.Panel(stack);
    }

    /// <summary>«دروس 9/59» with a plastic progress bar.</summary>
    private static View Stat(string name, int done, int total, Color plastic)
    {
        // The fraction is clamped to 0..1, and a zero total gives 0. Example: 9 of 59 gives about
        // 0.153, so the filled column takes 0.153 of the star width.
        double frac = total > 0 ? System.Math.Clamp((double)done / total, 0.0, 1.0) : 0;
        var bar = new Grid { HeightRequest = 6 };
        // Each column keeps at least 0.001 star so neither weight is zero. At frac 0 the filled
        // share is 0.001 of 1.001, which is practically invisible.
        bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(System.Math.Max(frac, 0.001), GridUnitType.Star)));
        bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(System.Math.Max(1 - frac, 0.001), GridUnitType.Star)));
        // The track spans both columns, and the colored box added after it sits on top in column 0
        // only.
        var track = new BoxView { Color = Ui.Res("PlateStud"), CornerRadius = 3 };
        bar.Add(track);
        Grid.SetColumnSpan(track, 2);
        bar.Add(new BoxView { Color = plastic, CornerRadius = 3 }, 0, 0);
        return new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Microsoft.Maui.Controls.Label { Text = $"{name} {done}/{total}", FontSize = 11, TextColor = Ui.Res("TextMuted") },
                bar,
            },
        };
    }

    private static string Ago(DateTime? t)
    {
        // A null timestamp means the student has no sync yet.
        if (t is not { } dt) return "لم يتزامن بعد";
        var span = DateTime.Now - dt;
        // The buckets are tested from smallest up. Under 60 minutes reads as active now. Under 24
        // hours shows whole hours, truncated, so 5h40m shows 5. Under 30 days shows whole days.
        // Older times show the date.
        if (span.TotalMinutes < 60) return "نشِط الآن";
        if (span.TotalHours < 24) return $"قبل {(int)span.TotalHours} ساعة";
        if (span.TotalDays < 30) return $"قبل {(int)span.TotalDays} يوم";
        return dt.ToString("yyyy/MM/dd");
    }
}
