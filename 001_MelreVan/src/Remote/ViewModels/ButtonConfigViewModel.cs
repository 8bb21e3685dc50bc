/*
 * A view model for editing the motor command bound to one face button. Shell navigation passes a
 * "key" query, and ApplyQueryAttributes loads that button's stored config into bindable indexes
 * and text. Edits raise change notifications that refresh the port hint, speed text and command
 * preview. Snapshot turns the current fields into a ButtonConfig. TestAsync sends that config to
 * the robot without saving, while ConfirmAsync copies it into the stored profile, saves, hands the
 * profile to the robot and navigates back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using MelreVan.Remote.Models;
using MelreVan.Remote.Services;
using MelreVan.Remote.Spike;

namespace MelreVan.Remote.ViewModels;

/// التحكّم اليدوي بزرٍ واحد: منفذ + اتجاه + سرعة + شغّل لمدة • اختبار ثم تثبيت (MVVM Toolkit).
public partial class ButtonConfigViewModel : ObservableObject, IQueryAttributable
{
    readonly ProfileStore _store;
    readonly RobotController _robot;
    /// <summary>
    /// Stays at its default enum value when the query has no parsable "key", so the first button's
    /// config is loaded in that case.
    /// </summary>
    FaceButton _key;

    [ObservableProperty] string _title = "إعداد الزر";
    [ObservableProperty] string _glyph = "△";
    /// <summary>
    /// The index fields are cast straight to SpikePort, RunMode and StopBehavior, so each picker's
    /// label order must match its enum's order.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PortHint))] [NotifyPropertyChangedFor(nameof(Preview))] int _portIndex = 2;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Preview))] int _directionIndex; // 0 أمام، 1 خلف
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SpeedText))] [NotifyPropertyChangedFor(nameof(Preview))] double _speedPercent = 50;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowAmount))] [NotifyPropertyChangedFor(nameof(ShowMotion))] [NotifyPropertyChangedFor(nameof(AmountLabel))] [NotifyPropertyChangedFor(nameof(Preview))] int _modeIndex;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Preview))] string _amountText = "1";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Preview))] int _stopBehaviorIndex;

    [ObservableProperty] string _status = string.Empty;
    [ObservableProperty] bool _isTesting;

    public string[] PortNames => Labels.PortNames;
    public string[] DirectionNames => Labels.Directions;
    public string[] ModeNames => Labels.RunModes;
    public string[] StopNames => Labels.StopBehaviors;

    public ButtonConfigViewModel(ProfileStore store, RobotController robot)
    {
        _store = store;
        _robot = robot;
    }

    /// <summary>
    /// Only these modes use Amount, and ConfirmAsync relies on this flag to decide whether a
    /// positive amount is required.
    /// </summary>
    public bool ShowAmount => (RunMode)ModeIndex is RunMode.Rotations or RunMode.Degrees or RunMode.Seconds;
    public bool ShowMotion => (RunMode)ModeIndex != RunMode.Stop;

    public string AmountLabel => (RunMode)ModeIndex switch
    {
        RunMode.Rotations => "عدد اللفات (يقبل الكسور العشرية، مثال 2.5)",
        RunMode.Degrees => "عدد الدرجات (مثال 90)",
        RunMode.Seconds => "عدد الثواني (يقبل الكسور، مثال 1.5)",
        _ => string.Empty,
    };

    /// <summary>
    /// The cast truncates while Snapshot rounds, so a slider value of 49.7 shows "49%" but sends
    /// 50.
    /// </summary>
    public string SpeedText => $"{(int)SpeedPercent}%";

    public string PortHint
    {
        get
        {
            // Reads the live profile on every access, so the hint follows the port roles as they
            // are currently stored.
            var pc = _store.Current.GetPort((SpikePort)PortIndex);
            var role = PortRow.RoleNames[(int)pc.Role];
            var label = string.IsNullOrWhiteSpace(pc.Label) ? string.Empty : $" «{pc.Label}»";
            // Warns when the port already drives a wheel, because a button command
            // on it would conflict with driving.
            return pc.Role is MotorRole.DriveLeft or MotorRole.DriveRight
                ? $"⚠ المنفذ {pc.Port} معيّن حاليًا كـ {role}{label} — استخدامه هنا سيتعارض مع القيادة."
                : $"المنفذ {pc.Port}: {role}{label}";
        }
    }

    public string Preview => "الأمر المُرسل إلى الهاب: " + _robot.DescribeButtonCommand(Snapshot());

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A null value gives a null string, which fails TryParse and leaves _key unchanged.
        if (query.TryGetValue("key", out var raw) && Enum.TryParse(raw?.ToString(), out FaceButton key))
            _key = key;

        var cfg = _store.Current.GetButton(_key);
        Title = Labels.Face(_key);
        Glyph = Labels.FaceGlyph(_key);
        PortIndex = (int)cfg.Port;
        DirectionIndex = cfg.Reverse ? 1 : 0;
        SpeedPercent = cfg.SpeedPercent;
        ModeIndex = (int)cfg.Mode;
        // Formatted in the current culture, so 2.5 may appear as "2,5". ParsedAmount turns that
        // comma back into a point.
        AmountText = cfg.Amount.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        StopBehaviorIndex = (int)cfg.StopBehavior;
        Status = cfg.Configured ? string.Empty : "لم يُعيَّن هذا الزر بعد.";
    }

    private double ParsedAmount
    {
        get
        {
            // Arabic decimal separators and commas both become '.', so "2٫5" and "2,5" parse as
            // 2.5. A grouping comma is read as a decimal point, so "1,000" becomes 1. Negative
            // values lose their sign, and text that cannot be parsed gives 0.
            var text = (AmountText ?? string.Empty).Trim().Replace('٫', '.').Replace(',', '.');
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? Math.Abs(v) : 0;
        }
    }

    /// <summary>
    /// Always marked as configured. The preview and TestAsync use this object without writing it to
    /// the store.
    /// </summary>
    private ButtonConfig Snapshot() => new()
    {
        Key = _key,
        Port = (SpikePort)PortIndex,
        Reverse = DirectionIndex == 1,
        SpeedPercent = (int)Math.Round(SpeedPercent),
        Mode = (RunMode)ModeIndex,
        Amount = ParsedAmount,
        StopBehavior = (StopBehavior)StopBehaviorIndex,
        Configured = true,
    };

    [RelayCommand]
    private async Task TestAsync()
    {
        // Checked before the IsTesting guard, so a disconnected hub only updates the status
        // message.
        if (!_robot.IsProgramRunning)
        {
            Status = "الاختبار يحتاج اتصالًا بالهاب.";
            return;
        }

        // Ignores repeated taps while a test is still awaiting the hub.
        if (IsTesting) return;
        IsTesting = true;
        Status = "جارٍ الاختبار…";
        try
        {
            var snapshot = Snapshot();
            await _robot.RunButtonAsync(snapshot);
            if (snapshot.Mode == RunMode.Continuous)
            {
                await Task.Delay(1500);
                // The stop command reuses the tested port and stop behavior. Every other field
                // keeps its ButtonConfig default.
                await _robot.RunButtonAsync(new ButtonConfig { Key = _key, Port = snapshot.Port, Mode = RunMode.Stop, StopBehavior = snapshot.StopBehavior });
                Status = "انتهى الاختبار (أُوقف التشغيل المستمر بعد ثانية ونصف).";
            }
            else
            {
                Status = "تم إرسال الأمر إلى الهاب.";
            }
        }
        catch (Exception ex)
        {
            Status = "فشل الاختبار: " + ex.Message;
        }
        finally
        {
            // Runs after success or failure, so the test button becomes usable again.
            IsTesting = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (ShowAmount && ParsedAmount <= 0)
        {
            Status = "أدخل قيمة أكبر من صفر.";
            return;
        }

        // Updates the stored object in place, so Key and any references held elsewhere stay valid.
        var cfg = _store.Current.GetButton(_key);
        var snap = Snapshot();
        cfg.Port = snap.Port;
        cfg.Reverse = snap.Reverse;
        cfg.SpeedPercent = snap.SpeedPercent;
        cfg.Mode = snap.Mode;
        cfg.Amount = snap.Amount;
        cfg.StopBehavior = snap.StopBehavior;
        cfg.Configured = true;

        await _store.SaveAsync();
        // Runs after the save so that the robot uses the same profile instance that was just
        // persisted.
        _robot.Profile = _store.Current;
        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand]
    private static Task CancelAsync() => Shell.Current.GoToAsync("..");
}
