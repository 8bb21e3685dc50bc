/*
 * Connects to a hub through a SpikeHubClient, uploads a controller program into a slot, starts it
 * and waits for its ready token to show up in console output. It then sends the port profile and
 * single-line text commands ("c", "d", "s", "x", "m", "p") to that slot. Drive commands go through
 * SendDriveAsync, which writes one at a time under a semaphore and drops any send whose generation
 * number is no longer current. While an arrow is held, a heartbeat timer resends its drive
 * command; when nothing is held, a keep-alive timer pings. A client disconnect clears the held
 * state and stops both timers.
 */
using System.Text;
using MelreVan.Remote.Models;

namespace MelreVan.Remote.Spike;

/// <summary>
/// High level control of the robot once programmable mode is active.
///
/// Uploads <see cref="HubProgram"/>, applies the user's port list and
/// thereafter translates joystick output and button presses into single-line
/// text commands for the hub.
/// </summary>
public sealed class RobotController : IAsyncDisposable
{
    /// <summary>
    /// Period at which the heartbeat resends the held drive command while an arrow stays pressed.
    /// </summary>
    private static readonly TimeSpan DriveHeartbeat = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Period of the "p" ping, sent only while the program runs and no drive command is held.
    /// </summary>
    private static readonly TimeSpan KeepAlive      = TimeSpan.FromSeconds(5);

    private readonly SpikeHubClient _client;
    /// <summary>
    /// Rolling tail of hub console output, kept to at most 512 characters and locked on itself. It
    /// is cleared before each program start, so a ready token found later must come from fresh
    /// output.
    /// </summary>
    private readonly StringBuilder _consoleTail = new();
    /// <summary>
    /// Lets only one drive write run at a time, so the generation check and the write happen
    /// together.
    /// </summary>
    private readonly SemaphoreSlim _driveLock = new(1, 1);
    /// <summary>
    /// Bumped by every press, release, test and emergency stop. A drive send goes out only if this
    /// still equals its generation once it holds the drive lock.
    /// </summary>
    private int _driveGeneration;
    private Timer? _heartbeatTimer;
    private Timer? _keepAliveTimer;
    /// <summary>
    /// Command the heartbeat resends. Null means no arrow is held, which also lets the keep-alive
    /// ping.
    /// </summary>
    private string? _heldDriveCommand;
    private ArrowKey? _heldArrow;
    /// <summary>
    /// Set to 1 while a heartbeat resend is in flight, so slow writes cannot pile up across timer
    /// ticks.
    /// </summary>
    private int _sending;

    public RobotController(SpikeHubClient client)
    {
        _client = client;
        // Removed again in DisposeAsync.
        _client.ConsoleOutput    += OnConsoleOutput;
        // After a disconnect the held drive is forgotten and both timers are stopped, so nothing
        // old is resent.
        _client.Disconnected     += delegate
        {
            IsProgramRunning = false;
            _heldArrow = null;
            _heldDriveCommand = null;
            StopHeartbeat();
            StopKeepAlive();
        };
        // Only a stop clears the flag. A running event never sets it; IsProgramRunning becomes
        // true only in UploadAndRunAsync.
        _client.ProgramFlowChanged += delegate(object? _, bool running)
        {
            if (!running) IsProgramRunning = false;
        };
    }

    public bool DiagnoseProtocol { get; set; }

    /// <summary>Diagnostic switch: swap the controller for a diagnostic probe.</summary>
    public bool UseProbeProgram { get; set; }

    public bool SweepTunnelIds { get; set; }

    /// <summary>
    /// Slot in this profile is overwritten by a successful upload, and every later command is
    /// written to that slot.
    /// </summary>
    public ControllerProfile Profile { get; set; } = ControllerProfile.CreateDefault();
    public SpikeHubClient Client => _client;

    public bool IsProgramRunning { get; private set; }
    public bool IsConnected      => _client.IsConnected;
    public ArrowKey? HeldArrow   => _heldArrow;

    public event EventHandler<string>? Status;

    // ------------------------------------------------------------------
    // Connection + upload
    // ------------------------------------------------------------------
    public async Task ConnectAndPrepareAsync(HubScanResult target,
                                             Func<ISpikeLink> simulatorFactory,
                                             IProgress<double>? progress = null,
                                             CancellationToken ct = default)
    {
        await _client.ConnectAsync(target, simulatorFactory, ct).ConfigureAwait(false);
        await UploadAndRunAsync(progress, ct).ConfigureAwait(false);
    }

