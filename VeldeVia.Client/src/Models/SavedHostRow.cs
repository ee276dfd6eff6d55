using System.ComponentModel;

namespace VeldeVia.Client.Models;

/// <summary>
/// One row of the Saved Hosts window: the saved entry, and whether its name is being edited in place.
/// </summary>
public sealed class SavedHostRow : INotifyPropertyChanged
{
    private bool _isEditing;
    private string _editText = string.Empty;

    public RecentHostEntry Entry { get; init; } = new();

    /// <summary>The rename box's text while <see cref="IsEditing"/>.</summary>
    public string EditText
    {
        get => _editText;
        set { _editText = value; Changed(nameof(EditText)); }
    }

    public bool IsEditing
    {
        get => _isEditing;
        set { _isEditing = value; Changed(nameof(IsEditing)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>An empty search matches every row; otherwise the ID or the friendly name must contain it.</summary>
    public bool Matches(string query) =>
        string.IsNullOrEmpty(query)
        || Entry.Id.Contains(query, StringComparison.OrdinalIgnoreCase)
        || (Entry.FriendlyName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
