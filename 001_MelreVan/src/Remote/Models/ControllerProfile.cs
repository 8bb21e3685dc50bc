namespace MelreVan.Remote.Models;

/// <summary>
/// The remote-control settings: the hub slot and top speed, what each port drives, and what each
/// arrow and face button does. Saved as JSON by <c>ProfileStore</c>.
/// </summary>
public class ControllerProfile
{
    /// <summary>The program slot the controller is uploaded to; the connect page promises 19.</summary>
    public int Slot { get; set; } = 19;

    /// <summary>Top motor speed in deg/s that the speed percentages scale.</summary>
    public int MaxVelocity { get; set; } = 1000;

    public List<PortConfig> Ports { get; set; } = [];
    public List<ArrowConfig> Arrows { get; set; } = [];
    public List<ButtonConfig> Buttons { get; set; } = [];

    /// <summary>
    /// Six ports with A the reversed left wheel and B the right wheel (as the core's RobotConfig),
    /// the four arrows set up for driving, and the four face buttons left unconfigured.
    /// </summary>
    public static ControllerProfile CreateDefault() => new()
    {
        Ports = Enum.GetValues<SpikePort>().Select(port => new PortConfig
        {
            Port = port,
            Role = port switch { SpikePort.A => MotorRole.DriveLeft, SpikePort.B => MotorRole.DriveRight, _ => MotorRole.Unused },
            Reversed = port == SpikePort.A,
        }).ToList(),
        Arrows =
        [
            new() { Key = ArrowKey.Up, Move = DriveMove.Forward, Configured = true },
            new() { Key = ArrowKey.Down, Move = DriveMove.Backward, Configured = true },
            new() { Key = ArrowKey.Left, Move = DriveMove.SpinLeft, Configured = true },
            new() { Key = ArrowKey.Right, Move = DriveMove.SpinRight, Configured = true },
        ],
        Buttons = Enum.GetValues<FaceButton>().Select(key => new ButtonConfig { Key = key }).ToList(),
    };

    /// <summary>The stored entries themselves, so edits land in the profile; a missing one is added.</summary>
    public ArrowConfig GetArrow(ArrowKey key) => GetOrAdd(Arrows, a => a.Key == key, () => new ArrowConfig { Key = key });
    public ButtonConfig GetButton(FaceButton key) => GetOrAdd(Buttons, b => b.Key == key, () => new ButtonConfig { Key = key });
    public PortConfig GetPort(SpikePort port) => GetOrAdd(Ports, p => p.Port == port, () => new PortConfig { Port = port });

    private static T GetOrAdd<T>(List<T> list, Func<T, bool> match, Func<T> create)
    {
        var item = list.FirstOrDefault(match);
        if (item is null) list.Add(item = create());
        return item;
    }
}

public class ArrowConfig
{
    public ArrowKey Key { get; set; }
    public DriveMove Move { get; set; }
    public int SpeedPercent { get; set; } = 60;
    public int TurnRatePercent { get; set; } = 60;
    public bool Configured { get; set; }
}

public class ButtonConfig
{
    public FaceButton Key { get; set; }
    public SpikePort Port { get; set; } = SpikePort.C;
    public bool Reverse { get; set; }
    public int SpeedPercent { get; set; } = 50;
    public RunMode Mode { get; set; }
    public double Amount { get; set; } = 1;
    public StopBehavior StopBehavior { get; set; }
    public bool Configured { get; set; }
}

public class PortConfig
{
    public SpikePort Port { get; set; }
    public MotorRole Role { get; set; }
    public bool Reversed { get; set; }
    public string Label { get; set; } = "";
}
