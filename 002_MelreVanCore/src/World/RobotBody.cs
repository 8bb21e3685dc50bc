namespace MelreVan.Core.World;

/// <summary>Pose and bookkeeping of the physical robot in the arena.</summary>
public sealed class RobotBody
{
    /// <summary>
    /// Arena coordinates in cm; Reset places the body at the arena's start pose.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double HeadingDeg { get; set; }
    /// <summary>
    /// Grows by the absolute distance of every unblocked step, so reversing still adds to it.
    /// </summary>
    public double TravelledCm { get; set; }
}