    public async Task ConnectAndPrepareAsync(ISpikeLink link,
                                             IProgress<double>? progress = null,
                                             CancellationToken ct = default)
    {
        await _client.ConnectAsync(link, ct).ConfigureAwait(false);
        await UploadAndRunAsync(progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uploads and starts <see cref="HubProgram"/>.
    /// </summary>
    public async Task UploadAndRunAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // When the stop call returns a value, waits 700 ms before uploading.
        var wasRunning = await _client.StopAnyRunningProgramAsync(ct).ConfigureAwait(false);
        if (wasRunning.HasValue) await Task.Delay(700, ct).ConfigureAwait(false);

        Report("جارٍ رفع برنامج التحكم إلى الهاب…");
        // Stores the slot that actually started, not the preferred one, so later commands reach
        // the running program.
        Profile.Slot = await UploadToFirstAcceptedSlotAsync(progress, ct).ConfigureAwait(false);

        IsProgramRunning = true;
        Report("برنامج التحكم يعمل على الهاب.");
        // IsProgramRunning was set just above; ApplyProfileAsync returns without sending unless it
        // is true.
        StartKeepAlive();
        await ApplyProfileAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries each candidate slot in turn: upload, clear the console tail, start, then wait up to 8
    /// s for the ready token. The first slot that prints the token wins, even if the upload got
    /// negative acknowledgements. If none does, it runs a probe program and then throws.
    /// </summary>
    private async Task<byte> UploadToFirstAcceptedSlotAsync(IProgress<double>? progress, CancellationToken ct)
    {
        var attempts = new List<string>();
        foreach (var slot in CandidateSlots())
        {
            ct.ThrowIfCancellationRequested();
            var negativeAcks = await _client.UploadProgramAsync(
                HubProgram.FileName, slot,
                UseProbeProgram ? HubProgram.ProbeSource : HubProgram.Source, progress, ct)
                .ConfigureAwait(false);

            lock (_consoleTail) _consoleTail.Clear();
            await _client.StartProgramAsync(slot, ct).ConfigureAwait(false);

            if (await WaitForConsoleAsync(HubProgram.ReadyToken, TimeSpan.FromSeconds(8), ct).ConfigureAwait(false))
            {
                if (negativeAcks.Count > 0)
                    Report($"عمل رغم إقرارات سالبة ({string.Join(" · ", negativeAcks)}) — الخانة {slot}.");
                return slot;
            }
            // Records one reason per failed slot for the final exception message.
            attempts.Add(negativeAcks.Count > 0
                ? $"خانة {slot}: {string.Join(" · ", negativeAcks)}"
                : $"خانة {slot}: قُبل الرفع لكن البرنامج لم يبدأ");
        }

        // Nothing command-shaped started. Before declaring the slot broken,
        // prove the hub can run a program at all by uploading and starting a
        // small one on it: if that prints nothing either, the slot (and
        // perhaps the hub) is not something this app can use.
        var probeSlot = (byte)Math.Clamp(Profile.Slot, 0, 19);
        // Profile.Slot is not changed while the candidates fail, so the probe goes to the clamped
        // preferred slot.
        await _client.UploadProgramAsync(HubProgram.ProbeFileName, probeSlot, HubProgram.ProbeSource, null, ct)
                     .ConfigureAwait(false);
        lock (_consoleTail) _consoleTail.Clear();
        await _client.StartProgramAsync(probeSlot, ct).ConfigureAwait(false);
        // The probe is judged by the same ready token, with a shorter 6 s wait.
        var probeRan = await WaitForConsoleAsync(HubProgram.ReadyToken, TimeSpan.FromSeconds(6), ct).ConfigureAwait(false);
        Report(probeRan
            ? "برنامج الفحص طبع بنجاح — العطل في برنامج التحكم نفسه."
            : "حتى برنامج من سطر واحد لم يطبع شيئًا — الهاب لا يشغّل ما نرفعه.");

        // Reaching here always throws. The message joins the probe outcome with up to three
        // attempt summaries, which covers every candidate slot.
        throw new IOException((probeRan
            ? "الرفع والتشغيل يعملان، لكن برنامج التحكم لا يبدأ."
            : "الهاب يقبل الملف لكنه لا يشغّله ولا يرسل أي مخرجات.") +
            "\n" + string.Join("\n", attempts.Take(3)));
    }

    /// <summary>
    /// Yields the clamped preferred slot, then the two highest other slots. Slot 5 gives 5, 19, 18;
    /// slot 19 gives 19, 18, 17; slot 25 clamps to 19; slot -3 gives 0, 19, 18.
    /// </summary>
    private IEnumerable<byte> CandidateSlots()
    {
        var preferred = (byte)Math.Clamp(Profile.Slot, 0, 19);
        yield return preferred;
        // Then up to two more slots, counting down from the last one.
        var offered = 0;
        for (var slot = 19; slot >= 0 && offered < 2; slot--)
        {
            if (slot == preferred) continue;
            offered++;
            yield return (byte)slot;
        }
    }

    /// <summary>
    /// Sends the user's port list to the controller. Only called while the
    /// program is up, so the command just needs to reach the right slot.
    /// </summary>
    public async Task ApplyProfileAsync(CancellationToken ct = default)
    {
        // Does nothing before an upload has succeeded or after the program has stopped.
        if (!IsProgramRunning) return;
        var left  = BuildSideSpec(MotorRole.DriveLeft);
        var right = BuildSideSpec(MotorRole.DriveRight);
        await SendAsync($"c {left} {right}", ct).ConfigureAwait(false);
        Report($"تم إرسال إعداد المنافذ: يسار={left} يمين={right}");
    }

    /// <summary>
    /// Builds comma-joined "port:sign" tokens for ports with the given role, with sign -1 when
    /// reversed. For example, ports 0 and 2 with 2 reversed give "0:1,2:-1"; no matching ports give
    /// "-".
    /// </summary>
    private string BuildSideSpec(MotorRole role)
    {
        var tokens = Profile.Ports
            .Where(p => p.Role == role)
            .Select(p => $"{(int)p.Port}:{(p.Reversed ? -1 : 1)}")
            .ToList();
        return tokens.Count == 0 ? "-" : string.Join(",", tokens);
    }

    // ------------------------------------------------------------------
    // Driving (joystick and arrow keys)
    // ------------------------------------------------------------------
    /// <summary>
    /// Signed velocities (deg/s) for both sides, turn implemented by
    /// either slowing one side or counter-rotating it.
    /// </summary>
    public (int left, int right) ComputeVelocities(ArrowConfig arrow)
    {
        // Example: speed 50 and MaxVelocity 800 give top 400; a turn rate of 25 gives soft 300, so
        // ArcLeft is (300, 400). A turn rate of 100 makes soft 0. The int casts truncate, and an
        // unknown move gives (0, 0).
        var top  = Math.Clamp(arrow.SpeedPercent, 0, 100) / 100.0 * Profile.MaxVelocity;
        var soft = top * (1 - Math.Clamp(arrow.TurnRatePercent, 0, 100) / 100.0);
        return arrow.Move switch
        {
            DriveMove.Forward   => ((int)top,  (int)top),
            DriveMove.Backward  => ((int)-top, (int)-top),
            DriveMove.SpinLeft  => ((int)-top, (int)top),
            DriveMove.SpinRight => ((int)top,  (int)-top),
            DriveMove.ArcLeft   => ((int)soft, (int)top),
            DriveMove.ArcRight  => ((int)top,  (int)soft),
            _ => (0, 0)
        };
    }

    public async Task PressArrowAsync(ArrowKey key, CancellationToken ct = default)
    {
        var arrow = Profile.GetArrow(key);
        var (l, r) = ComputeVelocities(arrow);
        // The held command is stored before the generation is bumped, so a heartbeat that reads the
        // new generation also reads the new command. Any earlier drive send still waiting on the
        // lock is then discarded.
        _heldArrow = key;
        _heldDriveCommand = $"d {l} {r}";
        var generation = Interlocked.Increment(ref _driveGeneration);
        StartHeartbeat();
        // Sends at once instead of waiting for the first heartbeat tick, which only comes one
        // period later.
        await SendDriveAsync(_heldDriveCommand, generation, ct).ConfigureAwait(false);
    }

    public async Task ReleaseArrowAsync(ArrowKey key, CancellationToken ct = default)
    {
        // A release for a key other than the held one is ignored, so releasing an older key after
        // pressing a new one does not stop the new drive.
        if (_heldArrow != key) return;
        _heldArrow = null;
        _heldDriveCommand = null;
        var generation = Interlocked.Increment(ref _driveGeneration);
        StopHeartbeat();
        await SendDriveAsync("s", generation, ct).ConfigureAwait(false);
    }

    /// <summary>Drives one direction for a brief burst, then stops, without arming the heartbeat.</summary>
    public async Task TestArrowAsync(ArrowConfig arrow, int milliseconds = 1500, CancellationToken ct = default)
    {
        var (l, r) = ComputeVelocities(arrow);
        // Takes its own generation. A press or stop during the test makes the remaining resends
        // and the final "s" of the test be dropped.
        var generation = Interlocked.Increment(ref _driveGeneration);
        var command = $"d {l} {r}";
        await SendDriveAsync(command, generation, ct).ConfigureAwait(false);
        try
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // Resends every 200 ms until the time is up. The check comes before the delay, so the
            // last resend can land just after the deadline.
            while (DateTime.UtcNow < end)
            {
                await Task.Delay(200, ct).ConfigureAwait(false);
                await SendDriveAsync(command, generation, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Uses no token, so the stop is still tried after cancellation. It is skipped only if
            // a newer generation has taken over.
            await SendDriveAsync("s", generation, CancellationToken.None).ConfigureAwait(false);
        }
    }

    // ------------------------------------------------------------------
    // Buttons
    // ------------------------------------------------------------------
    public string DescribeButtonCommand(ButtonConfig button)
    {
        // Produces "m port velocity mode amount stop", with stop 1 for brake and 0 otherwise.
        var (velocity, mode, amount, stop) = TranslateButton(button);
        return $"m {(int)button.Port} {velocity} {mode} {amount} {stop}";
    }

    private (int velocity, int mode, int amount, int stop) TranslateButton(ButtonConfig button)
    {
        var port = Profile.GetPort(button.Port);
        // Button reversal and port reversal cancel each other out: both set gives +1.
        var sign = (button.Reverse ? -1 : 1) * (port.Reversed ? -1 : 1);
        // Example: speed 60 and MaxVelocity 1000 give 600, or -600 with a single reversal.
        var velocity = (int)(Math.Clamp(button.SpeedPercent, 0, 100) / 100.0 * Profile.MaxVelocity) * sign;
        var stop = button.StopBehavior == StopBehavior.Brake ? 1 : 0;

        // Mode 0 takes degrees (2.5 rotations becomes 900), mode 1 takes milliseconds (1.2 s
        // becomes 1200), and mode 2 runs with amount 0. Any other mode sends 3 with velocity 0.
        // Amount is always non-negative, so direction comes only from velocity.
        return button.Mode switch
        {
            RunMode.Rotations => (velocity, 0, (int)Math.Round(Math.Abs(button.Amount) * 360.0), stop),
            RunMode.Degrees   => (velocity, 0, (int)Math.Round(Math.Abs(button.Amount)), stop),
            RunMode.Seconds   => (velocity, 1, (int)Math.Round(Math.Abs(button.Amount) * 1000), stop),
            RunMode.Continuous=> (velocity, 2, 0, stop),
            _                 => (0, 3, 0, stop)
        };
    }

    public Task RunButtonAsync(FaceButton key, CancellationToken ct = default)
        => RunButtonAsync(Profile.GetButton(key), ct);

    /// <summary>
    /// Runs one configured button exactly once.
    /// </summary>
    public Task RunButtonAsync(ButtonConfig button, CancellationToken ct = default)
        => SendAsync(DescribeButtonCommand(button), ct);

    public Task EmergencyStopAsync(CancellationToken ct = default)
    {
        // The emergency stop takes a new generation, so any queued drive send is dropped and
        // cannot follow the "x". The held command is cleared first, so a heartbeat that reads the
        // new generation finds nothing to resend.
        _heldArrow = null;
        _heldDriveCommand = null;
        var generation = Interlocked.Increment(ref _driveGeneration);
        StopHeartbeat();
        // Goes through the drive lock, so "x" is ordered after any drive write already in
        // progress.
        return SendDriveAsync("x", generation, ct);
    }

    public Task PingAsync(CancellationToken ct = default) => SendAsync("p", ct);

    /// <summary>
    /// For non-drive commands: no lock and no generation check. Does nothing when disconnected, and
    /// reports write failures instead of throwing them.
    /// </summary>
    private async Task SendAsync(string command, CancellationToken ct)
    {
        if (!_client.IsConnected) return;
        try { await _client.WriteCommandAsync((byte)Profile.Slot, command, ct).ConfigureAwait(false); }
        catch (Exception ex) { Report("تعذّر إرسال الأمر (" + command + "): " + ex.Message); }
    }

    /// <summary>
    /// Returns at once when disconnected. Cancellation while waiting for the lock throws to the
    /// caller, because the wait sits outside the try.
    /// </summary>
    private async Task SendDriveAsync(string command, int generation, CancellationToken ct)
    {
        if (!_client.IsConnected) return;
        await _driveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A newer press, release, test or stop has taken over, so this send is stale and is
            // dropped.
            if (Volatile.Read(ref _driveGeneration) != generation) return;
            await _client.WriteCommandAsync((byte)Profile.Slot, command, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Report("تعذّر إرسال الأمر (" + command + "): " + ex.Message); }
        finally { _driveLock.Release(); }
    }

    // ------------------------------------------------------------------
    // Heartbeat
    // ------------------------------------------------------------------
    private void StartHeartbeat()
    {
        // Created once with its period off. Later calls only re-arm it.
        _heartbeatTimer ??= new Timer(delegate
        {
            // The generation is read before the held command, and presses, releases and stops
            // store the command before bumping it. So a resend either carries a stale generation and
            // is dropped, or carries the current one with the current command: it never outranks a
            // newer press, release or stop.
            var generation = Volatile.Read(ref _driveGeneration);
            if (_heldDriveCommand is not { } cmd) return;
            // Skips this tick if the previous resend has not finished.
            if (Interlocked.Exchange(ref _sending, 1) == 1) return;
            // The in-flight flag is cleared in the continuation whether the send succeeded or not.
            _ = SendDriveAsync(cmd, generation, CancellationToken.None)
                .ContinueWith(delegate { Interlocked.Exchange(ref _sending, 0); }, TaskScheduler.Default);
        }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // Re-arming restarts the period, so the first resend comes 1.5 s after the press.
        _heartbeatTimer.Change(DriveHeartbeat, DriveHeartbeat);
    }

    private void StopHeartbeat()
        => _heartbeatTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

    private void StartKeepAlive()
    {
        _keepAliveTimer ??= new Timer(delegate
        {
            // Skips while a drive command is held, since the heartbeat is already writing to the
            // hub.
            if (!IsProgramRunning || _heldDriveCommand is not null) return;
            _ = SendAsync("p", CancellationToken.None);
        }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _keepAliveTimer.Change(KeepAlive, KeepAlive);
    }

    private void StopKeepAlive()
        => _keepAliveTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------
    private void OnConsoleOutput(object? sender, string text)
    {
        lock (_consoleTail)
        {
            _consoleTail.Append(text);
            // Keeps only the last 512 characters. A token split across two appends is still found,
            // because the search runs on the joined text.
            if (_consoleTail.Length > 512)
                _consoleTail.Remove(0, _consoleTail.Length - 512);
        }
    }

    private async Task<bool> WaitForConsoleAsync(string token, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 100 ms. Cancellation throws from Task.Delay instead of returning false.
        while (DateTime.UtcNow < deadline)
        {
            lock (_consoleTail)
                if (_consoleTail.ToString().Contains(token, StringComparison.Ordinal))
                    return true;
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// Can be raised from timer callbacks or thread-pool continuations, not only from the caller's
    /// thread.
    /// </summary>
    private void Report(string message) => Status?.Invoke(this, message);

    // ------------------------------------------------------------------
    // Cleanup
    // ------------------------------------------------------------------
    public async ValueTask DisposeAsync()
    {
        // Timers are stopped and disposed before the client, so no tick can fire into a disposed
        // client.
        StopHeartbeat();
        StopKeepAlive();
        _heartbeatTimer?.Dispose();
        _keepAliveTimer?.Dispose();
        _driveLock.Dispose();
        _client.ConsoleOutput -= OnConsoleOutput;

        // Sends "x" through SendAsync, which does not use the drive lock disposed above, then
        // stops the program. Errors are swallowed so the client is still disposed.
        if (_client.IsConnected && IsProgramRunning)
        {
            try
            {
                await SendAsync("x", CancellationToken.None).ConfigureAwait(false);
                await _client.StopProgramAsync((byte)Profile.Slot).ConfigureAwait(false);
            }
            catch { }
        }
        // The controller disposes the client it was given, so the client must not be used after
        // this.
        await _client.DisposeAsync().ConfigureAwait(false);
    }
}
