using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using MelreVan.Remote.Spike;

namespace MelreVan.Remote.Simulation;

/// <summary>
/// The hub end of the protocol, inside the app: answers the info request, stores uploaded files
/// per slot, starts and stops the program in a slot and runs it as a <see cref="HubProgramRuntime"/>.
/// </summary>
public sealed class VirtualSpikeHub : IDisposable
{
    private const int MaxPacketSize = 509;
    private const int MaxChunkSize = 1000;

    private readonly Dictionary<byte, Dictionary<string, List<byte>>> _slots = new();
    private readonly List<byte> _incoming = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Timer _ticker;
    private (byte Slot, string Name, uint Running)? _upload;
    private byte? _runningSlot;
    private int _lastSeq = -1;

    public VirtualSpikeHub()
    {
        // The hub program sleeps 10 ms between ticks.
        _ticker = new Timer(_ => Runtime?.Tick(_clock.ElapsedMilliseconds), null, 10, 10);
    }

    /// <summary>What the hub did, in words, for the connection log.</summary>
    public event EventHandler<string>? Trace;

    /// <summary>Packets for the app.</summary>
    internal event EventHandler<byte[]>? Transmit;

    internal event EventHandler? Disposed;

    /// <summary>The program running now; null while none runs.</summary>
    public HubProgramRuntime? Runtime { get; private set; }

    /// <summary>Takes packets from the app and handles each frame once its delimiter arrives.</summary>
    internal void Receive(byte[] packet)
    {
        foreach (var b in packet)
        {
            _incoming.Add(b);
            if (b != Cobs.Delimiter) continue;
            var message = Cobs.Unpack(_incoming.ToArray());
            _incoming.Clear();
            if (message.Length > 0) Handle(message);
        }
    }

    private void Handle(byte[] m)
    {
        switch ((SpikeMessageId)m[0])
        {
            case SpikeMessageId.InfoRequest:
                var info = new byte[17];
                info[0] = (byte)SpikeMessageId.InfoResponse;
                info[1] = 1;                 // RPC 1.0.0
                info[5] = 1; info[6] = 0;    // firmware 1.0.0
                BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(9), MaxPacketSize);
                BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(11), 8192);
                BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(13), MaxChunkSize);
                Send(info);
                break;

            case SpikeMessageId.ClearSlotRequest:
                Send([(byte)SpikeMessageId.ClearSlotResponse, 0]);
                if (_slots.Remove(m[1])) Trace?.Invoke(this, $"مُسحت الخانة {m[1]}");
                break;

            case SpikeMessageId.StartFileUploadRequest:
                // Name, owner id, slot and a 4-byte CRC: the name is what comes before the last 6 bytes.
                var name = Encoding.UTF8.GetString(m, 1, m.Length - 7);
                var slot = m[^5];
                if (!_slots.TryGetValue(slot, out var files)) _slots[slot] = files = new();
                files[name] = new List<byte>();
                _upload = (slot, name, 0);
                Send([(byte)SpikeMessageId.StartFileUploadResponse, 0]);
                break;

            case SpikeMessageId.TransferChunkRequest:
                var running = BinaryPrimitives.ReadUInt32LittleEndian(m.AsSpan(1));
                var chunk = m.AsSpan(7, BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(5)));
                // The hub checks each chunk against the running zlib CRC; other checksums are refused.
                var ok = _upload is { } upload && SpikeCrc.Zlib(chunk, upload.Running) == running;
                if (ok)
                {
                    var (s, n, _) = _upload!.Value;
                    _upload = (s, n, running);
                    _slots[s][n].AddRange(chunk.ToArray());
                }
                Send([(byte)SpikeMessageId.TransferChunkResponse, ok ? (byte)0 : (byte)1]);
                if (ok && _upload!.Value.Name == HubProgram.CommandFile && _upload.Value.Slot == _runningSlot) ReadCommands();
                break;

            case SpikeMessageId.ProgramFlowRequest:
                // A stop always succeeds; a start needs the program file in the slot.
                var accepted = true;
                if (m[1] != 0) StopProgram();
                else accepted = StartProgram(m[2]);
                Send([(byte)SpikeMessageId.ProgramFlowResponse, accepted ? (byte)0 : (byte)1]);
                break;
        }
    }

    private bool StartProgram(byte slot)
    {
        if (!_slots.TryGetValue(slot, out var files) || !files.ContainsKey(HubProgram.FileName)) return false;
        StopProgram();
        var runtime = new HubProgramRuntime();
        runtime.ConsoleOutput += (_, text) => Send([(byte)SpikeMessageId.ConsoleNotification, .. Encoding.UTF8.GetBytes(text), 0]);
        runtime.CommandExecuted += (_, line) => Trace?.Invoke(this, "نُفّذ: " + line);
        _runningSlot = slot;
        _lastSeq = -1;
        Send([(byte)SpikeMessageId.ProgramFlowNotification, 0]);
        Trace?.Invoke(this, $"بدأ البرنامج في الخانة {slot}");
        runtime.Start(_clock.ElapsedMilliseconds);
        Runtime = runtime;
        return true;
    }

    private void StopProgram()
    {
        if (_runningSlot is not { } slot) return;
        Runtime = null;
        _runningSlot = null;
        Send([(byte)SpikeMessageId.ProgramFlowNotification, 1]);
        Trace?.Invoke(this, $"توقف البرنامج في الخانة {slot}");
    }

    /// <summary>
    /// As the hub program reads <c>cmd.txt</c>: only a file ending in a newline, each line
    /// "&lt;seq&gt; &lt;command&gt;" run once per new seq.
    /// </summary>
    private void ReadCommands()
    {
        var data = Encoding.UTF8.GetString(_slots[_runningSlot!.Value][HubProgram.CommandFile].ToArray());
        if (!data.EndsWith('\n')) return;
        foreach (var line in data.Split('\n'))
        {
            var sp = line.IndexOf(' ');
            if (sp < 1 || !int.TryParse(line[..sp], out var seq) || seq == _lastSeq) continue;
            _lastSeq = seq;
            Runtime?.Execute(line[(sp + 1)..], _clock.ElapsedMilliseconds);
        }
    }

    private void Send(byte[] message) => Transmit?.Invoke(this, Cobs.Pack(message));

    public void Dispose()
    {
        _ticker.Dispose();
        Runtime = null;
        _runningSlot = null;
        Disposed?.Invoke(this, EventArgs.Empty);
    }
}
