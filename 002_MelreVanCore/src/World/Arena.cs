using System.Text.Json.Serialization;

namespace MelreVan.Core.World;

/// <summary>The playing field: a flat color surface with obstacles standing on it.</summary>
public sealed class Arena
{
    public string Name { get; set; } = "";
    public double Width { get; set; } = 200;   // cm
    public double Height { get; set; } = 120;
    public LegoColor FloorColor { get; set; } = LegoColor.White;
    public bool BorderWalls { get; set; } = true;
    public List<FloorShape> Floor { get; set; } = new();
    public List<Obstacle> Obstacles { get; set; } = new();
    public double StartX { get; set; } = 30;
    public double StartY { get; set; } = 60;
    public double StartHeadingDeg { get; set; }            // 0 = +x (east)

    /// <summary>Surface color at a point; later shapes paint over earlier ones.</summary>
    public LegoColor ColorAt(double x, double y)
    {
        // Points outside the mat report None rather than the floor color, so a sensor past the
        // edge sees nothing.
        if (x < 0 || y < 0 || x > Width || y > Height) return LegoColor.None;  // off the mat
        // Walks from the end so the most recently added shape wins where shapes overlap.
        for (int i = Floor.Count - 1; i >= 0; i--)
            if (Floor[i].Contains(x, y)) return Floor[i].Color;
        return FloorColor;
    }
}

/// <summary>
/// One painted patch on the floor. Kept as polymorphic classes rather than one bag of nullable
/// fields so a rectangle can never accidentally answer questions about a circle.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FloorLine), "line")]
[JsonDerivedType(typeof(FloorRect), "rect")]
[JsonDerivedType(typeof(FloorCircle), "circle")]
public abstract class FloorShape
{
    public LegoColor Color { get; set; }
    public abstract bool Contains(double x, double y);
}

/// <summary>A stroke: a polyline with a width. How the tracker lines are made.</summary>
public sealed class FloorLine : FloorShape
{
    /// <summary>Points flattened: [x0,y0, x1,y1, …].</summary>
    public double[] Points { get; set; } = Array.Empty<double>();
    public double Width { get; set; } = 2;

    public override bool Contains(double x, double y)
    {
        // Compared against squared distances, so this is (Width/2)²; a point within half the
        // stroke width of any segment is on the line.
        double halfWidthSq = Width * Width / 4;
        // Steps one point (two doubles) at a time and stops before a dangling x; fewer than two
        // points means nothing is ever contained.
        for (int i = 0; i + 3 < Points.Length; i += 2)
            if (Geometry.SegmentDistanceSq(x, y, Points[i], Points[i + 1], Points[i + 2], Points[i + 3]) <= halfWidthSq)
                return true;
        return false;
    }
}

public sealed class FloorRect : FloorShape
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>
    /// Edges count as inside; a negative W or H makes the rectangle contain nothing.
    /// </summary>
    public override bool Contains(double x, double y) => x >= X && x <= X + W && y >= Y && y <= Y + H;
}

public sealed class FloorCircle : FloorShape
{
    public double X { get; set; }
    public double Y { get; set; }
    public double R { get; set; }
    public override bool Contains(double x, double y) => (x - X) * (x - X) + (y - Y) * (y - Y) <= R * R;
}
