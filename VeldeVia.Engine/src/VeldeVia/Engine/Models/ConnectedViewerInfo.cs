namespace VeldeVia.Engine.Models;

/// <summary>
/// One viewer of this host as the host's viewer list shows it: connected once its peer is, named
/// once it identified itself, with the keyboard and mouse the host grants it.
/// </summary>
public sealed record ConnectedViewerInfo(
    string ViewerId,
    DateTime ConnectedAtUtc,
    bool IsConnected,
    string? DisplayName,
    bool IsRecording,
    bool KeyboardEnabled,
    bool MouseEnabled);
