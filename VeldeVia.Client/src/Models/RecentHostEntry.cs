/*
 * Holds one remembered host. Its Id, friendly name, saved password and MAC address are plain
 * settable properties. OnlineStatus is runtime state, excluded from JSON and announced through
 * PropertyChanged. Entries display as DisplayText and compare equal by Id alone.
 */
using System.Text.Json.Serialization;

namespace VeldeVia.Client.Models;

public class RecentHostEntry : System.ComponentModel.INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    public string FriendlyName { get; set; }
    public string SavedPassword { get; set; }
    public string MacAddress { get; set; }

    /// <summary>
    /// Runtime-only connectivity state: null = unknown, true = online, false = offline.
    /// Raises <see cref="PropertyChanged"/> when it changes. Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool? OnlineStatus
    {
        get => _onlineStatus;
        set
        {
            // Setting the same value again raises no event.
            if (_onlineStatus == value) return;
            _onlineStatus = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OnlineStatus)));
        }
    }

    private bool? _onlineStatus;

    /// <summary>Raised when OnlineStatus changes.</summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public string DisplayText
    {
        get
        {
            // Example: FriendlyName "Office" and Id "42" give "Office (42)"; a blank or whitespace
            // name gives just "42".
            if (!string.IsNullOrWhiteSpace(FriendlyName))
                return $"{FriendlyName} ({Id})";
            return Id;
        }
    }

    public override string ToString() => DisplayText;

    public override bool Equals(object obj)
    {
        return obj is RecentHostEntry other && other.Id == Id;
    }

    /// <summary>
    /// The hash uses only Id to match Equals, so Id must be non-null for hashing to succeed.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}
