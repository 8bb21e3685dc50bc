using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelreVan.Views;

/// <summary>Tiny observable base the whole page UI binds against.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no PropertyChanged, so bindings get no redundant updates.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>A labelled, colour-coded readout brick.</summary>
public sealed class Readout(string tag, Color color) : Observable
{
    private string _name = "", _value = "";
    private Color _color = color;

    public string Tag { get; } = tag;

    public Color Color
    {
        get => _color;
        set => Set(ref _color, value);
    }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    /// <summary>
    /// Every value is wrapped in U+2066..U+2069 left-to-right isolation.
    /// </summary>
    public string Value
    {
        get => _value;
        // Isolates already around the value are trimmed before the pair is added, so text read back
        // from the getter and assigned again keeps one pair; the equality check compares the wrapped form.
        set => Set(ref _value, "\u2066" + value?.Trim('\u2066', '\u2069') + "\u2069");
    }
}
