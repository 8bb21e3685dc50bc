/*
 * Names a hub part: none, the body, a side, the center, or one of six ports.
 */
namespace MelreVan.Canvas;

public enum HubPart
{
    None,
    Body,
    Left,
    Right,
    Center,
    PortA,
    PortB,
    PortC,
    PortD,
    PortE,
    PortF
}
