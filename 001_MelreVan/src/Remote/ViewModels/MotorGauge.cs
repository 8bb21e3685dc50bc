using CommunityToolkit.Mvvm.ComponentModel;

namespace MelreVan.Remote.ViewModels;

/// <summary>
/// One virtual motor's live state on the drive page, read from the simulator.
/// </summary>
public partial class MotorGauge : ObservableObject
{
    public MotorGauge(string portName)
    {
        PortName = portName;
        // Start with zeroed readings so the gauge shows values before the first simulator tick
        // writes real ones.
        _velocity = "0";
        _position = "0°";
    }

    public string PortName { get; }

    [ObservableProperty] private string _velocity;
    [ObservableProperty] private string _position;
    [ObservableProperty] private bool _isRunning;
}
