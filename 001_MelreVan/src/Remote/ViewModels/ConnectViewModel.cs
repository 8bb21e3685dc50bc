using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using MelreVan.Remote.Services;
using MelreVan.Remote.Simulation;
using MelreVan.Remote.Spike;
using MelreVan.Services;

namespace MelreVan.Remote.ViewModels;

public partial class ConnectViewModel : ObservableObject
{
    private readonly RobotController _robot;
    private readonly ProfileStore _store;
    private readonly HubSimulator _simulator;

    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showAllDevices;
    [ObservableProperty] private double _uploadProgress;
    [ObservableProperty] private bool _showDetails;
    [ObservableProperty] private string _status = "غير متصل";
    [ObservableProperty] private string _hubDetails = string.Empty;

    // ── What this screen is saying right now ───────────────────────
    [ObservableProperty] private string _phase = "idle";
    [ObservableProperty] private string _phaseTitle = "صِل الهاب بالهاتف";
    [ObservableProperty] private string _phaseText =
        "شغّل الهاب واضغط زر البلوتوث فيه حتى يومض، ثم اضغط «صِل».";

    public bool IsIdle => Phase == "idle";
    public bool IsWorking => Phase == "working";
    public bool IsOk => Phase == "ok";
    public bool IsFailed => Phase == "failed";

