/*
 * Names the three remote steps: Connect, Ports and Drive.
 */
namespace MelreVan.Remote.Views;

public enum RemoteStep
{
    Connect,
    Ports,
    Drive
}
