using MelreVan.Remote.Models;
using MelreVan.Remote.Services;
using MelreVan.Remote.Simulation;
using Microsoft.Extensions.DependencyInjection;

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

    static Task<T> Find<T>(Func<T, bool> which) where T : VisualElement
        => TestApp.OnUi(() => TestApp.Host.CurrentPage.GetVisualTreeDescendants().OfType<T>().First(which));

    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task Connect_to_the_simulated_hub_and_drive_with_the_joystick_page()
    {
        await TestApp.Open("remote");
        await TestApp.Tap("جرّب الهاب التجريبي");
        Assert.Contains("متصل ✓", await TestApp.Screen());
        await TestApp.Tap("قُد الروبوت ←");
        var setup = await Find<Switch>(_ => true);
        await TestApp.OnUi(() => setup.IsToggled = false);   // drive mode
        await TestApp.Settle();

        // Held ▲ drives the simulated hub's motors; letting go stops them.
        var up = await Find<Button>(b => b.Text == "▲" && b.IsVisible && ((View)b.Parent).IsVisible);
        var motors = TestApp.Services.GetRequiredService<HubSimulator>().Active!.Runtime!.Motors;
        await TestApp.OnUi(() => ((IButton)up).Pressed());
        await Until(() => motors.Any(m => m.Velocity != 0));
        await TestApp.OnUi(() => ((IButton)up).Released());
        await Until(() => motors.All(m => m.Velocity == 0));

        await TestApp.Open("remote");
        await TestApp.Tap("افصل");
    }

    [Fact]
    public async Task Port_setup_is_saved()
    {
        await TestApp.Open("remote-ports");
        var reversed = await Find<Switch>(_ => true);   // port A's «عكس اتجاه الدوران»
        var flipped = !reversed.IsToggled;
        await TestApp.OnUi(() => reversed.IsToggled = flipped);
        await TestApp.Type("الذراع");
        await TestApp.Tap("حفظ الإعداد");
        Assert.Equal(flipped, Saved().GetPort(SpikePort.A).Reversed);
        Assert.Equal("الذراع", Saved().GetPort(SpikePort.A).Label);
    }

    [Fact]
    public async Task An_arrows_configuration_is_saved()
    {
        await TestApp.Open("remote-drive");
        await TestApp.Tap("▲");   // setup mode: opens the arrow's configuration
        Assert.Contains("السهم الأعلى", await TestApp.Screen());
        var speed = await Find<Slider>(_ => true);
        var percent = speed.Value == 80 ? 70 : 80;
        await TestApp.OnUi(() => speed.Value = percent);
        await TestApp.Tap("تأكيد");
        Assert.Equal(percent, Saved().GetArrow(ArrowKey.Up).SpeedPercent);
        Assert.Contains($"للأمام · {percent}%", await TestApp.Screen());
    }
}
