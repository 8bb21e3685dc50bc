namespace MelreVan.Core;

/// <summary>
/// The 5×5 light matrix. Text longer than one character scrolls by one column every
/// <see cref="ScrollStepSeconds"/>; drawing pixels or patterns stops the scrolling text.
/// </summary>
public sealed class LightMatrix
{
    public const double ScrollStepSeconds = 0.12;

    private readonly int[] _px = new int[25];
    private bool[][]? _textColumns;   // scrolling text, one padded column strip
    private double _textStart;
    private double _textEnd;

    /// <summary>Bumped whenever the pixels change, so the view can redraw only then.</summary>
    public int Version { get; private set; }

    /// <summary>Brightness of pixel (x, y), 0–100.</summary>
    public int this[int x, int y] => _px[y * 5 + x];

    /// <summary>
    /// The tolerance makes the text count as finished at _textEnd, even with rounding error in now.
    /// </summary>
    public bool IsWriting(double now) => _textColumns != null && now < _textEnd - 1e-9;

    public void SetPixel(int x, int y, int brightness)
    {
        // Coordinates off the grid are ignored, and they leave scrolling text running.
        if (x < 0 || x > 4 || y < 0 || y > 4) return;
        StopText();
        _px[y * 5 + x] = Math.Clamp(brightness, 0, 100);
        Version++;
    }

    public void Clear()
    {
        StopText();
        Array.Clear(_px);
        Version++;
    }

    public void ShowPattern(string pattern)
    {
        StopText();
        for (int i = 0; i < 25; i++)
        {
            char c = i < pattern.Length ? pattern[i] : '0';
            // Digits 0–9 scale to 0–100 by integer division, so '9' gives 100 and '5' gives 55.
            // Missing or non-digit characters give 0.
            _px[i] = char.IsDigit(c) ? (c - '0') * 100 / 9 : 0;
        }
        Version++;
    }

    public void Write(string text, double now)
    {
        if (text.Length == 1)
        {
            // Drawing the character directly also cancels any message that is scrolling.
            Blit(Font5x5.Columns(text), 0);   // single characters are shown statically
            _textColumns = null;
            return;
        }
        var cols = new List<bool[]>();
        for (int i = 0; i < 5; i++) cols.Add(new bool[5]);    // scroll in from the right
        cols.AddRange(Font5x5.Columns(text));
        for (int i = 0; i < 5; i++) cols.Add(new bool[5]);    // and off to the left
        _textColumns = cols.ToArray();
        _textStart = now;
        // The window steps across every column after the first five. Ten text columns plus 10
        // blank ones give 15 steps, which is 1.8 s.
        _textEnd = now + (_textColumns.Length - 5) * ScrollStepSeconds;
        Update(now);
    }

    /// <summary>Advance the scrolling message to its current phase.</summary>
    public void Update(double now)
    {
        if (_textColumns == null) return;
        // The small bias stops float error from leaving a step one column short.
        int offset = (int)((now - _textStart) / ScrollStepSeconds + 1e-6);
        // The offset is capped so the window never reads past the trailing blank columns.
        offset = Math.Min(offset, _textColumns.Length - 5);
        Blit(_textColumns, offset);
        // Once the end is reached the text is dropped, so later Updates leave the last, blank
        // frame alone.
        if (now >= _textEnd - 1e-9) _textColumns = null;
    }

    private void Blit(IReadOnlyList<bool[]> cols, int offset)
    {
        for (int x = 0; x < 5; x++)
            for (int y = 0; y < 5; y++)
                _px[y * 5 + x] = offset + x < cols.Count && cols[offset + x][y] ? 100 : 0;
        Version++;
    }

    private void StopText() { _textColumns = null; }
}
