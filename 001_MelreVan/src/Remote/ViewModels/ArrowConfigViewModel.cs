using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using MelreVan.Remote.Models;
using MelreVan.Remote.Services;
using MelreVan.Remote.Spike;

namespace MelreVan.Remote.ViewModels;

/// <summary>
/// One arrow (▲/▼/◀/▶): what it makes the robot do, the speed it does it at, a live
/// preview of the resulting wheel speeds, and a test. Pushed from the drive page with
/// <c>?key=Up</c>.
/// </summary>
public partial class ArrowConfigViewModel : ObservableObject, IQueryAttributable
{
    private readonly ProfileStore _store;
    private readonly RobotController _robot;
    private ArrowKey _key;

    // The moves the dropdown lists, as display strings.
    public string[] MoveNames => Labels.DriveMoves;

    /// <summary>The index the move dropdown is bound to - <see cref="DriveMove"/> in order.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTurnRate))]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private int _moveIndex;

    [ObservableProperty] private string _title = "إعداد السهم";
    [ObservableProperty] private string _glyph = "▲";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpeedText))]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private double _speedPercent = 60;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TurnRateText))]
    [NotifyPropertyChangedFor(nameof(Preview))]
    private double _turnRatePercent = 60;

    [ObservableProperty] private string _status = string.Empty;

    /// <summary>True while a test is running, so a second tap can't queue a second run.</summary>
    [ObservableProperty] private bool _isTesting;

    public ArrowConfigViewModel(ProfileStore store, RobotController robot)
    {
        _store = store;
        _robot = robot;
    }

    /// <summary>Only the turning moves have a speed ratio between the two wheels.</summary>
    public bool ShowTurnRate => (DriveMove)MoveIndex is DriveMove.ArcLeft or DriveMove.ArcRight;

    public string SpeedText => $"{(int)SpeedPercent}%";
    public string TurnRateText => $"{(int)TurnRatePercent}%";

    // The resulting wheel speeds, so the slider reads as actual numbers.
    public string Preview
    {
        get
        {
            // Recomputed from a fresh snapshot on every read; moving, speed and turn rate all
            // raise a change for this property.
            var (left, right) = _robot.ComputeVelocities(Snapshot());
            return $"سرعة المحرك الأيسر {left} درجة/ث · الأيمن {right} درجة/ث";
        }
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("key", out var raw)
            && Enum.TryParse<ArrowKey>(raw?.ToString(), out var key))
        {
            _key = key;
        }

        // When the query has no key, or a key that does not parse, the arrow from the previous
        // visit (or the default ArrowKey) is loaded instead.
        var config = _store.Current.GetArrow(_key);

        Title = Labels.Arrow(_key);
        Glyph = Labels.ArrowGlyph(_key);

        // The cast relies on the dropdown entries in MoveNames following the DriveMove order, so
        // index and enum value match.
        MoveIndex = (int)config.Move;
        SpeedPercent = config.SpeedPercent;
        TurnRatePercent = config.TurnRatePercent;
        Status = config.Configured ? string.Empty : "لم يُعيَّن هذا السهم بعد.";
    }

    /// <summary>The choices on screen, as an unsaved arrow.</summary>
    private ArrowConfig Snapshot() => new()
    {
        Key = _key,
        Move = (DriveMove)MoveIndex,
        SpeedPercent = (int)Math.Round(SpeedPercent),
        TurnRatePercent = (int)Math.Round(TurnRatePercent),
        Configured = true,
    };

    /// <summary>Runs this arrow on the robot right now, without saving it.</summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        if (!_robot.IsProgramRunning)
        {
            Status = "الاختبار يحتاج اتصالًا بالهاب.";
            return;
        }

        // The guard comes after the connection check so a tap while disconnected still shows the
        // connection message even mid-test.
        if (IsTesting)
        {
            return;
        }

        IsTesting = true;
        Status = "جارٍ الاختبار…";

        try
        {
            // The test runs for 1500 and cannot be cancelled from here, since default is passed as
            // the token.
            await _robot.TestArrowAsync(Snapshot(), 1500, default);
            Status = "انتهى الاختبار.";
        }
        catch (Exception ex)
        {
            Status = "فشل الاختبار: " + ex.Message;
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>Saves this arrow into the profile and hands the profile back to the drive page.</summary>
    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // The arrow object held in the profile is edited in place rather than replaced, so other
        // holders of the same profile see the change.
        var config = _store.Current.GetArrow(_key);
        var edited = Snapshot();

        config.Move = edited.Move;
        config.SpeedPercent = edited.SpeedPercent;
        config.TurnRatePercent = edited.TurnRatePercent;
        config.Configured = true;

        await _store.SaveAsync();

        // The drive handlers read the profile from the RobotController; keep it in step with the store.
        _robot.Profile = _store.Current;

        await Shell.Current.GoToAsync("..");
    }

    /// <summary>Leaves without saving; the drive page carries the profile it already had.</summary>
    [RelayCommand]
    private static Task CancelAsync() => Shell.Current.GoToAsync("..");
}
