using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace MelreVan.Host;

/// <summary>
/// Starts the real app the way a platform head does (UI thread, Essentials, window, handlers,
/// alerts, layout, web views) and plays its screen as text: what is shown, and a user's input.
/// StartAsync and Settle may be called from any thread; the other members run on the UI thread.
/// </summary>
public sealed class AppHost
{
    const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    const string SheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";

    readonly TaskCompletionSource _quit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Rect _size;
    Entry? _focused;
    IButton? _held;
    GraphicsView? _touched;
    Lazy<WebViews> _webViews = null!;

    AppHost(UiThread ui, Rect size) { Ui = ui; _size = size; }

    public UiThread Ui { get; }
    public IServiceProvider Services { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    public Shell Shell => (Shell)Window.Page!;
    /// <summary>Completes when the app quits (Application.Quit reaches its handler as "Terminate").</summary>
    public Task Quitting => _quit.Task;
    /// <summary>The alert or action sheet waiting for an answer, if any.</summary>
    public Dialog? Dialog { get; private set; }

    /// <summary>Starts the app on a new UI thread, its data kept in <paramref name="dataDir"/>; the
    /// window is laid out at a phone-landscape size.</summary>
    public static Task<AppHost> StartAsync(string dataDir, double width = 915, double height = 412)
    {
        var ui = new UiThread();
        var host = new AppHost(ui, new Rect(0, 0, width, height));
        // Set before CreateMauiApp: Build() bridges MainThread to the current dispatcher.
        DispatcherProvider.SetCurrent(ui);
        Essentials.Install(dataDir);
        return ui.Run(() => { host.Start(); return Task.FromResult(host); });
    }

    void Start()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        Services = mauiApp.Services;
        var context = new MauiContext(new DialogServices(Services, this));
        _webViews = new(() => new WebViews(Ui, context));
        var app = (Application)Services.GetRequiredService<IApplication>();   // sets Application.Current
        app.Handler = Handler(context, new() { ["Terminate"] = (_, _, _) => _quit.TrySetResult() });
        Window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
        Window.Handler = Handler(context);
        Window.Page!.Handler = new NullViewHandler(context);
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    }

    static NullHandler Handler(IMauiContext context, CommandMapper<IElement, NullHandler>? commands = null)
    {
        var h = new NullHandler(commands ?? new());
        h.SetMauiContext(context);
        return h;
    }

