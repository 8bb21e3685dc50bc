namespace MelreVan.Core;

/// <summary>
/// Physical state of the hub: ports and their devices, and the IMU.
/// </summary>
public sealed class PrimeHub
{
    private readonly Device?[] _ports = new Device?[6];

    public LightMatrix Matrix { get; } = new();
    public Speaker Speaker { get; } = new();
    public Imu Imu { get; } = new();

    public bool LeftButton { get; set; }
    public bool RightButton { get; set; }

    /// <summary>Color shown by the center light.</summary>
    public LegoColor CenterLight { get; set; } = LegoColor.White;

    /// <summary>Raised when a device is attached or detached.</summary>
    public event Action? PortsChanged;

    /// <summary>
    /// Any Port value outside 0–5 throws here.
    /// </summary>
    public Device? this[Port p] => _ports[(int)p];

    public T Attach<T>(Port p, T device) where T : Device
    {
        // Attaching replaces whatever device was on the port. The replaced device keeps its old
        // Port value.
        device.Port = p;
        _ports[(int)p] = device;
        PortsChanged?.Invoke();
        return device;
    }

    public void Detach(Port p)
    {
        _ports[(int)p] = null;
        PortsChanged?.Invoke();
    }

    /// <summary>
    /// Devices come in port order, with empty ports skipped.
    /// </summary>
    public IEnumerable<Device> Devices => _ports.OfType<Device>();
    public IEnumerable<Motor> Motors => _ports.OfType<Motor>();

    /// <summary>Advance one engine tick: motors, scrolling text and the speaker.</summary>
    public void Update(double now, double dt)
    {
        // Motors move first, and then the matrix and speaker catch up to the same time.
        foreach (var m in Motors) m.Update(dt);
        Matrix.Update(now);
        Speaker.Update(now);
    }
}
