using Xunit;
using MelreVan.Remote.Models;
using MelreVan.Remote.Services;

namespace MelreVan.App.Tests;

public class ProfileStoreTests
{
    [Fact]
    public async Task Profile_survives_a_save_and_a_new_load()
    {
        var store = new ProfileStore();
        store.Load();
        store.Current.MaxVelocity = 720;
        var port = store.Current.GetPort(SpikePort.C);
        (port.Role, port.Reversed, port.Label) = (MotorRole.Action, true, "ذراع");
        var arrow = store.Current.GetArrow(ArrowKey.Left);
        (arrow.Move, arrow.TurnRatePercent) = (DriveMove.ArcLeft, 25);
        var button = store.Current.GetButton(FaceButton.Circle);
        (button.Port, button.Mode, button.Amount, button.Configured) = (SpikePort.C, RunMode.Seconds, 2.5, true);
        await store.SaveAsync();

        var reloaded = new ProfileStore();
        reloaded.Load();

        var profile = reloaded.Current;
        Assert.Equal(720, profile.MaxVelocity);
        var p = profile.GetPort(SpikePort.C);
        Assert.Equal((MotorRole.Action, true, "ذراع"), (p.Role, p.Reversed, p.Label));
        Assert.Equal(MotorRole.DriveLeft, profile.GetPort(SpikePort.A).Role);
        var a = profile.GetArrow(ArrowKey.Left);
        Assert.Equal((DriveMove.ArcLeft, 25, true), (a.Move, a.TurnRatePercent, a.Configured));
        var b = profile.GetButton(FaceButton.Circle);
        Assert.Equal((SpikePort.C, RunMode.Seconds, 2.5, true), (b.Port, b.Mode, b.Amount, b.Configured));
        Assert.Equal(4, profile.Buttons.Count);
    }
}
