using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace MelreVan.Host;

/// <summary>
/// Starts the real app the way a platform head does (UI thread, Essentials, window, handlers,
/// alerts, layout) and plays its screen as text: what is shown, tap, type and back.
/// StartAsync and Settle may be called from any thread; the other members run on the UI thread.
/// </summary>
public sealed class AppHost
{
    const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    const string SheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";

    readonly TaskCompletionSource _quit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly Rect _size;
    Entry? _focused;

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
    /// are created here, as the platform creates them when it shows a tab). It is laid out.</summary>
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
            // A page without a handler queues its alerts until the platform gives it one.
            page.Handler ??= new NullViewHandler(Shell.Handler!.MauiContext!);
#pragma warning disable CS0618 // Layout raises OnSizeAllocated, as the platform's layout pass does
            page.Layout(_size);
#pragma warning restore CS0618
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

    /// <summary>The visible texts of the current page in order: tappable ones in [brackets],
    /// entries in &lt;angle brackets&gt;, a waiting dialog on top.</summary>
    public string Screen()
    {
        var page = CurrentPage;
        var lines = new List<string> { $"== {page.GetType().Name}" + (string.IsNullOrEmpty(page.Title) ? "" : $": {page.Title}") };
        foreach (var item in Items(page))
            lines.Add(item.Target is Entry ? $"<{item.Text}>" : item.Target is null ? item.Text : $"[{item.Text}]");
        if (Dialog is { } d)
        {
            lines.Add($"== {d.Title}");
            if (!string.IsNullOrEmpty(d.Message)) lines.Add(d.Message);
            lines.Add(string.Join("  ", d.Buttons.Select(b => $"[{b}]")));
        }
        return string.Join('\n', lines);
    }

    record Item(string Text, VisualElement? Target);

    /// <summary>Texts and tappable elements under <paramref name="root"/> in visual order.</summary>
    static List<Item> Items(Element root)
    {
        var items = new List<Item>();
        void Walk(Element e)
        {
            if (e is VisualElement { IsVisible: false }) return;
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
        return items;
    }

    // Texts inside a tappable element; nested tappables and entries are listed on their own.
    static void Collect(Element e, List<string> texts, List<Element> inner, bool top, bool hidden = false)
    {
        if (e is VisualElement { IsVisible: false } && !hidden) return;
        if (!top && (Tappable(e) is not null || e is InputView)) { inner.Add(e); return; }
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
            var button = d.Buttons.FirstOrDefault(b => b == text) ?? d.Buttons.FirstOrDefault(b => b.Contains(text));
            if (button is null) return false;
            Answer(button);
            return true;
        }
        var items = Items(CurrentPage).Where(i => i.Target is not null).ToList();
        var item = items.FirstOrDefault(i => i.Text == text) ?? items.FirstOrDefault(i => i.Text.Contains(text));
        switch (item?.Target)
        {
            case null: return false;
            case Entry entry: _focused = entry; return true;
            case IButton button: button.Pressed(); button.Released(); button.Clicked(); return true;
            case View view:
                foreach (var g in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    g.GetType().GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                        .Invoke(g, [view, null]);
                return true;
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
