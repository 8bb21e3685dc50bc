/*
 * Builds a two-card page: a student card and a teacher card, stacked in one scroll view. The
 * student card shows either a join form (class code plus name) or, once joined, the class name, a
 * progress snapshot and buttons for the class ranking and for leaving. The teacher card either
 * asks for a teacher code or, once activated, lets the teacher create classes and lists them with
 * their join codes. All class state is read from ClassroomService.Instance, and the whole body is
 * rebuilt by Build whenever that state may have changed. Button actions pass through Run, which
 * allows one operation at a time, and Say reports each result in one shared green or red banner.
 */
using Microsoft.Maui.Controls.Shapes;
using MelreVan.Canvas;
using MelreVan.Services;

namespace MelreVan.Views;

/// <summary>
/// الفصل والمعلّم. يستطيع الطالب أن ينضمّ إلى فصل بكود معلّمه واسمه، فيرى
/// ملخّص تقدّمه ويبقى حرّاً في مغادرة الفصل في أي وقت. وفوق ذلك يوجد مسار
/// المعلّم: يُفعّل بكود المعلّم ثم يُنشئ فصوله ويفتح لوحة كل فصل.
/// </summary>
public sealed class ClassroomPage : ContentPage
{
    /// <summary>
    /// The body is cleared and refilled by Build on every rebuild. Its width is capped at 640 so
    /// the cards keep a readable width on wide screens.
    /// </summary>
    private readonly VerticalStackLayout _body = new()
    {
        Spacing = 14,
        MaximumWidthRequest = 640,
        Padding = new(18, 16, 18, 30),
    };

    /// <summary>
    /// The same spinner instance is re-inserted by each Build, so a rebuild during a running
    /// operation keeps it visible.
    /// </summary>
    private readonly ActivityIndicator _busy = new()
    {
        IsVisible = false,
        Color = LegoPalette.Yellow,
        HeightRequest = 28,
    };

    private readonly Label _statusText = new()
    {
        FontSize = 14,
        TextColor = Colors.White,
        HorizontalTextAlignment = TextAlignment.Center,
        LineBreakMode = LineBreakMode.WordWrap,
    };

    /// <summary>
    /// The status banner wraps _statusText and is created once in the constructor. It is hidden on
    /// each appearance and at the start of each Run, and only Say shows it again.
    /// </summary>
    private readonly Border _status;

    /// <summary>
    /// Reentrancy flag for Run. While it is true, any further Run call returns at once without
    /// starting its work.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Holds every Entry that Field created since the last Build, so Run can take focus off them.
    /// Build empties it because the old entries leave the page.
    /// </summary>
    private readonly List<Entry> _entries = new();

    private static ClassroomService Cls => ClassroomService.Instance;

