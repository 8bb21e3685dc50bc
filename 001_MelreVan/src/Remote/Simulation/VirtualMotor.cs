namespace MelreVan.Remote.Simulation;

/// <summary>
/// One simulated motor port. Position is integrated over elapsed time while it runs, so
/// <c>distance</c> and <c>angle</c> conditions stop the way they do on hardware rather than being
/// countdown timers in disguise.
/// </summary>
public sealed class VirtualMotor
{
    public VirtualMotor(int index)
    {
        Index = index;
        // Index 0 maps to port A, 1 to B and so on; an index past 25 yields characters beyond Z.
        PortName = ((char)('A' + index)).ToString();
        Attached = true;
        LastStop = "-";
    }

    public int Index { get; }

    public string PortName { get; }

    public bool Attached { get; set; }

    /// <summary>Signed degrees per second; the sign is the physical direction.</summary>
    public int Velocity { get; internal set; }

    /// <summary>Signed degrees.</summary>
    public double Position { get; internal set; }

    /// <summary>Absolute travel.</summary>
    public double TotalDegrees { get; internal set; }

    /// <summary>How the last stop was done.</summary>
    public string LastStop { get; internal set; }

    /// <summary>
    /// A motor with zero velocity counts as stopped whatever its position.
    /// </summary>
    public bool IsRunning => Velocity != 0;

    /// <summary>
    /// Returns the motor to boot state; Attached is left as it is.
    /// </summary>
    internal void Reset()
    {
        Velocity = 0;
        Position = 0;
        TotalDegrees = 0;
        LastStop = "-";
    }
}
