namespace MelreVan.Core.World;

/// <summary>
/// The physical simulation: robot body plus arena, driven by the hub's drive motors.
/// </summary>
/// <remarks>
/// Motor speed is taken as a proxy for wheel circumferential speed (cm/s equals deg/s
/// times circumference/360).
/// </remarks>
public sealed class PrimeWorld
{
    public PrimeWorld(Arena arena, RobotConfig? config = null)
    {
        Arena = arena;
        Config = config ?? new RobotConfig();
        Reset();
    }

    public Arena Arena { get; }

    /// <summary>Replaceable per run.</summary>
    public RobotConfig Config { get; set; }

    public RobotBody Body { get; } = new();

    /// <summary>Radius of the ring of extra floor samples around the colour sensor's spot.</summary>
    const double ColorSampleRadius = 0.5;
    public bool Bumping { get; private set; }
    public int Collisions { get; private set; }

    double _yawAtReset;

    public void Reset()
    {
        Body.X = Arena.StartX;
        Body.Y = Arena.StartY;
        Body.HeadingDeg = Arena.StartHeadingDeg;
        Body.TravelledCm = 0;
        Bumping = false;
        Collisions = 0;
        _yawAtReset = Arena.StartHeadingDeg;
    }

    public void Step(PrimeHub hub, double dt)
    {
        // A 5.6 cm wheel gives about 0.0489 cm per degree, so 360 deg/s moves the wheel rim about
        // 17.6 cm/s.
        double cmPerDegree = Math.PI * Config.WheelDiameterCm / 360;
        // A port without a motor contributes 0 rather than failing.
        double left = (hub[Config.LeftWheel] as Motor)?.Speed * cmPerDegree ?? 0;
        double right = (hub[Config.RightWheel] as Motor)?.Speed * cmPerDegree ?? 0;
        left *= Config.LeftRatio;
        right *= Config.RightRatio;
        if (Config.LeftMirrored) left = -left;
        if (Config.RightMirrored) right = -right;
        // Applied last so a non-drivable robot ignores ratios and mirroring alike.
        if (!Config.Drivable) left = right = 0;

        double forward = (left + right) / 2;
        // Positive when the left wheel is faster; with the 11.2 cm track, 5 cm/s difference turns
        // about 0.45 rad/s.
        double turnRate = (left - right) / Config.TrackCm;

        // Midpoint heading of the step, which tracks an arc more closely than the start heading.
        double heading = Body.HeadingDeg * Math.PI / 180 + turnRate * dt / 2;
        double nextX = Body.X + forward * Math.Cos(heading) * dt;
        double nextY = Body.Y + forward * Math.Sin(heading) * dt;
        double nextHeading = Body.HeadingDeg + turnRate * dt * 180 / Math.PI;

        // The whole move is tested at its end pose; a blocked step keeps the old position rather
        // than stopping at contact.
        bool bumped = Blocked(nextX, nextY, nextHeading);
        if (!bumped)
        {
            Body.TravelledCm += Math.Abs(forward * dt);
            (Body.X, Body.Y, Body.HeadingDeg) = (nextX, nextY, nextHeading);
        }
        else if (!Blocked(Body.X, Body.Y, nextHeading))
        {
            // Rotation alone still possible: slide along walls by cancelling the translation.
            Body.HeadingDeg = nextHeading;
        }

        // Counts only the first step of each contact, not every step spent against a wall.
        if (bumped && !Bumping) Collisions++;
        Bumping = bumped;

        // The hub's yaw runs opposite to the body heading, relative to the heading at reset.
        hub.Imu.RawYaw = -(Body.HeadingDeg - _yawAtReset);

        // Runs every step even when blocked, so readings follow the pose actually kept.
        UpdateSensors(hub);
    }

    /// <summary>Where a mount is in world coordinates.</summary>
    public (double X, double Y) MountPoint(Mount m)
    {
        double h = Body.HeadingDeg * Math.PI / 180;
        double cos = Math.Cos(h), sin = Math.Sin(h);
        // Left offset is subtracted from the heading's perpendicular; a mount at (7, 0) with
        // heading 0 lands at (X+7, Y).
        return (Body.X + m.ForwardCm * cos + m.LeftCm * sin, Body.Y + m.ForwardCm * sin - m.LeftCm * cos);
    }

