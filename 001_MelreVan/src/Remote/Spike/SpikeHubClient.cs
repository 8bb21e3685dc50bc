using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace MelreVan.Remote.Spike;

/// <summary>
/// The hub's protocol over one <see cref="ISpikeLink"/>: COBS frames split to the hub's packet
/// size, one request at a time answered by its response id, console and program-flow
/// notifications raised as events.
/// </summary>
public sealed class SpikeHubClient : IAsyncDisposable
{
    public static readonly Guid ServiceUuid = Guid.Parse("0000FD02-0000-1000-8000-00805F9B34FB");
    public static readonly Guid RxCharacteristicUuid = Guid.Parse("0000FD02-0001-1000-8000-00805F9B34FB");
    public static readonly Guid TxCharacteristicUuid = Guid.Parse("0000FD02-0002-1000-8000-00805F9B34FB");

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Held for a whole operation (an upload is many requests), because the heartbeat, the
    /// keep-alive and taps write concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<byte> _incoming = new();
    private ISpikeLink? _link;
    private TaskCompletionSource<byte[]>? _pending;
    private byte _expectedId;
    private UploadStrategy? _strategy;
    private int _commandSeq;

    public event EventHandler<string>? Log;
    public event EventHandler<string>? ConsoleOutput;
    /// <summary>Raised when the link drops by itself, never on <see cref="DisconnectAsync"/>.</summary>
    public event EventHandler? Disconnected;
    /// <summary>True when a program started, false when it stopped.</summary>
    public event EventHandler<bool>? ProgramFlowChanged;

    public bool IsConnected => _link?.IsOpen == true;
    public HubInfo? Info { get; private set; }
    public string DeviceName => _link?.Name ?? string.Empty;

    /// <summary>The Bluetooth LE stack, or null where the platform has none.</summary>
    private static IBluetoothLE? Ble
    {
        get { try { return CrossBluetoothLE.Current; } catch (Exception) { return null; } }
    }

    public BluetoothState BluetoothState => Ble?.State ?? BluetoothState.Unavailable;

    private static IAdapter Adapter => Ble?.Adapter ?? throw new InvalidOperationException("لا يوجد محوّل بلوتوث.");

    /// <summary>The upload strategies for the hub's chunk size, in the order they are tried.</summary>
    private IReadOnlyList<UploadStrategy> Strategies => UploadStrategy.All(Info?.MaxChunkSize ?? 448);

    // ------------------------------------------------------------------
    // Scan + connect
    // ------------------------------------------------------------------
    public async Task ScanAsync(Action<HubScanResult> found, TimeSpan duration, CancellationToken ct)
    {
        var adapter = Adapter;
        var seen = new HashSet<Guid>();
        void OnDiscovered(object? sender, DeviceEventArgs e)
        {
            // Each device is reported once per scan, however often it advertises.
            if (e.Device is { } device && seen.Add(device.Id)) found(new HubScanResult(device));
        }

        adapter.ScanTimeout = (int)duration.TotalMilliseconds;
        adapter.DeviceDiscovered += OnDiscovered;
        try { await adapter.StartScanningForDevicesAsync(cancellationToken: ct).ConfigureAwait(false); }
        finally { adapter.DeviceDiscovered -= OnDiscovered; }
    }

    public async Task StopScanAsync()
    {
        if (Ble?.Adapter is { IsScanning: true } adapter)
            await adapter.StopScanningForDevicesAsync().ConfigureAwait(false);
    }

    public async Task ConnectAsync(HubScanResult target, Func<ISpikeLink> simulatorFactory, CancellationToken ct)
    {
        // The old link goes first: a new simulator link disposes the old simulated hub, which would
        // otherwise count as a drop.
        await DisconnectAsync().ConfigureAwait(false);
        await ConnectAsync(target.Device is { } device
            ? new BleSpikeLink(Adapter, device)
            : simulatorFactory(), ct).ConfigureAwait(false);
    }

