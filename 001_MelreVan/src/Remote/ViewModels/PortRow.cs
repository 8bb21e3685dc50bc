using CommunityToolkit.Mvvm.ComponentModel;
using MelreVan.Remote.Models;

namespace MelreVan.Remote.ViewModels;

/// <summary>
/// One Hub port's row in the assistant: its role and its label. Editing these edits the
/// active profile directly.
/// </summary>
public partial class PortRow : ObservableObject
{
    public static readonly string[] RoleNames = { "غير مستخدم", "محرك حركة — يسار", "محرك حركة — يمين", "محرك مستقل (زر)" };

    private readonly PortConfig _config;

    public PortRow(PortConfig config)
    {
        _config = config;
        // The role's enum value is used directly as an index into RoleNames, so MotorRole's order
        // must match that array.
        _roleIndex = (int)config.Role;
        _reversed = config.Reversed;
        _label = config.Label;
    }

    /// <summary>The live profile entry this row mirrors.</summary>
    public PortConfig Config => _config;

    public string PortName => _config.Port.ToString();

    [ObservableProperty] private int _roleIndex;
    [ObservableProperty] private bool _reversed;
    [ObservableProperty] private string _label;

    /// <summary>True once the port has a role other than unused.</summary>
    public bool IsAssigned => RoleIndex != (int)MotorRole.Unused;

    /// <summary>
    /// The role is written straight into the live profile entry; nothing in this class saves the
    /// change.
    /// </summary>
    partial void OnRoleIndexChanged(int value)
    {
        _config.Role = (MotorRole)value;
        OnPropertyChanged(nameof(IsAssigned));
    }

    partial void OnReversedChanged(bool value) => _config.Reversed = value;

    /// <summary>
    /// The label is never stored as null, even if the editor clears it to null.
    /// </summary>
    partial void OnLabelChanged(string value) => _config.Label = value ?? string.Empty;
}
