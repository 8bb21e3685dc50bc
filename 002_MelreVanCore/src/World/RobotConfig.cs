namespace MelreVan.Core.World;

/// <summary>
/// A rectangle of the body outline in body coordinates: Back/Front along the heading,
/// Right/Left across it.
/// </summary>
public sealed record FootRect(double Back, double Front, double Right, double Left);

/// <summary>
/// Static description of a robot: wheel ports, drive geometry, body outline and the
/// positions of its sensors, each found by the port it is connected to.
/// </summary>
/// <remarks>
/// The body is described by a <see cref="Footprint"/> of rectangles in body coordinates.
/// With none declared it falls back to a circle of <see cref="BodyRadiusCm"/>.
/// </remarks>
public sealed class RobotConfig
{
    /// <summary>The two wheel motors, and whether each is mounted with its direction inverted.</summary>
    public Port LeftWheel { get; set; }

    /// <summary>
    /// LeftWheel has no initialiser, so it takes the enum's default member.
    /// </summary>
    public Port RightWheel { get; set; } = Port.B;

    /// <summary>
    /// Defaults invert only the left wheel, so equal positive speeds on both motors cancel and the
    /// robot spins in place.
    /// </summary>
    public bool LeftMirrored { get; set; } = true;
    public bool RightMirrored { get; set; }

    /// <summary>Effective gear ratio, which lets a defect (a damaged wheel) be written as one cheap number.</summary>
    public double LeftRatio { get; set; } = 1;
    /// <summary>
    /// A ratio of 0.9 makes that wheel cover 10% less ground per motor degree; other ratios scale
    /// it the same way.
    /// </summary>
    public double RightRatio { get; set; } = 1;

    /// <summary>Wheel diameter and the distance between the two wheels.</summary>
    public double WheelDiameterCm { get; set; } = 5.6;
    public double TrackCm { get; set; } = 11.2;

    /// <summary>Body circle used for collision when no footprint is declared.</summary>
    public double BodyRadiusCm { get; set; } = 9;

    /// <summary>The body outline: rectangles in body coordinates.</summary>
    public List<FootRect> Footprint { get; set; } = [];

    /// <summary>False holds both wheels still.</summary>
    public bool Drivable { get; set; } = true;

    /// <summary>Where every sensor sits, in body coordinates, by port.</summary>
    public Dictionary<Port, Mount> Mounts { get; set; } = new()
    {
        [Port.C] = new(7, 0),
        [Port.D] = new(9, 0),
        [Port.E] = new(10.5, 0),
    };

    /// <summary>
    /// Mounts every attached sensor by the standard layout: colour sensors, then distance
    /// sensors, then force sensors furthest forward, each kind spread sideways in port order.
    /// </summary>
    public void AutoMount(PrimeHub hub)
    {
        Mounts.Clear();
        // Clearing first drops mounts of sensors no longer attached; each kind then only writes
        // its own ports.
        Place<ColorSensor>(hub, forward: 7, spacing: 3);
        Place<DistanceSensor>(hub, forward: 9, spacing: 4);
        Place<ForceSensor>(hub, forward: 10.5, spacing: 4);
    }

    /// <summary>
    /// Offsets are symmetric about the centreline, first port on the left: three colour sensors at
    /// spacing 3 sit at +3, 0 and -3 cm.
    /// </summary>
    void Place<T>(PrimeHub hub, double forward, double spacing) where T : Device
    {
        // Wheel ports are never sensor mounts.
        var ports = hub.Devices.OfType<T>().Select(d => d.Port)
            .Where(p => p != LeftWheel && p != RightWheel).OrderBy(p => p).ToList();

        // With one port of a kind, (1-1)/2.0 - 0 = 0 puts it on the centreline.
        for (var i = 0; i < ports.Count; i++)
            Mounts[ports[i]] = new Mount(forward, ((ports.Count - 1) / 2.0 - i) * spacing);
    }
}
