using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelreVan.Core.Build;
using MelreVan.Remote.Models;
using MelreVan.Remote.Services;
using MelreVan.Remote.Spike;
using MelreVan.Simulation;

namespace MelreVan.Remote.ViewModels;

/// <summary>
/// ربط المنافذ: لكل منفذ دور، وسرعة الاختبار العامة. الحفظ يرسل الإعداد إلى الهاب
/// إن كان متصلًا، والإعادة ترجع الإعداد الافتراضي. «من الباني» يجلب ما ركّبته في الباني،
/// و«اختبار» يحرك الروبوت فعليًا.
/// </summary>
public partial class PortSetupViewModel : ObservableObject
{
    /// <summary>
    /// The profile is shared with the robot controller: save, reset and test assign
    /// `_store.Current` to `_robot.Profile` so the controller sees the latest settings.
    /// </summary>
    private readonly ProfileStore _store;
    private readonly RobotController _robot;
    public string[] RoleNames => PortRow.RoleNames;

    public ObservableCollection<PortRow> Ports { get; } = [];

    [ObservableProperty] private double _maxVelocity;
    [ObservableProperty] private string _status = string.Empty;

    public PortSetupViewModel(ProfileStore store, RobotController robot)
    {
        _store = store;
        _robot = robot;
        _maxVelocity = store.Current.MaxVelocity;
        Reload();
    }

    /// <summary>تحميل المنافذ من الملف الشخصي مرتبةً حسب المنفذ.</summary>
    public void Reload()
    {
        Ports.Clear();
        // Rows are rebuilt in port order whatever order the profile stores them in, so the list
        // always reads the same way.
        foreach (var config in _store.Current.Ports.OrderBy(p => p.Port))
            Ports.Add(new PortRow(config));
        MaxVelocity = _store.Current.MaxVelocity;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The slider value is a double but the profile holds an int, so it is rounded here; for
        // example 47.5 becomes 48 under the default midpoint rounding to even.
        _store.Current.MaxVelocity = (int)Math.Round(MaxVelocity);
        await _store.SaveAsync();
        _robot.Profile = _store.Current;
        var left = Ports.Count(p => p.RoleIndex == (int)MotorRole.DriveLeft);
        var right = Ports.Count(p => p.RoleIndex == (int)MotorRole.DriveRight);
        // The settings reach the hub only while a program is running on it; otherwise the saved
        // profile waits for the next connection.
        if (_robot.IsProgramRunning)
        {
            await _robot.ApplyProfileAsync();
            Status = $"تم الحفظ والإرسال إلى الهاب — {left} محرك يسار، {right} محرك يمين.";
        }
        else
        {
            Status = $"تم الحفظ — {left} محرك يسار، {right} محرك يمين. سيُرسل الإعداد عند الاتصال.";
        }
    }

    /// <summary>
    /// «من الباني»: المنافذ التي ركّبتها في استوديو الباني تُنقل كما هي — العجلتان
    /// بموقعيهما وخياري عكس اتجاههما، وباقي المحركات محركات حركة.
    /// </summary>
    [RelayCommand]
    private async Task ImportFromBuilderAsync()
    {
        var robot = RobotStore.Design.Derive();
        // Every port is cleared first, so a port the design no longer uses cannot keep an old role
        // or reversal.
        foreach (var port in _store.Current.Ports)
        {
            port.Role = MotorRole.Unused;
            port.Reversed = false;
        }
        // كل محرك مركّب يصبح محرك حركة، ثم تأخذ العجلتان دوريهما.
        foreach (var (port, def) in robot.Devices)
        {
            if (def.Kind != PartKind.Motor) continue;
            _store.Current.GetPort((SpikePort)port).Role = MotorRole.Action;
        }

        // العجلتان بمواقعهما في الباني وخياري عكس اتجاههما.
        if (robot.Check.CanDrive)
        {
            var left = _store.Current.GetPort((SpikePort)robot.Config.LeftWheel);
            var right = _store.Current.GetPort((SpikePort)robot.Config.RightWheel);
            (left.Role, left.Reversed) = (MotorRole.DriveLeft, robot.Config.LeftMirrored);
            (right.Role, right.Reversed) = (MotorRole.DriveRight, robot.Config.RightMirrored);
        }

        // The rows are reloaded before saving because `SaveAsync` counts roles from `Ports`, not
        // from the profile.
        Reload();
        await SaveAsync();
        // This message overwrites the one that `SaveAsync` just set.
        Status = robot.Check.CanDrive
            ? $"أُخذت المنافذ من الباني: العجلة اليسرى {robot.Config.LeftWheel} واليمنى {robot.Config.RightWheel}. جرّب «اختبار الحركة»."
            : "أُخذت المواتير من الباني، لكن الروبوت هناك بلا عجلتين صالحتين: اختر موتوري الحركة يدوياً.";
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        await _store.ResetAsync();
        _robot.Profile = _store.Current;
        Reload();
        Status = "تمت إعادة الضبط إلى الوضع الافتراضي.";
    }

    /// <summary>اختبار الحركة: يرسل السرعة المعروضة فعلًا ثم يحرّك للأمام ثم يلف.</summary>
    [RelayCommand]
    private async Task TestDriveAsync()
    {
        if (!_robot.IsProgramRunning)
        {
            Status = "اتصل بالهاب أولًا من صفحة الاتصال.";
            return;
        }

        // The displayed speed is applied and sent without being saved, so a test can try a speed
        // the user has not committed.
        _store.Current.MaxVelocity = (int)Math.Round(MaxVelocity);
        _robot.Profile = _store.Current;
        await _robot.ApplyProfileAsync();
        Status = "اختبار: للأمام…";
        await _robot.TestArrowAsync(new ArrowConfig
        {
            Move = DriveMove.Forward,
            SpeedPercent = 35
        }, 1000);
        // The short pause between the two moves keeps the forward run and the spin apart.
        await Task.Delay(300);
        Status = "اختبار: دوران لليمين…";
        await _robot.TestArrowAsync(new ArrowConfig
        {
            Move = DriveMove.SpinRight,
            SpeedPercent = 35
        }, 800);
        Status = "انتهى الاختبار. إن تحرك الروبوت عكس المتوقع فعدّل «عكس الاتجاه».";
    }
}