    /// <summary>Updates every mounted sensor's reading from the robot's current pose.</summary>
    public void UpdateSensors(PrimeHub hub)
    {
        foreach (var (port, mount) in Config.Mounts)
        {
            (double x, double y) = MountPoint(mount);
            switch (hub[port])
            {
                case ColorSensor cs:
                    SampleFloor(cs, x, y);
                    break;
                case DistanceSensor ds:
                {
                    // Beam points along the heading plus the mount's own angle.
                    double a = (Body.HeadingDeg + mount.AngleDeg) * Math.PI / 180;
                    double d = Raycast(x, y, Math.Cos(a), Math.Sin(a));
                    // Outside the sensor's 4–200 cm range the reading is -1.
                    ds.DistanceCm = d >= DistanceSensor.MinCm && d <= DistanceSensor.MaxCm ? Math.Round(d, 1) : -1;
                    break;
                }
                case ForceSensor fs:
                    // Full 10 N at 1 cm into a wall.
                    fs.Newtons = Math.Min(ForceSensor.MaxNewtons, Depth(x, y) * 10);
                    break;
                default:
                    break;
            }
        }
    }

    void SampleFloor(ColorSensor cs, double x, double y)
    {
        cs.Color = Arena.ColorAt(x, y);
        // Reflection averages the spot with a ring of six points around it.
        double sum = LegoColors.Reflection(cs.Color);
        for (int i = 0; i < 6; i++)
        {
            // Six points 60° apart at 0.5 cm; Reflection is their mean with the centre, so seven
            // samples.
            double a = i * Math.PI / 3;
            sum += LegoColors.Reflection(Arena.ColorAt(x + ColorSampleRadius * Math.Cos(a), y + ColorSampleRadius * Math.Sin(a)));
        }
        // Color reports the centre spot only, while reflection blurs across nearby edges.
        cs.Reflection = Math.Round(sum / 7);
    }

    bool Blocked(double x, double y, double headingDeg)
    {
        if (Config.Footprint.Count == 0)
        {
            double r = Config.BodyRadiusCm;
            // Circle test against the borders checks the centre is at least r from each edge.
            if (Arena.BorderWalls && (x < r || y < r || x > Arena.Width - r || y > Arena.Height - r))
                return true;
            foreach (var ob in Arena.Obstacles)
                if (ob.OverlapsCircle(x, y, r)) return true;
            return false;
        }

        double h = headingDeg * Math.PI / 180;
        double cos = Math.Cos(h), sin = Math.Sin(h);
        var corners = new (double X, double Y)[4];
        foreach (var rect in Config.Footprint)
        {
            int i = 0;
            // Corners are listed in order around the rectangle, which a quad overlap test relies
            // on.
            foreach ((double fwd, double left) in new[] { (rect.Front, rect.Left), (rect.Front, rect.Right), (rect.Back, rect.Right), (rect.Back, rect.Left) })
                corners[i++] = (x + fwd * cos + left * sin, y + fwd * sin - left * cos);

            if (Arena.BorderWalls)
                foreach ((double px, double py) in corners)
                    if (px < 0 || py < 0 || px > Arena.Width || py > Arena.Height) return true;

            foreach (var ob in Arena.Obstacles)
                if (ob.OverlapsQuad(corners)) return true;
        }

        return false;
    }

    /// <summary>Deepest wall penetration at a point, or 0 when free.</summary>
    double Depth(double x, double y)
    {
        double d = 0;
        if (Arena.BorderWalls)
            d = Math.Max(Math.Max(-x, x - Arena.Width), Math.Max(-y, y - Arena.Height));
        foreach (var ob in Arena.Obstacles)
            d = Math.Max(d, ob.Depth(x, y));
        return Math.Max(0, d);
    }

    /// <summary>Distance along the ray to the nearest wall, or infinity when nothing is hit.</summary>
    double Raycast(double ox, double oy, double dx, double dy)
    {
        double t = double.PositiveInfinity;
        if (Arena.BorderWalls)
        {
            // Near-zero directions are skipped to avoid dividing by almost nothing; a parallel ray
            // never meets that wall.
            if (dx > 1e-12) t = Math.Min(t, (Arena.Width - ox) / dx);
            if (dx < -1e-12) t = Math.Min(t, -ox / dx);
            if (dy > 1e-12) t = Math.Min(t, (Arena.Height - oy) / dy);
            if (dy < -1e-12) t = Math.Min(t, -oy / dy);
        }
        foreach (var ob in Arena.Obstacles)
            t = Math.Min(t, ob.Raycast(ox, oy, dx, dy));
        return t;
    }
}
