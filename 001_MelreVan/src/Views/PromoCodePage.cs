/*
 * Collects a promo code, sends it to the subscription service and shows the returned message under
 * the field. The code can be submitted from the keyboard's Done key or the activate brick, and
 * both go through ActivateAsync. On success the page waits briefly, then removes itself from the
 * modal stack through CloseAsync, which the close brick also calls. The _closing flag is shared
 * state that keeps these two close paths from running at the same time.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using MelreVan.Canvas;
using MelreVan.Remote.Services;
using MelreVan.Subscription;

namespace MelreVan.Views;

/// <summary>
/// Promo code screen: hands the entered code to the subscription service and closes on success.
/// </summary>
public sealed class PromoCodePage : ContentPage
{
    private readonly Entry _code;
    private readonly Label _status;
    private readonly ActivityIndicator _busy;
    private readonly Border _activate;
    /// <summary>
    /// Set while CloseAsync is awaiting a pop, so a second close request that arrives meanwhile
    /// returns at once.
    /// </summary>
    private bool _closing;

    public PromoCodePage()
    {
        FlowDirection = FlowDirection.RightToLeft;
        BackgroundColor = Ui.Res("Plate");
        Shell.SetNavBarIsVisible(this, false);

        // The entry switches back to left-to-right so the Latin code reads normally inside the
        // right-to-left page.
        _code = new Entry
        {
            Placeholder = "4MY-XXXX-XXXX",
            PlaceholderColor = Ui.Res("TextMuted"),
            TextColor = Ui.Res("Ink"),
            FontSize = 20,
            FontFamily = "TajawalBold",
            HorizontalTextAlignment = TextAlignment.Center,
            HeightRequest = 54,
            FlowDirection = FlowDirection.LeftToRight,
            Keyboard = Keyboard.Text,
            ReturnType = ReturnType.Done,
            BackgroundColor = Colors.White,
        };
        // The Done key runs the same activation path as the activate brick.
        _code.Completed += async (_, _) => await ActivateAsync();

        _activate = Ui.Brick("تفعيل الكود", "\uF084", LegoPalette.Yellow, Ui.Res("Ink"), ActivateAsync, 52, 17);
        _status = Ui.Text("", 13, null, bold: true);
        _status.HorizontalTextAlignment = TextAlignment.Center;
        _status.IsVisible = false;

        _busy = new ActivityIndicator { Color = Ui.Res("Yellow"), IsVisible = false, HeightRequest = 28 };
        var header = Ui.Header("كود تفعيل", "افتح اشتراكك بكود من المعلّم أو المدرسة",
            Ui.Brick("إغلاق", "\uF00D", Ui.Res("Ink"), Colors.White, CloseAsync, 40, 15), out _);
        var intro = Ui.Text("أدخل كود التفعيل الخاص بك للحصول على اشتراك أساسي أو متقدم لمدة محددة.", 14, Ui.Res("TextMuted"), false);
        intro.HorizontalTextAlignment = TextAlignment.Center;
        var note = Ui.Text("الكودات للاستخدام مرة واحدة. كل كود صالح لمدة محددة من تاريخ التفعيل.", 11, Ui.Res("TextMuted"), false);
        note.HorizontalTextAlignment = TextAlignment.Center;
        var inner = new VerticalStackLayout
        {
            Padding = new Thickness(24, 30),
            Spacing = 16,
            MaximumWidthRequest = 520,
            VerticalOptions = LayoutOptions.Center,
            Children = { intro, new Border { StrokeThickness = 0, BackgroundColor = Colors.White, Padding = new Thickness(12, 0), StrokeShape = new RoundRectangle { CornerRadius = 6 }, Content = _code }, _busy, _status, _activate, note },
        };
        var page = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        // The baseplate drawing spans both rows behind the header and content and ignores input,
        // so taps reach the controls on top.
        var plate = new Microsoft.Maui.Controls.GraphicsView { Drawable = new MelreVan.Canvas.BaseplateDrawable(), InputTransparent = true };
        page.Add(plate);
        Grid.SetRowSpan(plate, 2);

        page.Add(header, 0, 0);
        page.Add(new ScrollView { Content = inner }, 0, 1);
        Content = page;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Portrait is requested on appearing and released on disappearing, so the two calls stay
        // paired for each visit to the page.
        ScreenMode.Portrait(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ScreenMode.Release(this);
    }

    private async Task ActivateAsync()
    {
        // Null text counts as empty, and a code made only of spaces is rejected before any service
        // call.
        var raw = _code.Text?.Trim() ?? "";
        if (raw.Length == 0) { Show("الرجاء إدخال الكود", false); return; }

        // The activate brick is disabled and the old status hidden while the request is pending.
        _busy.IsVisible = _busy.IsRunning = true;
        _activate.IsEnabled = false;
        _status.IsVisible = false;

        var (ok, msg) = await SubscriptionService.Instance.ApplyPromoCodeAsync(raw);
        _busy.IsVisible = _busy.IsRunning = false;
        _activate.IsEnabled = true;
        Show(msg, ok);
        if (ok)
        {
            // The 1.5-second pause leaves the success message readable before the page closes.
            await Task.Delay(1500);
            await CloseAsync();
        }
    }

    private void Show(string msg, bool ok)
    {
        _status.Text = msg;
        // Success messages are white and errors use the Yellow resource.
        _status.TextColor = ok ? Colors.White : Ui.Res("Yellow");
        _status.IsVisible = true;
    }

    private async Task CloseAsync()
    {
        if (_closing) return;
        _closing = true;
        try
        {
            var modals = Navigation.ModalStack;
            // The page pops only when it is the top modal, so a stale close never removes some
            // other page.
            if (modals.Count > 0 && ReferenceEquals(modals[^1], this))
                await Navigation.PopModalAsync();
        }
        catch (InvalidOperationException)
        {
            // Modal already removed (e.g. double pop).
        }
        finally
        {
            // Resetting the flag in finally lets a later close run even if the pop threw.
            _closing = false;
        }
    }
}
