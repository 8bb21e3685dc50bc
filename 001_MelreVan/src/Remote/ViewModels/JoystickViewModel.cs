/*
 * Runs the remote-control page in two modes. In setup mode a tap opens the control's configuration
 * page. In drive mode arrows send press and release to the RobotController, and face buttons run
 * their configured action from the current profile. The link, ready and summary properties are
 * computed on each read, so bindings only see changes when Refresh raises their notifications; a
 * client disconnect triggers Refresh on the main thread. While the hub simulator is active, a
 * repeating 120 ms dispatcher timer copies each simulated motor's state into Gauges, and
 * StartGauges and StopGauges control that timer.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MelreVan.Remote.Models;
using MelreVan.Remote.Services;
using MelreVan.Remote.Simulation;
using MelreVan.Remote.Spike;

namespace MelreVan.Remote.ViewModels;

/// <summary>
/// The remote-control drive page's view model. Two modes, like a game controller:
/// setup mode (default) — any press opens its configuration dialog;
/// drive mode — the directional arrows are held-to-move, the face buttons run on a tap.
/// </summary>
public partial class JoystickViewModel : ObservableObject
{
    private static readonly Brush LinkOnBrush = new SolidColorBrush(Color.FromArgb("#3DD68C"));
    private static readonly Brush LinkOffBrush = new SolidColorBrush(Color.FromArgb("#7090CC"));

    private readonly RobotController _robot;
    private readonly ProfileStore _store;
    private readonly HubSimulator _simulator;

    private IDispatcherTimer? _gaugeTimer;

    public JoystickViewModel(RobotController robot, ProfileStore store, HubSimulator simulator)
    {
        _robot = robot;
        _store = store;
        _simulator = simulator;

        // a link drop may be raised off the UI thread and LinkDotBrush is a UI-thread type.
        _robot.Client.Disconnected += (_, _) => MainThread.BeginInvokeOnMainThread(Refresh);

        // Creates one gauge per name in Labels.PortNames, in that order. UpdateGauges indexes
        // Gauges by motor.Index, so simulated motor indices must fall within this count and follow
        // the same order.
        foreach (var name in Labels.PortNames)
            Gauges.Add(new MotorGauge(name));
    }

    public ObservableCollection<MotorGauge> Gauges { get; } = new();

    [ObservableProperty] private bool _setupMode = true;
    partial void OnSetupModeChanged(bool value)
    {
        OnPropertyChanged(nameof(DriveMode));
        OnPropertyChanged(nameof(ModeHint));
        // Entering setup mode fires an emergency stop without awaiting it. This is needed because
        // ArrowReleaseAsync returns early in setup mode, so a motor started by a held arrow would
        // otherwise receive no release.
        if (value) _ = _robot.EmergencyStopAsync();
    }

    public bool DriveMode => !SetupMode;

    [ObservableProperty] private string _status = "غير متصل بالهاب";
    [ObservableProperty] private string _activeKey = string.Empty;
    [ObservableProperty] private bool _showSimulator;
    [ObservableProperty] private string _simulatorState = string.Empty;
    [ObservableProperty] private string _motorLine = string.Empty;

    /// <summary>
    /// This, LinkDotBrush and LinkLabel raise no notifications of their own. Refresh must be called
    /// for bindings to pick up a connection change.
    /// </summary>
    public bool IsReady => _robot.IsProgramRunning;

    public Brush LinkDotBrush => _robot.IsProgramRunning ? LinkOnBrush : LinkOffBrush;

    public string LinkLabel => _robot.IsProgramRunning ? "متصل" : "غير متصل";

    public void StartGauges(IDispatcher dispatcher)
    {
        // The gauge panel shows only when the simulator is active and a program is running;
        // otherwise the method returns without starting the timer.
        ShowSimulator = _simulator.IsActive && _robot.IsProgramRunning;
        if (!ShowSimulator) return;

        // The timer is created once from the first dispatcher passed in, and later calls restart
        // the same instance.
        _gaugeTimer ??= CreateTimer(dispatcher);
        _gaugeTimer.Start();
    }

    public void StopGauges() => _gaugeTimer?.Stop();

    private IDispatcherTimer CreateTimer(IDispatcher dispatcher)
    {
        var timer = dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(120);
        timer.IsRepeating = true;
        timer.Tick += (_, _) => UpdateGauges();
        return timer;
    }

    private void UpdateGauges()
    {
        // With no active simulation or no runtime, the tick hides the panel and stops its own
        // timer, so gauges stop refreshing until StartGauges runs again.
        var runtime = _simulator.Active?.Runtime;
        if (runtime is null)
        {
            ShowSimulator = false;
            StopGauges();
            return;
        }

        foreach (var motor in runtime.Motors)
        {
            var gauge = Gauges[motor.Index];
            gauge.Velocity = motor.Velocity.ToString();
            gauge.Position = $"{motor.Position:0}°";
            gauge.IsRunning = motor.IsRunning;
        }

        SimulatorState = runtime.DescribeState();

        // Lists only motors whose port the current profile gives a role other than Unused, casting
        // the motor index to SpikePort for the lookup. Two assigned motors give two "PortName
        // Velocity" entries joined by the dot separator; none gives the fixed placeholder text.
        var assigned = runtime.Motors
            .Where(m => _store.Current.GetPort((SpikePort)m.Index).Role != MotorRole.Unused)
            .Select(m => $"{m.PortName} {m.Velocity}")
            .ToList();
        MotorLine = assigned.Count > 0 ? string.Join("   ·   ", assigned) : "لا محركات معيّنة";
    }

    // ----- titles of the mode switch -----
    public string ModeHint => SetupMode
        ? "وضع الإعداد: اضغط أي زر لفتح نافذة إعداده."
        : "وضع القيادة: استمر بالضغط على السهم ليتحرك الروبوت، وارفع إصبعك ليتوقف.";

    // ----- current settings summaries, shown under each control -----
    public string UpSummary => Labels.Summarize(_store.Current.GetArrow(ArrowKey.Up));
    public string DownSummary => Labels.Summarize(_store.Current.GetArrow(ArrowKey.Down));
    public string LeftSummary => Labels.Summarize(_store.Current.GetArrow(ArrowKey.Left));
    public string RightSummary => Labels.Summarize(_store.Current.GetArrow(ArrowKey.Right));
    public string TriangleSummary => Labels.Summarize(_store.Current.GetButton(FaceButton.Triangle));
    public string CircleSummary => Labels.Summarize(_store.Current.GetButton(FaceButton.Circle));
    public string CrossSummary => Labels.Summarize(_store.Current.GetButton(FaceButton.Cross));
    public string SquareSummary => Labels.Summarize(_store.Current.GetButton(FaceButton.Square));

    /// <summary>
    /// Re-raises every derived property, then rebuilds Status from the connection state. It touches
    /// bound UI properties, which is why the Disconnected handler dispatches it to the main thread.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(LinkDotBrush));
        OnPropertyChanged(nameof(LinkLabel));
        OnPropertyChanged(nameof(UpSummary));
        OnPropertyChanged(nameof(DownSummary));
        OnPropertyChanged(nameof(LeftSummary));
        OnPropertyChanged(nameof(RightSummary));
        OnPropertyChanged(nameof(TriangleSummary));
        OnPropertyChanged(nameof(CircleSummary));
        OnPropertyChanged(nameof(CrossSummary));
        OnPropertyChanged(nameof(SquareSummary));

        Status = _robot.IsProgramRunning
            ? "جاهز — " + _robot.Client.DeviceName
            : "غير متصل بالهاب — افتح صفحة الاتصال";
    }

    /// <summary>An arrow's touch-down: only fires in drive mode.</summary>
    public async Task ArrowHoldAsync(ArrowKey key)
    {
        // In drive mode without a running program, EnsureReady writes the not-connected status and
        // no press is sent.
        if (SetupMode || !EnsureReady()) return;
        ActiveKey = Labels.ArrowGlyph(key);
        await _robot.PressArrowAsync(key);
    }

    /// <summary>An arrow's touch-up: stops only if still in drive mode (releasing in setup mode is silent).</summary>
    public async Task ArrowReleaseAsync(ArrowKey key)
    {
        // Unlike the hold, release does not go through EnsureReady, so lifting a finger while
        // disconnected leaves Status unchanged.
        if (SetupMode || !_robot.IsProgramRunning) return;
        ActiveKey = string.Empty;
        await _robot.ReleaseArrowAsync(key);
    }

    /// <summary>An arrow's tap: opens its configuration dialog (setup mode only).</summary>
    public async Task ArrowTapAsync(ArrowKey key)
    {
        if (!SetupMode) return;
        // The enum name of the key becomes the key query parameter of the configuration page
        // route.
        await Shell.Current.GoToAsync($"{nameof(Views.ArrowConfigPage)}?key={key}");
    }

    public async Task FaceButtonTappedAsync(FaceButton key)
    {
        if (SetupMode)
        {
            await Shell.Current.GoToAsync($"{nameof(Views.ButtonConfigPage)}?key={key}");
            return;
        }

        // A face button that isn't configured only reports that in Status; a configured one runs
        // through the controller and then shows the key with its summary.
        if (!EnsureReady()) return;

        var config = _store.Current.GetButton(key);
        if (!config.Configured)
        {
            Status = Labels.Face(key) + " غير معيّن بعد.";
            return;
        }

        ActiveKey = Labels.FaceGlyph(key);
        await _robot.RunButtonAsync(config);
        Status = Labels.Face(key) + " ← " + Labels.Summarize(config);
    }

    [RelayCommand]
    private async Task StopAllAsync()
    {
        ActiveKey = string.Empty;
        // The stop is sent whether or not a program is running. ActiveKey is cleared before the
        // await, so the highlight disappears at once.
        await _robot.EmergencyStopAsync();
        Status = "تم إيقاف كل المحركات.";
    }

    /// <summary>
    /// Common precondition: a program is running on the Hub.
    /// </summary>
    private bool EnsureReady()
    {
        if (_robot.IsProgramRunning) return true;
        Status = "غير متصل بالهاب — افتح صفحة الاتصال أولًا.";
        return false;
    }
}
