using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelreVan.Core.Build;

/// <summary>A part dropped on the baseplate. `X` and `Z` are studs on the mat,
/// `Y` is the bottom height in plates, so the part's top is `Y` plus its
/// catalog height.</summary>
public sealed class PlacedPart
{
    public int Id { get; set; }
    public string Key { get; set; } = "";
    public int X { get; set; }       // lowest stud x of the footprint
    public int Y { get; set; }       // bottom height in plates, 0 on the mat
    public int Z { get; set; }       // lowest stud z of the footprint
    public int Rot { get; set; }     // in ¼ turns
    public string Color { get; set; } = "";

    /// <summary>Wheel diameter in millimetres: 56, or the small 24.</summary>
    public int WheelSize { get; set; } = Wheels.Large;

    /// <summary>The hub port this part is plugged into; null when it has none.</summary>
    public Port? Port { get; set; }

    public bool Wheel { get; set; }

    /// <summary>Teeth of the gear on the driving shaft.</summary>
    public int? DriveGear { get; set; }

    /// <summary>Teeth of the gear it meshes with.</summary>
    public int? DrivenGear { get; set; }

    /// <summary>
    /// Both gears must be set and positive; a null or zero on either side means no gearing.
    /// </summary>
    [JsonIgnore]
    public bool Geared => DriveGear > 0 && DrivenGear > 0;

    /// <summary>
    /// Drive over driven: a 12-tooth gear driving a 36 gives 12 / 36 ≈ 0.33, and with no gearing
    /// the ratio is 1.
    /// </summary>
    [JsonIgnore]
    public double GearRatio => Geared ? (double)DriveGear!.Value / DrivenGear!.Value : 1.0;

    /// <summary>Distance between the two gear shafts in studs.</summary>
    [JsonIgnore]
    public double GearSpan => Geared ? (DriveGear!.Value + DrivenGear!.Value) / 16.0 : 0.0;

    /// <summary>
    /// Throws for a key that is not in the catalog.
    /// </summary>
    [JsonIgnore]
    public PartDef Def => PartCatalog.Get(Key);

    /// <summary>
    /// An odd number of quarter turns swaps width and depth; a 2×4 brick at Rot 1 spans 4 in x and
    /// 2 in z.
    /// </summary>
    [JsonIgnore]
    public int SizeX => Rot % 2 != 0 ? Def.D : Def.W;

    [JsonIgnore]
    public int SizeZ => Rot % 2 != 0 ? Def.W : Def.D;

    [JsonIgnore]
    public int Top => Y + Def.H;

    /// <summary>
    /// Centre of the first and last stud, not of the area; a 3-wide part at X 5 has its centre at
    /// 6.
    /// </summary>
    [JsonIgnore]
    public double CenterX => X + (SizeX - 1) / 2.0;

    [JsonIgnore]
    public double CenterZ => Z + (SizeZ - 1) / 2.0;

    [JsonIgnore]
    public bool Hollow => Def.Kind == PartKind.Frame;

    /// <summary>Whether the stud at (x, z) lies under a solid cell of this part,
    /// taking its rotation into account.</summary>
    public bool Covers(int x, int z)
    {
        // Quick box test first; plain parts need nothing more.
        if (x < X || x >= X + SizeX || z < Z || z >= Z + SizeZ) return false;
        if (!Def.Shaped) return true;
        double dx = x - CenterX;
        double dz = z - CenterZ;
        // Turns the offset back by the part's rotation into catalog orientation before the cell
        // lookup. Rot must be non-negative, since a negative Rot % 4 skips the loop.
        for (int i = 0; i < Rot % 4; i++)
            (dx, dz) = (-dz, dx);
        // Rounding maps the half-stud offsets of even sizes back to whole cell indexes.
        return Def.Solid((int)Math.Round(dx + (Def.W - 1) / 2.0), (int)Math.Round(dz + (Def.D - 1) / 2.0));
    }

    /// <summary>The covered studs as runs along x: first x, last x and the row's z.</summary>
    public IEnumerable<(int, int, int)> Runs()
    {
        for (int z = Z; z < Z + SizeZ; z++)
        {
            // int.MinValue marks that no run is open.
            int start = int.MinValue;
            // Runs one step past the last column so a run reaching the far edge is still closed
            // and yielded.
            for (int x = X; x <= X + SizeX; x++)
            {
                // A hollow or shaped row can give more than one run; a frame's middle rows give
                // two single-stud runs.
                bool on = x < X + SizeX && Covers(x, z);
                if (on && start == int.MinValue)
                {
                    start = x;
                }
                else if (!on && start != int.MinValue)
                {
                    yield return (start, x - 1, z);
                    start = int.MinValue;
                }
            }
        }
    }

    /// <summary>The direction the part points on the mat, as a step in x and z.</summary>
    public (int dx, int dz) Facing => Def.Kind == PartKind.Motor
        ? (Rot % 4) switch { 0 => (1, 0), 1 => (0, -1), 2 => (-1, 0), _ => (0, 1) }
        : (Rot % 4) switch { 0 => (0, -1), 1 => (-1, 0), 2 => (0, 1), _ => (1, 0) };
}
