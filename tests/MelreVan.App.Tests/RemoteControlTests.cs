using System.Diagnostics;
using MelreVan.Remote.Models;
using MelreVan.Remote.Simulation;
using MelreVan.Remote.Spike;
using MelreVan.Remote.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelreVan.App.Tests;

public class RemoteControlTests
{
    [Fact]
    public async Task Simulated_hub_runs_the_program_and_drives_its_motors()
    {
        var robot = TestApp.Services.GetRequiredService<RobotController>();
        var simulator = TestApp.Services.GetRequiredService<HubSimulator>();
        var console = new System.Text.StringBuilder();
        robot.Client.ConsoleOutput += (_, text) => { lock (console) console.Append(text); };
        robot.Profile.GetPort(SpikePort.D).Role = MotorRole.Unused;

        // Connect from the connect page: upload and start the hub program.
        await TestApp.Open("remote");
        await TestApp.Tap("لا يوجد هاب؟ جرّب الهاب التجريبي");
        await Until(() => robot.IsProgramRunning, 20);
        await Until(() => TestApp.Screen().Result.Contains("متصل ✓"));
        var motors = simulator.Active!.Runtime!.Motors;
        // The port setup reaches the hub program, which answers CFG after RDY.
        await Until(() => { lock (console) return console.ToString().Contains("RDY\nCFG"); });

        var profile = robot.Profile;
        int Expected(SpikePort port, int left, int right)
        {
            var p = profile.GetPort(port);
            var speed = p.Role == MotorRole.DriveLeft ? left : p.Role == MotorRole.DriveRight ? right : 0;
            return speed * (p.Reversed ? -1 : 1);
        }

        // A continuous face button runs its motor, and keeps running with no further command.
        var button = profile.GetButton(FaceButton.Triangle);
        button.Configured = true;
        button.Port = SpikePort.D;
        button.Mode = RunMode.Continuous;
        button.SpeedPercent = 50;
        await robot.RunButtonAsync(FaceButton.Triangle);
        var buttonVelocity = profile.MaxVelocity / 2 * (profile.GetPort(SpikePort.D).Reversed ? -1 : 1);
        await Until(() => motors[(int)SpikePort.D].Velocity == buttonVelocity);
        await Holds(TimeSpan.FromSeconds(4.5), () => motors[(int)SpikePort.D].Velocity == buttonVelocity);

        // ▲ held on the drive page drives at the profile's speeds and keeps driving past the heartbeat.
        var (left, right) = robot.ComputeVelocities(profile.GetArrow(ArrowKey.Up));
        Assert.NotEqual(0, left);
        bool Driving() => Enum.GetValues<SpikePort>().Where(p => p != SpikePort.D)
            .All(p => motors[(int)p].Velocity == Expected(p, left, right));
        await TestApp.Tap("قُد الروبوت ←");
        var setup = await TestApp.Find<Microsoft.Maui.Controls.Switch>(_ => true);
        await TestApp.OnUi(() => setup.IsToggled = false);   // drive mode
        await TestApp.Settle();
        var up = await TestApp.Find<Button>(b => b.Text == "▲" && b.IsVisible && ((View)b.Parent).IsVisible);
        await TestApp.OnUi(() => ((IButton)up).Pressed());
        await Until(Driving);
        await Holds(TimeSpan.FromSeconds(5), Driving);

        // Release stops the drive; the button's motor keeps running until the emergency stop.
        await TestApp.OnUi(() => ((IButton)up).Released());
        await Until(() => motors.Where(m => m.Index != (int)SpikePort.D).All(m => m.Velocity == 0));
        Assert.Equal(buttonVelocity, motors[(int)SpikePort.D].Velocity);
        await robot.EmergencyStopAsync();
        await Until(() => motors.All(m => m.Velocity == 0));

        // Disconnect from the connect page.
        await TestApp.Open("remote");
        await TestApp.Tap("افصل");
        await Until(() => !robot.IsConnected && !simulator.IsActive);
        Assert.False(robot.IsProgramRunning);

        // A hub that no longer answers is let go all the same once its stops time out.
        var deaf = new DeafLink(simulator.CreateLink());
        await robot.Client.ConnectAsync(deaf, CancellationToken.None);
        deaf.Deaf = true;
        var connect = TestApp.Services.GetRequiredService<ConnectViewModel>();
        await TestApp.OnUi(() => connect.DisconnectCommand.ExecuteAsync(null));
        Assert.False(robot.IsConnected || simulator.IsActive);
    }

    /// <summary>A link whose writes stop reaching the hub once it is deaf.</summary>
    sealed class DeafLink(ISpikeLink link) : ISpikeLink
    {
        public bool Deaf;
        public string Name => link.Name;
        public bool IsOpen => link.IsOpen;
        public int InitialPacketSize => link.InitialPacketSize;
        public bool SupportsReliableWrites => link.SupportsReliableWrites;
        public event EventHandler<byte[]> DataReceived { add => link.DataReceived += value; remove => link.DataReceived -= value; }
        public event EventHandler Closed { add => link.Closed += value; remove => link.Closed -= value; }
        public Task OpenAsync(CancellationToken ct) => link.OpenAsync(ct);
        public Task WriteAsync(byte[] packet, bool reliable, CancellationToken ct)
            => Deaf ? Task.CompletedTask : link.WriteAsync(packet, reliable, ct);
        public Task CloseAsync() => link.CloseAsync();
        public ValueTask DisposeAsync() => link.DisposeAsync();
    }

    [Theory]
    [InlineData("zlib", 0x77D55834u)]   // zlib.crc32(b"123456789\0\0\0")
    [InlineData("stm32", 0xAFF19057u)]  // words 0x34333231, 0x38373635, 0x00000039 through the STM32 unit
    [InlineData("mpeg2", 0x0376E6E7u)]  // the CRC-32/MPEG-2 check value
    public void Upload_checksums_match_their_published_definitions(string kind, uint expected)
    {
        var data = "123456789"u8;
        Assert.Equal(expected, kind switch
        {
            "zlib" => SpikeCrc.Zlib(data, 0),
            "stm32" => SpikeCrc.Stm32(data, 0),
            _ => SpikeCrc.Mpeg2(data, 0),
        });
    }

    private static async Task Until(Func<bool> condition, double seconds = 3)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>The condition holds at every sample over the whole period.</summary>
    private static async Task Holds(TimeSpan period, Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < period)
        {
            Assert.True(condition(), $"stopped holding after {clock.ElapsedMilliseconds} ms");
            await Task.Delay(50);
        }
    }
}