    /// <summary>Opens the link and asks the hub for its info, which sets the packet and chunk sizes.</summary>
    public async Task ConnectAsync(ISpikeLink link, CancellationToken ct)
    {
        await DisconnectAsync().ConfigureAwait(false);
        lock (_incoming) _incoming.Clear();
        _strategy = null;
        _link = link;
        link.DataReceived += OnDataReceived;
        link.Closed += OnClosed;
        await link.OpenAsync(ct).ConfigureAwait(false);
        Write("متصل بـ " + link.Name);

        Info = SpikeMessages.ParseInfoResponse(await LockedRequestAsync(SpikeMessages.InfoRequest(), ct).ConfigureAwait(false));
        Write($"الهاب: البرنامج الثابت {Info.FirmwareVersion} · حزمة {Info.MaxPacketSize}B · جزء {Info.MaxChunkSize}B");
    }

    public async Task DisconnectAsync()
    {
        if (_link is not { } link) return;
        // Unhooked before closing, so a user disconnect never raises Disconnected.
        _link = null;
        link.DataReceived -= OnDataReceived;
        link.Closed -= OnClosed;
        Info = null;
        _pending?.TrySetCanceled();
        await link.DisposeAsync().ConfigureAwait(false);
        Write("تم قطع الاتصال.");
    }

    // ------------------------------------------------------------------
    // Programs
    // ------------------------------------------------------------------
    /// <summary>
    /// Asks the hub to stop whatever runs. True when it acknowledged, false when it refused, null
    /// when its answer carried no status.
    /// </summary>
    public async Task<bool?> StopAnyRunningProgramAsync(CancellationToken ct)
    {
        // A stop ends the running program whatever slot it names.
        var reply = await LockedRequestAsync(SpikeMessages.ProgramFlowRequest(true, 0), ct).ConfigureAwait(false);
        var status = SpikeMessages.ParseStatus(reply);
        return status < 0 ? null : status == 0;
    }

    public async Task StartProgramAsync(byte slot, CancellationToken ct = default)
    {
        var reply = await LockedRequestAsync(SpikeMessages.ProgramFlowRequest(false, slot), ct).ConfigureAwait(false);
        if (!SpikeMessages.ParseAck(reply)) Write($"الهاب رفض تشغيل الخانة {slot}.");
    }

    public async Task StopProgramAsync(byte slot, CancellationToken ct = default)
    {
        var reply = await LockedRequestAsync(SpikeMessages.ProgramFlowRequest(true, slot), ct).ConfigureAwait(false);
        if (!SpikeMessages.ParseAck(reply)) Write($"الهاب رفض إيقاف الخانة {slot}.");
    }

