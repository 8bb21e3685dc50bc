/*
 * Changes settings on the remote-control pages and checks them through Saved, which reads the
 * profile back with a fresh ProfileStore, as a new start would.
 */
using MelreVan.Remote.Models;
using MelreVan.Remote.Services;

namespace MelreVan.App.Tests;

public class RemotePagesTests
{
    /// <summary>The profile as a new start of the app reads it back.</summary>
    static ControllerProfile Saved()
    {
        var store = new ProfileStore();
        store.Load();
        return store.Current;
    }

    [Fact]
    public async Task Port_setup_is_saved()
    {
        await TestApp.Open("remote-ports");
        // The first Switch on the page belongs to port A.
        var reversed = await TestApp.Find<Switch>(_ => true);   // port A's «عكس اتجاه الدوران»
        var flipped = !reversed.IsToggled;
        await TestApp.OnUi(() => reversed.IsToggled = flipped);
        // Typing goes into the focused or first empty entry, here port A's label.
        await TestApp.Type("الذراع");
        var topSpeed = await TestApp.Find<Slider>(_ => true);
        // A value different from the current one is picked (720, or 650 if already 720), so that a
        // save that did nothing fails.
        var velocity = topSpeed.Value == 720 ? 650 : 720;
        await TestApp.OnUi(() => topSpeed.Value = velocity);
        await TestApp.Tap("حفظ الإعداد");
        Assert.Equal(flipped, Saved().GetPort(SpikePort.A).Reversed);
        Assert.Equal("الذراع", Saved().GetPort(SpikePort.A).Label);
        Assert.Equal(velocity, Saved().MaxVelocity);
    }

    [Fact]
    public async Task An_arrows_configuration_is_saved()
    {
        await TestApp.Open("remote-drive");
        var setup = await TestApp.Find<Switch>(_ => true);
        // Forcing setup mode makes tapping ▲ open its configuration instead of driving.
        await TestApp.OnUi(() => setup.IsToggled = true);   // setup mode (another test may have left drive mode)
        await TestApp.Tap("▲");   // setup mode: opens the arrow's configuration
        Assert.Contains("السهم الأعلى", await TestApp.Screen());
        var speed = await TestApp.Find<Slider>(_ => true);
        // As above, the speed alternates between 80 and 70 so the saved value always differs.
        var percent = speed.Value == 80 ? 70 : 80;
        await TestApp.OnUi(() => speed.Value = percent);
        await TestApp.Tap("تأكيد");
        Assert.Equal(percent, Saved().GetArrow(ArrowKey.Up).SpeedPercent);
        Assert.Contains($"للأمام · {percent}%", await TestApp.Screen());
    }
}
