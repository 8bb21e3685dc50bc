using System;
using System.Collections.Generic;
using MelreVan.Core.World;

namespace MelreVan.Core.Build
{
    /// <summary>One colored piece of the spec'd robot as seen from above (for drawing).</summary>
    public sealed record TopPiece(
        PartKind Kind,
        string Color,
        int Top,
        double Forward0, double Forward1,   // depth extent (+forward)
        double Left0,    double Left1,      // width extent (+left)
        Port? Port,
        Port? Arm = default)
    {
        /// <summary>True for hollow frame members (they act as plumbing, so they do
        /// NOT cap the device column sitting above them).</summary>
        public bool Hollow => Kind == PartKind.Frame;
    }

    /// <summary>Everything the sim needs, re-derived from the current spec.</summary>
    public sealed class DerivedRobot
    {
        /// <summary>
        /// Each property falls back to an empty value, so a partly filled robot still yields empty
        /// lists instead of null.
        /// </summary>
        public RobotConfig Config { get; init; } = new();
        /// <summary>Device attached at each port (the PartDef lives here, so the
        /// simulator can reach its Effector/Sensor).</summary>
        public IReadOnlyList<(Port Port, PartDef Part)> Devices { get; init; } = Array.Empty<(Port, PartDef)>();
        public IReadOnlyList<ArmInfo> Arms { get; init; } = Array.Empty<ArmInfo>();
        /// <summary>
        /// The list is read by index: element 0 is the left wheel and element 1 the right wheel.
        /// </summary>
        public IReadOnlyList<(double Forward, double Left)> Wheels { get; init; } = Array.Empty<(double, double)>(); // left, right
        public IReadOnlyList<TopPiece> TopView { get; init; } = Array.Empty<TopPiece>();
        /// <summary>
        /// Defaults to CanDrive false with no errors or notes, so a robot built without running the
        /// check cannot drive.
        /// </summary>
        public BuildCheck Check { get; init; } = new(false, Array.Empty<string>(), Array.Empty<string>());
    }

    /// <summary>
    /// PivotForward uses the same +forward axis as TopPiece.Forward0 and Forward1.
    /// </summary>
    public sealed record ArmInfo(Port Port, double PivotForward, double PivotHeightCm, double ReachCm);
}