    /// <summary>
    /// The four Is* flags are computed from Phase, so each change of Phase has to raise them by
    /// hand or bound views would keep the old state.
    /// </summary>
    partial void OnPhaseChanged(string value)
    {
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(IsOk));
        OnPropertyChanged(nameof(IsFailed));
    }

    /// <summary>
    /// Only turning the filter off needs work here; turning it on just lets later scan results
    /// through, and the simulator entry is never removed.
    /// </summary>
    partial void OnShowAllDevicesChanged(bool value)
    {
        if (value) return;
        // Walks backwards so RemoveAt does not shift the items still to be checked.
        for (var i = Devices.Count - 1; i >= 0; i--)
        {
            if (!Devices[i].IsSpikeHub && !Devices[i].IsSimulator)
                Devices.RemoveAt(i);
        }
    }

    /// <summary>
    /// Callers include events and async continuations that may not be on the UI thread, so all
    /// three texts are set together on the main thread.
    /// </summary>
    private void Show(string phase, string title, string text)
        => MainThread.BeginInvokeOnMainThread(() =>
        {
            Phase = phase;
            PhaseTitle = title;
            PhaseText = text;
        });

    /// Say what went wrong in words, and what to DO about it. Never an
    /// exception. A five-year-old cannot read "InvalidOperationException".
    private void Fail(string why, string whatToDo)
    {
        Append("فشل: " + why);
        Show("failed", why, whatToDo);
    }

    public ObservableCollection<HubScanResult> Devices { get; } = new();
    public ObservableCollection<string> LogLines { get; } = new();

    public bool IsConnected => _robot.IsConnected;
    public bool IsReady => _robot.IsProgramRunning;

    public ConnectViewModel(RobotController robot, ProfileStore store, HubSimulator simulator)
    {
        _robot = robot;
        _store = store;
        _simulator = simulator;

        _robot.Client.Log += (_, m) => Append(m);
        _robot.Status += (_, m) => Append(m);
        _robot.Client.ConsoleOutput += (_, t) => Append("‹الهاب› " + t.Trim());
        _simulator.Trace += (_, m) => Append("‹محاكي› " + m);
        // The disconnect may be raised off the UI thread. Only a connection that had reached "ok"
        // becomes a failure screen; a drop during "working" is left to the connect path's own
        // catch.
        _robot.Client.Disconnected += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            Status = "انقطع الاتصال";
            HubDetails = string.Empty;
            if (Phase == "ok")
                Show("failed", "انقطع الاتصال بالهاب", "ربما ابتعد الهاب أو انطفأ. شغّله واضغط «صِل».");
            RefreshConnectionState();
        });

        ResetDeviceList();
    }

    private void ResetDeviceList()
    {
        Devices.Clear();
        Devices.Add(HubScanResult.Simulator());
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Guards against a second scan starting while one is still running; IsScanning is cleared
        // in the finally.
        if (IsScanning) return;

        // The very first tap used to die here, silently, for anyone who
        // had not granted the permission – which is everyone, the first tap.
        var (granted, why) = await MainThread.InvokeOnMainThreadAsync(BluetoothPermissions.RequestAsync);
        if (!granted)
        {
            Status = why;
            Append(why);
            return;
        }

        if (_robot.Client.BluetoothState != Plugin.BLE.Abstractions.Contracts.BluetoothState.On)
        {
            Status = "البلوتوث غير مفعّل. فعّله من إعدادات الجهاز، أو استخدم الهاب المحاكى بالأعلى.";
            Append(Status);
            return;
        }

        // Clears results from any earlier scan but puts the simulator entry back, so it is always
        // offered even when Bluetooth finds nothing.
        ResetDeviceList();
        IsScanning = true;
        Status = "جارٍ البحث عن الهاب…";

        try
        {
            await _robot.Client.ScanAsync(result => MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!result.IsSpikeHub && !ShowAllDevices) return;
                Devices.Add(result);
            }), TimeSpan.FromSeconds(12), default);
            // The simulator entry is always in the list, so it is left out of the count; with zero
            // real devices the "not found" hint is shown.
            var hubs = Devices.Count(d => !d.IsSimulator);
            Status = hubs == 0
                ? "لم يُعثر على هاب. شغّل الهاب واضغط زر البلوتوث حتى يومض، ثم أعد البحث."
                : $"تم العثور على {hubs} جهاز.";
        }
        catch (Exception ex)
        {
            Status = "فشل البحث: " + ex.Message;
            Append(Status);
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    private async Task ConnectAsync(HubScanResult? result)
    {
        // A null selection or a connect already in progress is ignored, so one hub is never
        // dialled twice at once.
        if (result is null || IsBusy) return;

        IsBusy = true;
        UploadProgress = 0;
        try
        {
            // Stop scanning before dialling — Plugin.BLE fails to connect mid-scan.
            await _robot.Client.StopScanAsync();
            IsScanning = false;

            _robot.Profile = _store.Current;
            var progress = new Progress<double>(p =>
                MainThread.BeginInvokeOnMainThread(() => UploadProgress = p));

            await _robot.ConnectAndPrepareAsync(result, _simulator.CreateLink, progress);

            Status = result.IsSimulator ? "جاهز — الهاب المحاكى" : "جاهز — " + result.Name;
            Show("ok", "متصل ✓", "الهاب «" + result.Name + "» جاهز. قُد الروبوت!");
            // Real hardware only – the simulator proves nothing about the
            // Bluetooth stack or the radio, and must not count as progress.
            if (!result.IsSimulator) ProgressService.MarkHubConnected();
            var info = _robot.Client.Info;
            HubDetails = info is null
                ? string.Empty
                : $"البرنامج الثابت {info.FirmwareVersion} · RPC {info.RpcVersion} · حزمة {info.MaxPacketSize}B · جزء {info.MaxChunkSize}B";
        }
        catch (Exception ex)
        {
            // Say what went wrong IN WORDS – the snackbar used to show only
            // the word "failed" and nothing else, so an outdated hub
            // firmware (the usual cause) looked like a broken app.
            Status = "فشل الاتصال: " + ex.Message;
            Append(Status);
            // Disconnect errors are dropped so that the original failure message is the one that
            // stays on screen.
            try { await _robot.Client.DisconnectAsync(); } catch { }
        }
        finally
        {
            IsBusy = false;
            RefreshConnectionState();
        }
    }

    /// One button between a child and the Bluetooth sign: find the hub,
    /// and connect to it. He should not have to know what a "device"
    /// is, let alone pick one out of a list of them.
    [RelayCommand]
    private async Task QuickConnectAsync(string? mode)
    {
        // IsWorking covers the permission and scan steps before IsBusy is set, so both are checked
        // to block a second tap during the whole flow.
        if (IsWorking || IsBusy) return;
        // Any mode other than "sim", including null, takes the real Bluetooth path.
        var simulated = mode == "sim";

        Show("working", "لحظة…",
            simulated ? "أجهّز الهاب التجريبي" : "أتأكد من البلوتوث");

        HubScanResult? hub;
        if (simulated)
        {
            hub = HubScanResult.Simulator();
        }
        else
        {
            var (allowed, _) = await MainThread.InvokeOnMainThreadAsync(BluetoothPermissions.RequestAsync);
            if (!allowed)
            {
                Fail("الهاتف لم يسمح باستخدام البلوتوث",
                    "اضغط «صِل» مرة أخرى، واختر «سماح» حين يسألك الهاتف عن الأجهزة القريبة.");
                return;
            }

            if (_robot.Client.BluetoothState != Plugin.BLE.Abstractions.Contracts.BluetoothState.On)
            {
                Fail("البلوتوث مطفأ في الهاتف",
                    "شغّل البلوتوث من أعلى شاشة الهاتف، ثم اضغط «صِل».");
                return;
            }

            Show("working", "أبحث عن الهاب…", "أبقِ الهاب قريباً من الهاتف وضوء البلوتوث يومض");

            hub = await FindHubAsync();
            if (hub is null)
            {
                Fail("لم أجد الهاب",
                    "شغّل الهاب، واضغط زر البلوتوث فيه حتى يومض أزرق، وقرّبه من الهاتف. ثم اضغط «صِل».");
                return;
            }
        }

        IsBusy = true;
        UploadProgress = 0;
        try
        {
            // A hub from an earlier session may still be connected: drop it first.
            if (IsConnected) await _robot.Client.DisconnectAsync();

            Show("working", "وجدت الهاب!", "أجهّزه للقيادة، لا تطفئه");

            _robot.Profile = _store.Current;
            var progress = new Progress<double>(p =>
                MainThread.BeginInvokeOnMainThread(() => UploadProgress = p));

            // Connect and prepare are given 60 s in total; running past that raises
            // OperationCanceledException, which Explain reports as "the hub did not answer".
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await _robot.ConnectAndPrepareAsync(hub, _simulator.CreateLink, progress, timeout.Token);

            Status = "جاهز — " + hub.Name;
            var info = _robot.Client.Info;
            HubDetails = info is null
                ? string.Empty
                : $"البرنامج الثابت {info.FirmwareVersion} · RPC {info.RpcVersion} · حزمة {info.MaxPacketSize}B · جزء {info.MaxChunkSize}B";
            Show("ok", "متصل ✓", simulated
                ? "الهاب التجريبي جاهز. جرّب الجويستك بلا روبوت."
                : "الهاب «" + hub.Name + "» جاهز. قُد الروبوت!");
            if (!simulated) ProgressService.MarkHubConnected(); // only the real radio counts
        }
        catch (Exception ex)
        {
            Append("فشل الاتصال: " + ex.Message);
            var (why, todo) = Explain(ex);
            Fail(why, todo);
            // Any half-open link is closed so the next tap starts from a clean state; errors from
            // this cleanup are not allowed to replace the message already shown.
            try { await _robot.Client.DisconnectAsync(); } catch { }
        }
        finally
        {
            IsBusy = false;
            RefreshConnectionState();
        }
    }

    /// What went wrong, in a child's words – and what he can do about it.
    private static (string why, string todo) Explain(Exception ex) => ex switch
    {
        OperationCanceledException or TimeoutException =>
            ("الهاب لم يرد",
             "أطفئ الهاب وشغّله من جديد، ثم اضغط «صِل»."),
        IOException io when io.Message.Contains("انقطع") =>
            ("انقطع الاتصال قبل أن يكتمل",
             "قرّب الهاب من الهاتف، وتأكد أن بطاريته مشحونة، ثم اضغط «صِل»."),
        IOException =>
            ("الهاب لم يشغّل برنامج القيادة",
             "أعد تشغيل الهاب. إن تكرر ذلك فقد يحتاج تحديثاً من تطبيق LEGO SPIKE 3 مرة واحدة."),
        InvalidOperationException =>
            ("الهاب مشغول بجهاز آخر",
             "افصله من أي جهاز أو تطبيق آخر، ثم اضغط «صِل»."),
        _ =>
            ("تعذّر الاتصال بالهاب",
             "أطفئ الهاب وشغّله، وتأكد أنه ليس متصلاً بجهاز آخر، ثم اضغط «صِل»."),
    };

    /// Scan until a hub is seen, then stop early. Returns the strongest hub
    /// that was heard, or none. A child taps once: it is not his job to know
    /// that there is such a thing as a "scan".
    private async Task<HubScanResult?> FindHubAsync()
    {
        HubScanResult? best = null;
        using var cts = new CancellationTokenSource();

        IsScanning = true;
        try
        {
            var scan = _robot.Client.ScanAsync(r =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Keep the list honest, in case anyone is still looking at it.
                    if (r.IsSpikeHub || ShowAllDevices) Devices.Add(r);
                });
                if (!r.IsSpikeHub) return;

                // The scan callback may run off the main thread, so the best-RSSI pick is guarded
                // by a lock; cts is only a convenient lock object here.
                lock (cts)
                {
                    if (best is null || r.Rssi > best.Rssi) best = r;
                }

                // One hub, close by: stop, and do not make him wait
                // out the whole scan. He is already waiting.
                cts.CancelAfter(TimeSpan.FromSeconds(1.5));
            }, TimeSpan.FromSeconds(12), cts.Token);

            // Cancellation is the normal way this scan ends once a hub is found, so it is
            // swallowed here, and best is returned as collected.
            try { await scan; }
            catch (OperationCanceledException) { }
        }
        catch (Exception ex)
        {
            Append("فشل البحث: " + ex.Message);
        }
        finally
        {
            IsScanning = false;
        }

        // Null means no hub was heard; the caller turns that into a "hub not found" message rather
        // than an exception.
        return best;
    }

    [RelayCommand]
    private void ToggleDetails() => ShowDetails = !ShowDetails;

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        IsBusy = true;
        try
        {
            // Motors are stopped first, then the program in the profile's slot, and only then the
            // link, so the robot is not left driving once control is gone. A hub that does not
            // answer the stops is still let go.
            try
            {
                await _robot.EmergencyStopAsync();
                await _robot.Client.StopProgramAsync((byte)_robot.Profile.Slot);
            }
            catch (Exception ex) { Append("خطأ أثناء قطع الاتصال: " + ex.Message); }
            await _robot.Client.DisconnectAsync();
            // Called on every disconnect, whether the hub was real or simulated.
            _simulator.Release();
            Status = "غير متصل";
            HubDetails = string.Empty;
            // Resets the screen to its starting texts, which match the initial field values.
            Show("idle", "صِل الهاب بالهاتف", "شغّل الهاب واضغط زر البلوتوث فيه حتى يومض، ثم اضغط «صِل».");
        }
        catch (Exception ex)
        {
            Append("خطأ أثناء قطع الاتصال: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
            RefreshConnectionState();
        }
    }

    [RelayCommand]
    private void ClearLog() => LogLines.Clear();

    /// <summary>
    /// IsConnected and IsReady are read from the robot and have no change events of their own, so
    /// they are re-raised after each connect or disconnect.
    /// </summary>
    private void RefreshConnectionState()
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsReady));
    }

    private void Append(string message)
    {
        // Each message is written to the persistent log at once; only the on-screen list goes
        // through the UI thread.
        AppLog.Write(message);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // New lines go at the top, and the list is capped at 200 by removing the oldest from
            // the bottom; for example, adding line 201 drops the oldest one.
            LogLines.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
            while (LogLines.Count > 200) LogLines.RemoveAt(LogLines.Count - 1);
        });
    }
}
