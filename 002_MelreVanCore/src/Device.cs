namespace MelreVan.Core;

/// <summary>Base type for whatever is plugged into a hub port.</summary>
public abstract class Device
{
    /// <summary>
    /// PrimeHub.Attach sets this value, and code outside the assembly cannot change it.
    /// </summary>
    public Port Port { get; internal set; }
}
