namespace MelreVan.Core;

/// <summary>
/// Plays one note at a time, either until its duration runs out or until stopped.
/// </summary>
public sealed class Speaker
{
    private double _until = double.PositiveInfinity;

    /// <summary>System volume.</summary>
    public int Volume { get; set; } = 100;

    public int? Note { get; private set; }

    public void Beep(int note, double now, double seconds = double.PositiveInfinity)
    {
        // Notes are clamped to 44–123.
        Note = Math.Clamp(note, 44, 123);
        // By default the note plays until Stop or the next Beep replaces it.
        _until = now + seconds;
    }

    public void Stop() => Note = null;

    public void Update(double now)
    {
        // The tolerance ends a note at its exact end time despite rounding error in now.
        if (Note != null && now >= _until - 1e-9) Note = null;
    }
}
