namespace MelreVan.Core.Build;

/// <summary>
/// Kinds of parts a build can contain.
/// </summary>
public enum PartKind { Brick, Plate, Hub, Motor, ColorSensor, DistanceSensor, ForceSensor, Caster, Frame, Beam, Gear, Pin, Axle }
