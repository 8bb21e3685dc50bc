/*
 * Creates the main window around AppShell and, once the window exists, runs a subscription check.
 * The check waits on a refresh with a time limit, then switches to the main thread. There it shows
 * an alert for any of three block reasons and pushes the paywall modally when the subscription is
 * inactive and no paywall is already open.
 */
namespace MelreVan;

using MelreVan.Subscription;
using MelreVan.Views;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? _)
    {
        var win = new Window(new AppShell());
        // The check is hooked to Created so Shell.Current exists by the time it shows UI. The
        // async lambda is an event handler, so nothing awaits its completion.
        win.Created += async (_, _) => await CheckSubscriptionAsync();
        return win;
    }

    /// <summary>
    /// Returns false when Shell.Current is null, because the null-conditional chain yields null and
    /// fails the `is true` test. This keeps a second paywall from stacking on an open one.
    /// </summary>
    private static bool PaywallShown()
        => Shell.Current?.Navigation.ModalStack
               .Any(p => p is PaywallPage) is true;

    private static async Task CheckSubscriptionAsync()
    {
        var sub = SubscriptionService.Instance;

        // محاولة تحقق بحد أقصى 6 ثوانٍ — نكمل دائماً حتى لو فشل أو تأخر
        await Task.WhenAny(sub.RefreshAsync(), Task.Delay(TimeSpan.FromSeconds(6)));

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (Shell.Current is not { } shell) return;

            // If the delay won, RefreshAsync may still be running, so these reads see whatever
            // state it has set so far.
            string? toast = sub.LastBlockReason switch
            {
                BlockReason.ClockTampered      => "تم رصد تعديل في تاريخ ووقت الجهاز.\n\nاضبط الوقت تلقائياً من الإعدادات ثم افتح التطبيق مرة أخرى.",
                BlockReason.OfflineGraceExpired => "لم نتمكن من التحقق من اشتراكك منذ أكثر من 48 ساعة.\n\nشغّل الإنترنت ثم افتح التطبيق مرة أخرى.",
                BlockReason.PromoExpired        => "انتهت صلاحية كود الاشتراك الخاص بك.\n\nيمكنك تجديده أو الاشتراك مباشرة.",
                _ => null
            };

            if (toast is not null)
                await shell.DisplayAlertAsync("الاشتراك", toast, "حسناً");

            // فقط إذا لم يكن لديه اشتراك صالح (Current = Inactive)، نعرض Paywall
            if (!sub.Current.IsActive && !PaywallShown())
                await shell.Navigation.PushModalAsync(new PaywallPage(manage: false));
        });
    }
}
