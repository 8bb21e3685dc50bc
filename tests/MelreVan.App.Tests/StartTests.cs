using MelreVan.Subscription;
using MelreVan.Views;
using Xunit;

namespace MelreVan.App.Tests;

/// <summary>The start, behind the subscription check: the paywall the app opens without a subscription.</summary>
public class StartTests
{
    /// <summary>Puts back on top the paywall the start opened (other tests go past it).</summary>
    static async Task ShowStartPaywall()
    {
        await TestApp.Open();
        await TestApp.OnUi(() => TestApp.Host.Window.Navigation.PushModalAsync(TestApp.StartPage));
        await TestApp.Settle();
    }

    [Fact]
    public async Task Start_without_a_subscription_opens_the_paywall()
    {
        Assert.IsType<PaywallPage>(await TestApp.OnUi(() => TestApp.StartPage));
        Assert.False(SubscriptionService.Instance.Current.IsActive);
    }

    [Fact]
    public async Task A_promo_code_is_refused()
    {
        await ShowStartPaywall();
        await TestApp.Tap("لدي كود تفعيل");
        await TestApp.Type("4MY-TEST-0000");
        await TestApp.Tap("تفعيل الكود");
        var screen = await TestApp.Screen();
        Assert.StartsWith("== PromoCodePage", screen);
        Assert.Contains("<4MY-TEST-0000>", screen);
        Assert.Contains("تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة", screen);   // the stand-in drops promo_codes/
        Assert.False(SubscriptionService.Instance.Current.IsActive);
    }

    [Fact]
    public async Task Close_on_the_paywall_quits()
    {
        await ShowStartPaywall();
        await TestApp.Tap("إغلاق");
        Assert.True(TestApp.Host.Quitting.IsCompleted);
    }
}