    public ClassroomPage()
    {
        _status = new()
        {
            IsVisible = false,
            StrokeThickness = 0,
            Padding = new(14, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = _statusText,
        };

        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Ui.Res("Plate");
        Shell.SetNavBarIsVisible(this, false);

        var root = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        // The baseplate spans both grid rows and is added first, so it draws behind the header and
        // body. InputTransparent lets touches pass through to the controls above it.
        var baseplate = new GraphicsView
        {
            Drawable = new BaseplateDrawable(),
            InputTransparent = true,
        };
        root.Add(baseplate);
        Grid.SetRowSpan(baseplate, 2);
        root.Add(Ui.Header("فصلي", "الفصل والمعلّم",
            Ui.Brick("رجوع", "", Ui.Res("Ink"), Colors.White,
                () => Shell.Current.GoToAsync(".."), 40, 15), out _), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
    }

    /// <summary>
    /// Builds at once from the cached service state so the page is filled straight away. It then
    /// checks the teacher account and the student membership remotely and builds again after each
    /// check.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // تبقى هذه الصفحة عمودية.
        Remote.Services.ScreenMode.Portrait(this);
        _status.IsVisible = false;
        Build();
        if (Cls.IsTeacher)
        {
            // يُتحقّق من حساب المعلّم عند كل ظهور للصفحة.
            var ok = await Cls.RestoreMyClassesAsync();
            // The rebuild runs even when the check fails, so the teacher card shows whatever state
            // the service now holds.
            Build();
            if (!ok) Say("كود المعلّم موقوف أو انتهت صلاحيته. تواصل مع BrightGear.", false);
        }
        // The membership check only runs when a class code is stored. ClassWasDeleted then picks
        // which of the two messages explains why the student is no longer in the class.
        if (Cls.JoinedCode != null && await Cls.StillMemberAsync() == false)
        {
            Build();
            Say(Cls.ClassWasDeleted
                ? "حذف المعلّم الفصل. اطلب منه كود الفصل الجديد."
                : "أخرجك المعلّم من الفصل. يمكنك الانضمام من جديد بالكود.", false);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Releases the portrait lock taken in OnAppearing.
        Remote.Services.ScreenMode.Release(this);
    }

    /// <summary>
    /// Children are added in a fixed order: student card, spinner, status banner, teacher card, so
    /// messages appear between the two cards. _entries is cleared first because the card builders
    /// call Field, which registers new entries.
    /// </summary>
    private void Build()
    {
        _entries.Clear();
        _body.Children.Clear();
        _body.Children.Add(StudentCard());
        _body.Children.Add(_busy);
        _body.Children.Add(_status);
        _body.Children.Add(TeacherCard());
    }

    private void Say(string text, bool ok)
    {
        _statusText.Text = text;
        _status.BackgroundColor = Ui.Res(ok ? "Green" : "Red");
        _status.IsVisible = true;
    }

    /// <summary>
    /// _working is set before the first await, so a second tap while the keyboard is hiding is also
    /// refused. The focused entries are copied with ToList before awaiting. A failure to hide the
    /// keyboard is ignored so that Unfocus still runs. The finally block resets the spinner and the
    /// flag even when work throws, and the exception still reaches the caller.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        if (_working) return;
        _working = true;
        foreach (var e in _entries.Where(e => e.IsFocused).ToList())
        {
            try { await e.HideSoftInputAsync(CancellationToken.None); }
            catch { }
            e.Unfocus();
        }
        _busy.IsVisible = _busy.IsRunning = true;
        _status.IsVisible = false;
        try { await work(); }
        finally
        {
            _busy.IsVisible = _busy.IsRunning = false;
            _working = false;
        }
    }

    // ----- بطاقة الطالب: الانضمام أو الحالة الحاضرة -----

    private View StudentCard()
    {
        var ink = Ui.Res("Ink");
        var panel = new VerticalStackLayout { Spacing = 10 };
        panel.Children.Add(new Label { Text = "أنا طالب", FontSize = 12, TextColor = ink, Opacity = 0.8 });

        // A stored class code selects the member view. Without one, the method falls through to
        // the join form below.
        var code = Cls.JoinedCode;
        if (code != null)
        {
            panel.Children.Add(new Label
            {
                Text = Cls.JoinedClassName, FontFamily = "TajawalBold", FontSize = 26, TextColor = ink,
            });
            panel.Children.Add(new Label
            {
                Text = $"باسم «{Cls.StudentName}» · كود الفصل {code}",
                FontSize = 13, TextColor = ink,
            });
            // The snapshot is taken at build time, so points, level and award count stay as shown
            // until the next Build.
            var snap = ProgressService.Snapshot();
            panel.Children.Add(new Label
            {
                Text = $"{snap.Points} نقطة · {snap.Level.Name} · {snap.Earned.Count} جائزة — يراها معلّمك",
                FontSize = 13, TextColor = ink,
            });
            var row = new Grid
            {
                ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) },
                ColumnSpacing = 10,
                Margin = new(0, 6, 0, 0),
            };
            row.Add(Ui.Brick("ترتيب الفصل", "\uF091", ink, Colors.White, () => Shell.Current.GoToAsync("rank"), 44, 15), 0, 0);
            row.Add(Ui.Brick("مغادرة الفصل", "", Colors.Black.WithAlpha(0.2f), ink, LeaveAsync, 44, 15), 1, 0);
            panel.Children.Add(row);
            return ProgressPage.BrickCard(panel, Ui.Res("Azure"));
        }

