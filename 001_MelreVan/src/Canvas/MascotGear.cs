/*
 * Names the gear options for a mascot, with None meaning no gear.
 */
namespace MelreVan.Canvas;

public enum MascotGear
{
    None,
    Helmet,
    Mask,
    StrawHat,
    Cap,
    HardHat,
    HeadMirror,
    PithHelmet,
    RescueHelmet,
    Beret,
    Antennae,
    Wrench
}