    /// <summary>The page on screen: the top modal page, else the shell's current page (tab pages
    /// are created here, as the platform creates them when it shows a tab). Its views get their
    /// handlers, as a platform gives them when it shows them, and it is laid out.</summary>
    public Page CurrentPage
    {
        get
        {
            var modals = Window.Navigation.ModalStack;
            Page page;
            if (modals.Count > 0) page = modals[^1];
            else
            {
                if (Shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
                    content.GetOrCreateContent();
                page = Shell.CurrentPage;
            }
            // Every view shown gets a handler, as on a platform: a page without one queues its
            // alerts, and layout runs through them.
            var context = Shell.Handler!.MauiContext!;
            foreach (var view in page.GetVisualTreeDescendants().OfType<VisualElement>())
                view.Handler ??= view is HybridWebView web ? _webViews.Value.HandlerOf(web) : new NullViewHandler(context);
#pragma warning disable CS0618 // Layout raises OnSizeAllocated, as the platform's layout pass does
            page.Layout(_size);
#pragma warning restore CS0618
            ((IView)page).Measure(_size.Width, _size.Height);
            ((IView)page).Arrange(_size);
            return page;
        }
    }

    /// <summary>Waits (from any thread) until the taps and events the app started have finished,
    /// a dialog waits for an answer, or <paramref name="max"/> has passed.</summary>
    public async Task Settle(TimeSpan max)
    {
        var end = DateTime.UtcNow + max;
        await Task.Delay(100);
        while (Ui.Busy && Dialog is null && DateTime.UtcNow < end)
            await Task.Delay(50);
    }

    // ── the screen as text ──

    /// <summary>The visible texts of the current page in order: tappable ones in [brackets], with
    /// their state for switches, sliders and pickers, entries in &lt;angle brackets&gt;, drawn views
    /// in {braces} with their size, web views' addresses, a waiting dialog on top.</summary>
    public string Screen()
    {
        var page = CurrentPage;
        var lines = new List<string> { $"== {page.GetType().Name}" + (string.IsNullOrEmpty(page.Title) ? "" : $": {page.Title}") };
        foreach (var item in Items(page))
            lines.Add(item.Target switch
            {
                Entry => $"<{item.Text}>",
                null => item.Text,
                GraphicsView g => $"{{{item.Text} {g.Width:0}×{g.Height:0}}}",
                Switch s => $"[{item.Text}: {(s.IsToggled ? "on" : "off")}]",
                Slider s => $"[{item.Text}: {s.Value:0.##} ({s.Minimum:0.##}–{s.Maximum:0.##})]",
                Picker p => $"[{item.Text}: {(p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "—")}]",
                _ => $"[{item.Text}]",
            });
        if (Dialog is { } d)
        {
            lines.Add($"== {d.Title}");
            if (!string.IsNullOrEmpty(d.Message)) lines.Add(d.Message);
            lines.Add(string.Join("  ", d.Buttons.Select(b => $"[{b}]")));
        }
        return string.Join('\n', lines);
    }

    record Item(string Text, VisualElement? Target);

    /// <summary>A drawn view is listed when it takes touches: its StartInteraction has a handler.</summary>
    static readonly System.Reflection.FieldInfo Touched = typeof(GraphicsView).GetField(
        nameof(GraphicsView.StartInteraction), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    /// <summary>Texts and tappable elements under <paramref name="root"/> in visual order.</summary>
    static List<Item> Items(Element root)
    {
        var items = new List<Item>();
        var counts = new Dictionary<string, int>();
        // Controls without a text go by their kind and number: switch1, slider2, picker1 (and its
        // title); drawn views by their drawable: HubFace, Arena (a repeat is numbered below).
        string Name(string kind) => kind + (counts[kind] = counts.GetValueOrDefault(kind) + 1);
        void Walk(Element e)
        {
            if (e is VisualElement { IsVisible: false }) return;
            switch (e)
            {
                case Switch s: items.Add(new(Name("switch"), s)); return;
                case Slider s: items.Add(new(Name("slider"), s)); return;
                case Picker p: items.Add(new(Name("picker") + (string.IsNullOrEmpty(p.Title) ? "" : " " + p.Title), p)); return;
                case GraphicsView { Drawable: { } d, InputTransparent: false } g when Touched.GetValue(g) is not null:
                    items.Add(new(d.GetType().Name.Replace("Drawable", ""), g)); return;
                case HybridWebView { Handler: WebViewHandler h }: items.Add(new("web: " + h.Address, null)); return;
            }
            if (e is Entry or Editor && e is InputView input)
            {
                items.Add(new(string.IsNullOrEmpty(input.Text) ? input.Placeholder ?? "" : input.Text, (VisualElement)e));
                return;
            }
            if (Tappable(e) is { } tap)
            {
                var texts = new List<string>();
                var inner = new List<Element>();
                Collect(e, texts, inner, top: true);
                // An icon-only button (its caption hidden, as on a narrow screen) goes by its caption.
                if (texts.Count == 0) Collect(e, texts, [], top: true, hidden: true);
                // An unlabelled one (a colour chip, an icon) by its tooltip, as a mouse shows it.
                if (texts.Count == 0 && ToolTipProperties.GetText(e) is string tip) texts.Add(tip);
                items.Add(new(string.Join(" ", texts), tap));
                foreach (var child in inner) Walk(child);
                return;
            }
            if (TextOf(e) is { } t) items.Add(new(t, null));
            foreach (var child in Children(e)) Walk(child);
        }
        Walk(root);
        // A control whose text repeats an earlier one's, or is empty, goes by its number among the
        // controls showing that text: «2×4 #2», «#1».
        var shown = new Dictionary<string, int>();
        for (var i = 0; i < items.Count; i++)
            if (items[i] is { Target: not null, Text: var text } && (shown[text] = shown.GetValueOrDefault(text) + 1) is var n && (n > 1 || text == ""))
                items[i] = items[i] with { Text = $"{text} #{n}".TrimStart() };
        return items;
    }

    // Texts inside a tappable element; nested tappables and entries are listed on their own.
    static void Collect(Element e, List<string> texts, List<Element> inner, bool top, bool hidden = false)
    {
        if (e is VisualElement { IsVisible: false } && !hidden) return;
        if (!top && (Tappable(e) is not null || e is InputView or Switch or Slider or Picker)) { inner.Add(e); return; }
        if (TextOf(e) is { } t) texts.Add(t);
        foreach (var child in Children(e)) Collect(child, texts, inner, false, hidden);
    }

    static IEnumerable<Element> Children(Element e)
        => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>();

    static VisualElement? Tappable(Element e) => e switch
    {
        Button or ImageButton => (VisualElement)e,
        View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() => v,
        _ => null,
    };

    static string? TextOf(Element e)
    {
        string? text = e switch
        {
            Label l => l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text,
            Button b => b.Text,
            _ => null,
        };
        // Icon-font glyphs (private use area) have no readable text.
        text = text is null ? null : new string(text.Where(c => c < '\uE000' || c > '\uF8FF').ToArray()).Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    // ── input ──

    /// <summary>Taps the element showing <paramref name="text"/> (exact match first, else the
    /// first containing it); a waiting dialog takes the tap first. False if nothing shows it.</summary>
    public bool Tap(string text)
    {
        if (Dialog is { } d)
        {
            var button = Match(d.Buttons, b => b, text);
            if (button is null) return false;
            Answer(button);
            return true;
        }
        switch (Find(text))
        {
            case null: return false;
            case Entry entry: _focused = entry; return true;
            case IButton button: button.Pressed(); button.Released(); button.Clicked(); return true;
            case Switch s: s.IsToggled = !s.IsToggled; return true;
            case Picker picker: _ = Choose(picker); return true;
            case View view:
                foreach (var g in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    g.GetType().GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                        .Invoke(g, [view, null]);
                return true;
            default: return false;
        }
    }

    /// <summary>The element on screen showing <paramref name="text"/>.</summary>
    VisualElement? Find(string text)
        => Match(Items(CurrentPage).Where(i => i.Target is not null).ToList(), i => i.Text, text)?.Target;

    /// <summary>What shows <paramref name="text"/>: exact match first, else the first containing it.</summary>
    static T? Match<T>(IReadOnlyList<T> shown, Func<T, string> textOf, string text) where T : class
        => shown.FirstOrDefault(x => textOf(x) == text) ?? shown.FirstOrDefault(x => textOf(x).Contains(text));

    /// <summary>A tapped picker offers its items as a choice, as a phone does.</summary>
    async Task Choose(Picker picker)
    {
        var pick = await Show(new Dialog(picker.Title, null, null, null, picker.Items));
        if (pick is not null) picker.SelectedIndex = picker.Items.IndexOf(pick);
    }

    /// <summary>Presses the button showing <paramref name="text"/> and holds it (one finger: a
    /// button still held is released first).</summary>
    public bool Press(string text)
    {
        if (Find(text) is not IButton button) return false;
        Release();
        (_held = button).Pressed();
        return true;
    }

    /// <summary>Lets go of the held button: Released, then Clicked.</summary>
    public bool Release()
    {
        if (_held is not { } button) return false;
        _held = null;
        button.Released();
        button.Clicked();
        return true;
    }

    /// <summary>Moves the slider <paramref name="name"/> to <paramref name="value"/>.</summary>
    public bool Set(string name, double value)
    {
        if (Find(name) is not Slider slider) return false;
        slider.Value = value;
        return true;
    }

    /// <summary>A finger down on the drawn view <paramref name="name"/>, at <paramref name="at"/> in
    /// its coordinates. The view is drawn at its laid-out size first, as a platform draws before a
    /// user can touch: a drawable's hit test uses the scale of its last Draw.</summary>
    public bool Down(string name, PointF at)
    {
        if (Find(name) is not GraphicsView { Drawable: { } drawable } view) return false;
        var bounds = new RectF(0, 0, (float)view.Width, (float)view.Height);
        using (var canvas = new PictureCanvas(0, 0, bounds.Width, bounds.Height))
            drawable.Draw(canvas, bounds);
        ((IGraphicsView)(_touched = view)).StartInteraction([at]);
        return true;
    }

    /// <summary>The finger moves to <paramref name="to"/>.</summary>
    public bool Move(PointF to)
    {
        if (_touched is null) return false;
        ((IGraphicsView)_touched).DragInteraction([to]);
        return true;
    }

    /// <summary>The finger lifts at <paramref name="at"/>.</summary>
    public bool Up(PointF at)
    {
        if (_touched is not { } view) return false;
        _touched = null;
        ((IGraphicsView)view).EndInteraction([at], new RectF(0, 0, (float)view.Width, (float)view.Height).Contains(at));
        return true;
    }

    /// <summary>Runs one command line of the user's (see README); false if it could not.</summary>
    public async Task<bool> Command(string line)
    {
        var (cmd, arg) = line.Trim().Split(' ', 2) switch { [var c, var a] => (c, a.Trim()), var c => (c[0], "") };
        var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Name(int numbers) => string.Join(' ', words[..^numbers]);
        float? Number(int fromEnd) => words.Length >= fromEnd && float.TryParse(words[^fromEnd], CultureInfo.InvariantCulture, out var v) ? v : null;
        PointF? Point() => Number(2) is { } x && Number(1) is { } y ? new PointF(x, y) : null;
        switch (cmd)
        {
            case "": return true;
            case "tap": return Tap(arg);
            case "type": return Type(arg);
            case "press": return Press(arg);
            case "release": return Release();
            case "set": return Number(1) is { } value && words.Length > 1 && Set(Name(1), value);
            case "down": return Point() is { } at && words.Length > 2 && Down(Name(2), at);
            case "move": return Point() is { } to && Move(to);
            case "up": return Point() is { } up && Up(up);
            case "back": await Back(); return true;
            default: return false;
        }
    }

    /// <summary>Types into the focused entry, else the first empty one, else the first.</summary>
    public bool Type(string text)
    {
        var entries = Items(CurrentPage).Select(i => i.Target).OfType<InputView>().ToList();
        var entry = entries.FirstOrDefault(e => e == _focused)
                    ?? entries.FirstOrDefault(e => string.IsNullOrEmpty(e.Text)) ?? entries.FirstOrDefault();
        if (entry is null) return false;
        entry.Text = text;
        return true;
    }

    /// <summary>The back button: cancels a dialog, else asks the top page, then pops.</summary>
    public async Task Back()
    {
        if (Dialog is { } d) { Answer(d.Cancel); return; }
        var modals = Window.Navigation.ModalStack;
        if (modals.Count > 0)
        {
            if (!modals[^1].SendBackButtonPressed()) await Window.Navigation.PopModalAsync();
        }
        else Shell.SendBackButtonPressed();
    }

    void Answer(string? button)
    {
        var d = Dialog!;
        Dialog = null;
        d.Answer.SetResult(button);
    }

    // ── dialogs: MAUI asks the window's services for these delegates ──

    sealed class DialogServices(IServiceProvider services, AppHost host) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);
        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
            => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
        public object? GetKeyedService(Type serviceType, object? serviceKey)
        {
            return serviceKey switch
            {
                AlertKey => new Func<Page, AlertArguments, Task<bool>>(async (_, a) => await host.Show(new Dialog(a.Title, a.Message, a.Accept, a.Cancel, null)) == a.Accept),
                SheetKey => new Func<Page, ActionSheetArguments, Task<string?>>((_, a) => host.Show(new Dialog(a.Title, null, a.Destruction, a.Cancel, a.Buttons))),
                _ => (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
            };
        }
    }

    Task<string?> Show(Dialog dialog)
    {
        Dialog = dialog;
        return dialog.Answer.Task;
    }

    sealed class NullHandler(CommandMapper commands) : ElementHandler<IElement, object>(new PropertyMapper<IElement, NullHandler>(), commands)
    {
        protected override object CreatePlatformElement() => new();
    }

    sealed class NullViewHandler : ViewHandler<IView, object>
    {
        public NullViewHandler(IMauiContext context) : base(new PropertyMapper<IView, NullViewHandler>()) => SetMauiContext(context);
        protected override object CreatePlatformView() => new();

        // The platform's part of layout: a layout measures and arranges its children; any view
        // takes its requested size and its margin. Texts measure nothing here.
        public override Size GetDesiredSize(double widthConstraint, double heightConstraint)
        {
            var view = VirtualView;
            var margin = view.Margin;
            var size = view is ICrossPlatformLayout layout
                ? layout.CrossPlatformMeasure(widthConstraint - margin.HorizontalThickness, heightConstraint - margin.VerticalThickness)
                : Size.Zero;
            return new Size((Microsoft.Maui.Primitives.Dimension.IsExplicitSet(view.Width) ? view.Width : size.Width) + margin.HorizontalThickness,
                            (Microsoft.Maui.Primitives.Dimension.IsExplicitSet(view.Height) ? view.Height : size.Height) + margin.VerticalThickness);
        }

        public override void PlatformArrange(Rect frame)
        {
            if (VirtualView is ICrossPlatformLayout layout) layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
        }
    }
}

/// <summary>An alert or action sheet the app is waiting on.</summary>
public sealed class Dialog(string? title, string? message, string? accept, string? cancel, IEnumerable<string>? buttons)
{
    public string? Title => title;
    public string? Message => message;
    public string? Cancel => cancel;
    /// <summary>Every button, in the order a sheet lists them, the cancel button last.</summary>
    public IReadOnlyList<string> Buttons { get; } =
        new[] { accept }.Concat(buttons ?? []).Append(cancel).OfType<string>().ToList();
    internal TaskCompletionSource<string?> Answer { get; } = new();
}