        panel.Children.Add(new Label
        {
            Text = "انضم إلى فصلك", FontFamily = "TajawalBold", FontSize = 24, TextColor = ink,
        });
        panel.Children.Add(new Label
        {
            Text = "اكتب الكود الذي أعطاك إياه المعلّم واسمك، فيرى معلّمك تقدّمك ونقاطك.",
            FontSize = 13, TextColor = ink, LineBreakMode = LineBreakMode.WordWrap,
        });
        // Field returns the Border wrapper, so its Content is cast back to Entry to read or set
        // text. The name box is prefilled with the last name stored by the service.
        var codeEntry = Field("كود الفصل (6 خانات)", ltr: true, upper: true);
        var nameEntry = Field("اسمك");
        ((Entry)nameEntry.Content).Text = Cls.StudentName;
        panel.Children.Add(codeEntry);
        panel.Children.Add(nameEntry);
        // Both texts are read at tap time, and a null text becomes an empty string before it
        // reaches JoinAsync.
        panel.Children.Add(Ui.Brick("انضمام", "\uF2F6", ink, Colors.White,
            () => JoinAsync(((Entry)codeEntry.Content).Text ?? "",
                            ((Entry)nameEntry.Content).Text ?? ""), 48, 16));
        return ProgressPage.BrickCard(panel, Ui.Res("Azure"));
    }

    private async Task JoinAsync(string code, string name)
    {
        // Both values start as Failed and empty. If Run refuses the work they stay unchanged, and
        // the empty msg is what the check below relies on.
        var result = ClassroomService.JoinResult.Failed;
        var msg = "";
        await Run(async () => (result, msg) = await Cls.JoinClassAsync(code, name));
        if (msg.Length == 0) return;   // Run skipped the work: another action is still running

        // الاسم محجوز في هذا الفصل: إنه أنت إن عدت، أو طالب آخر يحمل الاسم
        // نفسه — في هذه الحالة يكتب اسمه الكامل ليتميّز.
        if (result == ClassroomService.JoinResult.NameTaken)
        {
            // Choosing "no" only shows a hint and keeps the form, so the student can edit the
            // name. Choosing "yes" repeats the join with reclaim: true, which overwrites result
            // and msg. If that second Run is refused, result stays NameTaken and the first message
            // is shown again in red.
            if (!await DisplayAlert("هل هذا أنت؟",
                    msg + "\n\nإن كنت أنت (أعدت تثبيت التطبيق أو غيّرت جهازك) تعود إلى مكانك ويرجع تقدّمك."
                        + " وإن كان زميلاً آخر يحمل اسمك، فاكتب اسمك الكامل ليميّزك المعلّم.",
                    "نعم، هذا أنا", "لا، سأغيّر اسمي"))
            {
                Say("أضف اسم العائلة أو حرفاً يميّزك، ثم اضغط «انضمام».", false);
                return;
            }
            await Run(async () => (result, msg) = await Cls.JoinClassAsync(code, name, reclaim: true));
        }

        // Only Joined rebuilds into the member view. Any other result leaves the form, with the
        // text the student typed, in place.
        var ok = result == ClassroomService.JoinResult.Joined;
        if (ok) Build();
        Say(msg, ok);
    }

    private async Task LeaveAsync()
    {
        if (!await DisplayAlert("مغادرة الفصل",
                $"تغادر «{Cls.JoinedClassName}»؟ سيُحذف تقدّمك من لوحة المعلّم.", "مغادرة", "إلغاء"))
            return;
        // Build runs inside the work, after LeaveClassAsync, so the card switches to the join form
        // before the green message appears.
        await Run(async () => { await Cls.LeaveClassAsync(); Build(); Say("غادرت الفصل", true); });
    }

    // ----- بطاقة المعلّم -----

    private View TeacherCard()
    {
        var panel = new VerticalStackLayout { Spacing = 10 };
        var head = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
        };
        var headTitle = new HorizontalStackLayout { Spacing = 8 };
        headTitle.Children.Add(new Label
        {
            Text = "\uF51C", FontFamily = "FA", FontSize = 18,
            TextColor = LegoPalette.Yellow,
            VerticalOptions = LayoutOptions.Center,
        });
        headTitle.Children.Add(Ui.Text("أنا معلّم", 18, bold: true));
        head.Add(headTitle);
        panel.Children.Add(head);

        // Without an activated account the method returns the activation form early, and the
        // header's second column stays empty.
        if (!Cls.IsTeacher)
        {
            panel.Children.Add(Ui.Text("فعّل حساب المعلّم بالكود الذي يصلك من BrightGear،"
                + " ثم أنشئ فصولك وتابع طلابك.", 13, Ui.Res("TextMuted")));
            var code = Field("كود المعلّم", ltr: true, upper: true);
            panel.Children.Add(code);
            panel.Children.Add(Ui.Brick("تفعيل حساب المعلّم", "\uF084", LegoPalette.Yellow, Ui.Res("Ink"),
                () => Run(async () =>
                {
                    // The code text is read when the button is tapped. Only a successful
                    // activation rebuilds, which replaces this form with the class tools.
                    var (ok, msg) = await Cls.ActivateTeacherAsync(((Entry)((Border)code).Content).Text ?? "");
                    if (ok) Build();
                    Say(msg, ok);
                }), 46, 15));
            return Ui.Panel(panel);
        }

        // حالة المعلّم نفسه تكون في ترويسة البطاقة، ولا تتكرّر في جسمها.
        head.Add(new Label
        {
            Text = "حساب معلّم مفعّل", FontSize = 12, TextColor = Ui.Res("Azure"),
            VerticalOptions = LayoutOptions.Center,
        }, 1, 0);

        var name = Field("اسم الفصل الجديد (مثلاً: الصف الخامس أ)");
        panel.Children.Add(name);
        panel.Children.Add(Ui.Brick("إنشاء فصل", "\uF067", LegoPalette.Yellow, Ui.Res("Ink"),
            () => Run(async () =>
            {
                // On success Build adds the new class to the list below, and the message shows the
                // code the service returned for it.
                var (ok, msg, code) = await Cls.CreateClassAsync(((Entry)name.Content).Text ?? "");
                if (ok) Build();
                Say(ok ? $"{msg} — كوده {code}. أعطه لطلابك." : msg, ok);
            }), 46, 15));

        var classes = Cls.MyClasses;
        // An empty list shows a muted "no classes yet" line. Otherwise it shows a bold heading
        // followed by one row per class.
        panel.Children.Add(Ui.Text(classes.Count == 0 ? "لا توجد فصول بعد." : "فصولي",
            15, classes.Count == 0 ? Ui.Res("TextMuted") : null, classes.Count > 0));

        foreach (var c in classes)
            panel.Children.Add(ClassRow(c));

        return Ui.Panel(panel);
    }

    private View ClassRow(MyClass c)
    {
        // Column 0 holds the class name and its caption and takes the spare width. Columns 1 and 2
        // size to the code label and the open button.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new(GridLength.Star),
                new(GridLength.Auto),
                new(GridLength.Auto),
            },
            ColumnSpacing = 10,
            Padding = new(12, 10),
        };
        row.Add(new VerticalStackLayout
        {
            Spacing = 2, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = c.Name, FontFamily = "TajawalBold", FontSize = 16, TextColor = Ui.Res("TextOnPlate") },
                new Label { Text = "كود الانضمام", FontSize = 11, TextColor = Ui.Res("TextMuted") },
            },
        }, 0, 0);
        var codeLabel = new Label
        {
            // خط Mono واتجاه من اليسار إلى اليمين حتى تتساوى مسافات الخانات
            // ويُعرض الكود كاملاً؛ النقر ينسخه.
            Text = c.Code, FontFamily = "Mono", FontSize = 20, TextColor = LegoPalette.Yellow,
            VerticalOptions = LayoutOptions.Center,
            FlowDirection = FlowDirection.LeftToRight,
        };
        // Each row's lambda captures its own c, so a tap copies that row's code and confirms it in
        // the shared banner.
        codeLabel.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                await Clipboard.Default.SetTextAsync(c.Code);
                Say($"نُسخ الكود {c.Code}", true);
            }),
        });
        row.Add(codeLabel, 1, 0);

        // فتح لوحة الفصل.
        row.Add(Ui.Brick("", "\uF06E", Ui.Res("Azure"), Ui.Res("Ink"), () =>
        {
            // The class is handed to the dashboard through static properties rather than route
            // parameters, so both must be set before GoToAsync starts.
            ClassDashboardPage.Code = c.Code;
            ClassDashboardPage.ClassName = c.Name;
            return Shell.Current.GoToAsync("classdash");
        }, 40, 15), 2, 0);

        return new Border
        {
            StrokeThickness = 0,
            BackgroundColor = Ui.Res("Plate"),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = row,
        };
    }

    // ----- عناصر مشتركة -----

    /// <summary>
    /// صندوق إدخال أبيض بزوايا مستديرة. مع upper يُحوَّل النص إلى أحرف كبيرة.
    /// </summary>
    private Border Field(string placeholder, bool ltr = false, bool upper = false)
    {
        var e = new Entry
        {
            Placeholder = placeholder,
            PlaceholderColor = Ui.Res("LightGray"),
            TextColor = Ui.Res("Ink"),
            FontSize = 17, FontFamily = "TajawalBold",
            HeightRequest = 50,
            BackgroundColor = Colors.White,
            FlowDirection = ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
            HorizontalTextAlignment = ltr ? TextAlignment.Center : TextAlignment.Start,
            Keyboard = upper ? Keyboard.Create(KeyboardFlags.CapitalizeCharacter) : Keyboard.Text,
        };
        // Registering the entry lets Run take focus off it before any work starts.
        _entries.Add(e);
        // Setting e.Text raises TextChanged again, but the new value is already upper case, so the
        // check stops the loop. For example, typing "ab12" is rewritten to "AB12", and the second
        // event changes nothing.
        if (upper) e.TextChanged += (_, a) =>
        {
            if (a.NewTextValue is { } v && v != v.ToUpperInvariant())
                e.Text = v.ToUpperInvariant();
        };
        return new Border
        {
            StrokeThickness = 0,
            BackgroundColor = Colors.White,
            Padding = new(12, 0),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = e,
        };
    }
}
