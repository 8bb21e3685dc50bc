using System.Text.Json.Serialization;

namespace MelreVan.Core.World;

/// <summary>
/// An upright solid standing on the mat. Obstacles are never visual-only: the same object
/// answers "does the robot's footprint touch it?" (collision) and "what distance would the
/// ultrasonic sensor report?" (ray cast), so the robot cannot drive through something that
/// the sensor claims is not there.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(BoxObstacle), "box")]
[JsonDerivedType(typeof(CylinderObstacle), "cylinder")]
public abstract class Obstacle
{
    public string Color { get; set; } = "#B0402F";

    /// <summary>True if the solid circle (robot's bounding circle) overlaps this obstacle.</summary>
    public abstract bool OverlapsCircle(double cx, double cy, double r);

    /// <summary>True if this obstacle overlaps a convex quad (the robot body outline).</summary>
    public abstract bool OverlapsQuad((double X, double Y)[] quad);

    /// <summary>Distance along the ray origin+t·dir to the first surface hit, or infinity.</summary>
    public abstract double Raycast(double ox, double oy, double dx, double dy);

    /// <summary>How deep the point is inside the obstacle (for ejecting), or 0 if outside.</summary>
    public abstract double Depth(double x, double y);
}

public sealed class BoxObstacle : Obstacle
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }

    public override bool OverlapsCircle(double cx, double cy, double r)
    {
        // Nearest point of the box to the circle center; if the center is inside, it is the center
        // itself and the distance is zero.
        double x = Math.Clamp(cx, X, X + W), y = Math.Clamp(cy, Y, Y + H);
        // Strict less-than, so a circle exactly touching the box does not overlap, matching
        // Separated treating touching as apart.
        return (cx - x) * (cx - x) + (cy - y) * (cy - y) < r * r;
    }

    public override bool OverlapsQuad((double X, double Y)[] quad)
    {
        var box = new (double X, double Y)[]
        {
            (X, Y), (X + W, Y), (X + W, Y + H), (X, Y + H),
        };
        return !Geometry.Separated(quad, box);
    }

    public override double Depth(double x, double y)
    {
        if (x < X || x > X + W || y < Y || y > Y + H) return 0;
        // Distance to the nearest edge, i.e. how far the point must move to leave the box.
        return Math.Min(Math.Min(x - X, X + W - x), Math.Min(y - Y, Y + H - y));
    }

    public override double Raycast(double ox, double oy, double dx, double dy)
        => Geometry.RayBox(ox, oy, dx, dy, X, Y, X + W, Y + H);
}

public sealed class CylinderObstacle : Obstacle
{
    public double X { get; set; }
    public double Y { get; set; }
    public double R { get; set; } = 5;

    public override bool OverlapsCircle(double cx, double cy, double r)
        => (cx - X) * (cx - X) + (cy - Y) * (cy - Y) < (R + r) * (R + r);

    public override double Depth(double x, double y)
        => Math.Max(0, R - Math.Sqrt((x - X) * (x - X) + (y - Y) * (y - Y)));

    public override bool OverlapsQuad((double X, double Y)[] quad)
    {
        // Covers the cylinder center lying wholly inside the quad, where no edge is within R.
        if (Geometry.Inside(quad, X, Y)) return true;
        for (int i = 0; i < quad.Length; i++)
        {
            var (ax, ay) = quad[i];
            var (bx, by) = quad[(i + 1) % quad.Length];
            if (Geometry.SegmentDistanceSq(X, Y, ax, ay, bx, by) < R * R) return true;
        }
        return false;
    }

    public override double Raycast(double ox, double oy, double dx, double dy)
    {
        // Ray vs circle: |o + t·d − c| = R.
        double fx = ox - X, fy = oy - Y;
        // The quadratic simplifies to t² + 2bt + c = 0 only when (dx, dy) has length 1; a non-unit
        // direction gives wrong distances.
        double b = fx * dx + fy * dy;              // dirs are unit length
        double c = fx * fx + fy * fy - R * R;
        double disc = b * b - c;
        if (disc < 0) return double.PositiveInfinity;
        double t = -b - Math.Sqrt(disc);
        // A negative near root means the origin is inside, so the far exit point is used; a
        // negative far root means the circle lies behind the ray.
        if (t < 0) t = -b + Math.Sqrt(disc);       // origin inside the circle
        return t < 0 ? double.PositiveInfinity : t;
    }
}

