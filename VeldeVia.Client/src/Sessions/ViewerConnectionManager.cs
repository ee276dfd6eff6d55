using Microsoft.Extensions.Logging;

namespace VeldeVia.Client.Sessions;

/// <summary>
/// The open viewing sessions. Closing a session's window is its one teardown path: the window's
/// Closed takes the session off the list and closes its media and signaling in the background,
/// and a new connect to the same host waits for that cleanup first.
/// </summary>
internal sealed class ViewerConnectionManager
{
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly List<ViewerConnection> _connections = new();
    private readonly List<(string HostId, Task Cleanup)> _cleanups = new();

    public ViewerConnectionManager(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>Raised with the new count whenever a session is added or removed, on the caller's thread.</summary>
    public event Action<int>? ActiveCountChanged;

    /// <summary>A snapshot, so callers may close windows while walking it.</summary>
    public IReadOnlyList<ViewerConnection> Connections
    {
        get { lock (_gate) return _connections.ToArray(); }
    }

    public int Count
    {
        get { lock (_gate) return _connections.Count; }
    }

    public void Add(ViewerConnection connection)
    {
        Track(connection);
        connection.Window.Closed += (_, _) => _ = RemoveAsync(connection);
    }

    internal void Track(ViewerConnection connection)
    {
        lock (_gate) _connections.Add(connection);
        ActiveCountChanged?.Invoke(Count);
    }

    /// <summary>Takes a session off the list and closes it; a session already removed is left alone.</summary>
    internal Task RemoveAsync(ViewerConnection connection)
    {
        Task cleanup;
        lock (_gate)
        {
            if (!_connections.Remove(connection)) return Task.CompletedTask;
            _cleanups.RemoveAll(c => c.Cleanup.IsCompleted);
            cleanup = CloseQuietlyAsync(connection);
            _cleanups.Add((connection.HostId, cleanup));
        }
        ActiveCountChanged?.Invoke(Count);
        return cleanup;
    }

    private async Task CloseQuietlyAsync(ViewerConnection connection)
    {
        try
        {
            await connection.CloseAsync();
            _logger.LogInformation("Viewer connection to host {HostId} closed", connection.HostId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Closing the viewer connection to host {HostId} failed", connection.HostId);
        }
    }

    /// <summary>Waits until every session to this host that is being closed has finished closing.</summary>
    public Task WaitForPendingCleanupsAsync(string hostId)
    {
        Task[] pending;
        lock (_gate)
        {
            pending = _cleanups
                .Where(c => string.Equals(c.HostId, hostId, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Cleanup)
                .ToArray();
        }
        return Task.WhenAll(pending);
    }

    /// <summary>Closes every session's window and waits for all of them to finish closing.</summary>
    public async Task CloseAllAsync()
    {
        foreach (var connection in Connections)
        {
            connection.Window.Close();
            // A window that never opened raises no Closed; the session still goes.
            _ = RemoveAsync(connection);
        }

        Task[] pending;
        lock (_gate) pending = _cleanups.Select(c => c.Cleanup).ToArray();
        await Task.WhenAll(pending);
    }
}