    /// <summary>
    /// Clears the slot and uploads the file with each strategy in turn until one is acknowledged
    /// throughout; returns the messages of the strategies that failed before it (all of them when
    /// none worked).
    /// </summary>
    public async Task<List<string>> UploadProgramAsync(string fileName, byte slot, string source,
                                                       IProgress<double>? progress, CancellationToken ct)
    {
        var data = Encoding.UTF8.GetBytes(source);
        var failed = new List<string>();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var strategy in Strategies)
            {
                progress?.Report(0);
                if (!SpikeMessages.ParseAck(await RequestAsync(SpikeMessages.ClearSlotRequest(slot), ct).ConfigureAwait(false)))
                    Write($"لم تُمسح الخانة {slot}.");
                if (await SendFileAsync(fileName, slot, data, strategy, progress, ct).ConfigureAwait(false) is { } why)
                {
                    failed.Add($"{strategy.Name}: {why}");
                    Write($"فشل الرفع ({strategy.Name}): {why}");
                    continue;
                }
                _strategy = strategy;
                Write($"تم رفع {fileName} ({data.Length} بايت) إلى الخانة {slot} — {strategy.Name}");
                return failed;
            }
        }
        finally { _gate.Release(); }
        return failed;
    }

    /// <summary>
    /// One command is one upload of <c>cmd.txt</c> holding "&lt;seq&gt; &lt;command&gt;\n" with a
    /// fresh seq; the hub program polls the file and runs each seq once.
    /// </summary>
    public async Task WriteCommandAsync(byte slot, string command, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var line = Encoding.UTF8.GetBytes($"{++_commandSeq} {command}\n");
            var strategy = _strategy ?? Strategies[0];
            if (await SendFileAsync(HubProgram.CommandFile, slot, line, strategy, null, ct).ConfigureAwait(false) is { } why)
                throw new IOException(why);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Returns null when every step was acknowledged, else why it failed.</summary>
    private async Task<string?> SendFileAsync(string fileName, byte slot, byte[] data, UploadStrategy strategy,
                                              IProgress<double>? progress, CancellationToken ct)
    {
        var start = SpikeMessages.StartFileUploadRequest(fileName, slot, strategy.Compute(data));
        if (!SpikeMessages.ParseAck(await RequestAsync(start, ct).ConfigureAwait(false)))
            return "رُفض بدء الرفع";
        uint running = 0;
        for (var offset = 0; offset < data.Length; offset += strategy.MaxChunkSize)
        {
            var chunk = data.AsSpan(offset, Math.Min(strategy.MaxChunkSize, data.Length - offset)).ToArray();
            running = strategy.Compute(chunk, running);
            if (!SpikeMessages.ParseAck(await RequestAsync(SpikeMessages.TransferChunkRequest(running, chunk), ct).ConfigureAwait(false)))
                return $"رُفض الجزء عند البايت {offset}";
            progress?.Report((double)(offset + chunk.Length) / data.Length);
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Framing
    // ------------------------------------------------------------------
    private async Task<byte[]> LockedRequestAsync(byte[] message, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await RequestAsync(message, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>Sends one message and waits for the message whose id is the request's plus one. Callers hold the gate.</summary>
    private async Task<byte[]> RequestAsync(byte[] message, CancellationToken ct)
    {
        var link = _link ?? throw new InvalidOperationException("الهاب غير متصل.");
        var pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        _expectedId = (byte)(message[0] + 1);
        _pending = pending;
        try
        {
            var frame = Cobs.Pack(message);
            var size = Math.Max(1, Info?.MaxPacketSize ?? link.InitialPacketSize);
            for (var offset = 0; offset < frame.Length; offset += size)
                await link.WriteAsync(frame[offset..Math.Min(frame.Length, offset + size)], true, ct).ConfigureAwait(false);
            return await pending.Task.WaitAsync(RequestTimeout, ct).ConfigureAwait(false);
        }
        finally { _pending = null; }
    }

    private void OnDataReceived(object? sender, byte[] data)
    {
        var messages = new List<byte[]>();
        lock (_incoming)
        {
            foreach (var b in data)
            {
                _incoming.Add(b);
                if (b != Cobs.Delimiter) continue;
                messages.Add(Cobs.Unpack(_incoming.ToArray()));
                _incoming.Clear();
            }
        }

        foreach (var message in messages)
        {
            if (message.Length == 0) continue;
            switch ((SpikeMessageId)message[0])
            {
                case SpikeMessageId.ConsoleNotification:
                    ConsoleOutput?.Invoke(this, SpikeMessages.ParseConsoleText(message));
                    break;
                case SpikeMessageId.ProgramFlowNotification:
                    // Action byte: 0 = started, 1 = stopped.
                    ProgramFlowChanged?.Invoke(this, message.Length > 1 && message[1] == 0);
                    break;
                default:
                    if (message[0] == _expectedId) _pending?.TrySetResult(message);
                    break;
            }
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(sender, _link)) return;
        // The waiting request fails with the drop rather than as cancelled by the cleanup.
        _pending?.TrySetException(new IOException("انقطع الاتصال بالهاب."));
        _ = DisconnectAsync();
        Write("انقطع الاتصال بالهاب.");
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    private void Write(string message) => Log?.Invoke(this, message);

    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);
}
