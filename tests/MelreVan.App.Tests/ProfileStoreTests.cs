using MelreVan.Remote.Models;
using MelreVan.Remote.Services;
using MelreVan.Remote.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace MelreVan.App.Tests;

public class ProfileStoreTests
{
    [Fact]
    public async Task Port_setup_and_controls_survive_a_save_and_a_new_load()
    {
        // The app's own store and port setup, as the remote pages get them.
        var store = TestApp.Services.GetRequiredService<ProfileStore>();
        var setup = TestApp.Services.GetRequiredService<PortSetupViewModel>();
        // On the UI thread, as the port page would (its controls may be bound to this view model).
        await TestApp.OnUi(async () =>
        {
            setup.Reload();
            var row = setup.Ports.Single(p => p.PortName == "C");
            (row.RoleIndex, row.Reversed, row.Label) = ((int)MotorRole.Action, true, "ذراع");
            setup.MaxVelocity = 720;
            var arrow = store.Current.GetArrow(ArrowKey.Left);
            (arrow.Move, arrow.TurnRatePercent) = (DriveMove.ArcLeft, 25);
            var button = store.Current.GetButton(FaceButton.Circle);
            (button.Port, button.Mode, button.Amount, button.Configured) = (SpikePort.C, RunMode.Seconds, 2.5, true);
            await setup.SaveCommand.ExecuteAsync(null);
        });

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