internal static class Geometry
{
    /// <summary>
    /// True if two convex polygons don't touch. By the separating-axis theorem two convex
    /// shapes overlap exactly when no edge normal of either one separates their projections.
    /// Touching counts as separated.
    /// </summary>
    public static bool Separated((double X, double Y)[] a, (double X, double Y)[] b)
    {
        // Axes come from the edges of both polygons; testing only one polygon's edges can miss a
        // separation.
        foreach (var edges in new[] { a, b })
        {
            for (int i = 0; i < edges.Length; i++)
            {
                var p0 = edges[i];
                var p1 = edges[(i + 1) % edges.Length];
                // Perpendicular to the edge; its length and sign don't matter, since both shapes
                // are projected onto the same axis.
                double nx = p1.Y - p0.Y, ny = p0.X - p1.X;       // outward-normal candidate

                double amin = double.MaxValue, amax = double.MinValue;
                foreach (var p in a)
                {
                    double d = p.X * nx + p.Y * ny;
                    amin = Math.Min(amin, d);
                    amax = Math.Max(amax, d);
                }

                double bmin = double.MaxValue, bmax = double.MinValue;
                foreach (var p in b)
                {
                    double d = p.X * nx + p.Y * ny;
                    bmin = Math.Min(bmin, d);
                    bmax = Math.Max(bmax, d);
                }

                // Separated on this axis only if the projections are disjoint (or just touching).
                if (amax <= bmin || bmax <= amin) return true;
            }
        }
        return false;
    }

    public static bool Inside((double X, double Y)[] poly, double x, double y)
    {
        bool pos = false, neg = false;
        for (int i = 0; i < poly.Length; i++)
        {
            var p0 = poly[i];
            var p1 = poly[(i + 1) % poly.Length];
            double c = (p1.X - p0.X) * (y - p0.Y) - (p1.Y - p0.Y) * (x - p0.X);
            // Collinear points (c = 0) count for neither side, so points on an edge are inside.
            // Works for either winding, but only for convex polygons.
            if (c > 0) pos = true; else if (c < 0) neg = true;
        }
        return !(pos && neg);
    }

    public static double SegmentDistanceSq(double px, double py, double ax, double ay, double bx, double by)
    {
        double vx = bx - ax, vy = by - ay;
        double len2 = vx * vx + vy * vy;
        // A zero-length segment is treated as its single point; t is clamped so the nearest point
        // stays on the segment.
        double t = len2 == 0 ? 0 : Math.Clamp(((px - ax) * vx + (py - ay) * vy) / len2, 0, 1);
        double dx = ax + t * vx - px, dy = ay + t * vy - py;
        return dx * dx + dy * dy;
    }

    /// <summary>Slab intersection. Origin outside returns the entry distance; inside returns 0.</summary>
    public static double RayBox(double ox, double oy, double dx, double dy, double x0, double y0, double x1, double y1)
    {
        double tmin = double.NegativeInfinity, tmax = double.PositiveInfinity;
        if (!Slab(ox, dx, x0, x1, ref tmin, ref tmax)) return double.PositiveInfinity;
        if (!Slab(oy, dy, y0, y1, ref tmin, ref tmax)) return double.PositiveInfinity;
        // The box lies wholly behind the ray.
        if (tmax < 0) return double.PositiveInfinity;
        // A negative tmin means the origin is already inside the box, reported as distance 0.
        return tmin < 0 ? 0 : tmin;
    }

    private static bool Slab(double o, double d, double lo, double hi, ref double tmin, ref double tmax)
    {
        // A ray parallel to this slab hits only if its origin is already between the slab's
        // planes.
        if (Math.Abs(d) < 1e-12) return o >= lo && o <= hi;
        double t1 = (lo - o) / d, t2 = (hi - o) / d;
        // Orders the crossings so t1 is the entry and t2 the exit whatever the sign of d.
        if (t1 > t2) (t1, t2) = (t2, t1);
        tmin = Math.Max(tmin, t1);
        tmax = Math.Min(tmax, t2);
        return tmin <= tmax;
    }
}
