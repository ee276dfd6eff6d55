/*
 * Tracks the viewers of a session by connection id, giving each one a label and a palette color,
 * and turns that state into the roster and pointer frames sent to viewers. UpsertViewer and
 * RemoveViewer change the viewer set. BuildRoster and BuildFrame read it, and BuildFrame keeps
 * only snapshot pointers whose connection is registered. TryPublish decides whether a built frame
 * is worth sending by comparing it with the last one it accepted. Every public instance member
 * takes the same lock, so the viewer map, the remembered colors and the last-frame state change
 * together.
 */
using System;
using System.Collections.Generic;
using Diagnostics;
using VeldeVia.Shared.Models;

namespace AgentPipeClient;

/// <summary>
/// Keeps the viewer pointers in step with the session's connections: one label and palette color
/// per connection, the roster sent to each viewer, and the pointer frames that are only re-sent
/// when something moved or the throttle interval has passed.
/// </summary>
internal sealed class PointerRegistry
{
    public const string HostId = "host";
    public const string HostLabel = "Host";
    public const int PaletteSize = 8;
    public const int ReservedSlots = 6;
    public const long MoveThrottleMs = 1000L;
    private const double PositionEpsilon = 5e-05;

    private readonly object m_sync = new();
    /// <summary>
    /// Keyed by connection id; each entry keeps its color for as long as that connection stays
    /// registered.
    /// </summary>
    private readonly Dictionary<string, ViewerEntry> m_viewers = new(StringComparer.Ordinal);
    // Last color handed out per app id, so the same app gets its color back when it is free.
    private readonly Dictionary<string, int> m_colorByApp = new(StringComparer.Ordinal);
    /// <summary>
    /// Last frame TryPublish accepted; null forces the next call to publish.
    /// </summary>
    private PointerFrameDto? m_lastFrame;
    private long m_lastFrameTicks;

    public static string DisplayLabel(string displayName, string appId, string connectionId)
    {
        string label = PointerLabel.Shorten(displayName);
        // An empty shortened display name falls back to the app id, and if that is empty too, to
        // the fixed "Viewer" label.
        if (label.Length == 0)
            label = PointerLabel.Shorten(appId);
        if (label.Length <= 0)
            return "Viewer";
        return label;
    }

    public bool UpsertViewer(string connectionId, string appId, string displayName)
    {
        lock (m_sync)
        {
            string label = DisplayLabel(displayName, appId, connectionId);
            // An existing connection keeps its color; only a label change counts as a change.
            if (m_viewers.TryGetValue(connectionId, out var existing))
            {
                if (existing.Label == label) return false;
                m_viewers[connectionId] = existing with { Label = label };
                return true;
            }
            // The color is chosen before the new entry is added, so this viewer does not count its
            // own slot as used.
            int color = AllocateColor(appId);
            if (!string.IsNullOrWhiteSpace(appId))
                m_colorByApp[appId.Trim()] = color;
            m_viewers[connectionId] = new ViewerEntry(label, color);
            return true;
        }
    }

    public bool RemoveViewer(string connectionId)
    {
        lock (m_sync)
        {
            return m_viewers.Remove(connectionId);
        }
    }

    public void ClearViewers()
    {
        lock (m_sync)
        {
            m_viewers.Clear();
            m_lastFrame = null;
            m_lastFrameTicks = 0;
        }
    }

    public int ViewerCount
    {
        get
        {
            lock (m_sync)
            {
                return m_viewers.Count;
            }
        }
    }

    public (string Label, int ColorIndex)? FindViewer(string connectionId)
    {
        lock (m_sync)
        {
            // Returns null for unknown ids rather than throwing.
            if (!m_viewers.TryGetValue(connectionId, out var entry))
                return null;
            return (entry.Label, entry.ColorIndex);
        }
    }

    public PointerRosterDto BuildRoster(string yourPointerId)
    {
        lock (m_sync)
        {
            var roster = new PointerRosterDto { YourPointerId = yourPointerId };
            // The host always comes first with color 0. AllocateColor starts at 1, so viewers get
            // that color only from a remembered app color.
            roster.Pointers.Add(new PointerRosterEntryDto
            {
                Id = HostId, Kind = PointerKind.Host, Label = HostLabel, ColorIndex = 0
            });
            foreach (var (id, entry) in m_viewers)
            {
                roster.Pointers.Add(new PointerRosterEntryDto
                {
                    Id = id, Kind = PointerKind.Participant, Label = entry.Label, ColorIndex = entry.ColorIndex
                });
            }
            return roster;
        }
    }

    public static PointerRosterDto CreateEmptyRoster(string yourPointerId)
        => new PointerRosterDto { YourPointerId = yourPointerId };

    public PointerFrameDto BuildFrame(PointerCoordinator.PointerSnapshot snapshot)
    {
        lock (m_sync)
        {
            var frame = new PointerFrameDto();
            var host = snapshot.Host;
            frame.Pointers.Add(new PointerPositionDto
            {
                Id = HostId, X = host.Position.X, Y = host.Position.Y, Visible = host.Visible, State = host.State
            });
            foreach (var view in snapshot.Viewers)
            {
                // Drops snapshot pointers for connections that are not registered here, so the
                // frame lists only ids that BuildRoster also lists.
                if (!m_viewers.ContainsKey(view.Key)) continue;
                frame.Pointers.Add(new PointerPositionDto
                {
                    Id = view.Key, X = view.Position.X, Y = view.Position.Y, Visible = view.Visible, State = view.State
                });
            }
            return frame;
        }
    }

    // Publishes when nothing was sent yet, the throttle interval has passed, or the frame changed.
    public bool TryPublish(PointerFrameDto frame, long nowTicks)
    {
        lock (m_sync)
        {
            // Skips only if all three hold. Example: last accepted at 1000, now 1500, frame equal:
            // skipped. At 2000 the difference is 1000, which is not < 1000, so it publishes.
            if (m_lastFrame is not null
                && nowTicks - m_lastFrameTicks < MoveThrottleMs
                && FramesEqual(m_lastFrame, frame))
                return false;
            m_lastFrame = frame;
            m_lastFrameTicks = nowTicks;
            return true;
        }
    }

    public void ResetFrame()
    {
        lock (m_sync)
        {
            // The tick stamp stays, but the null frame alone lets the next TryPublish through.
            m_lastFrame = null;
        }
    }

    private int AllocateColor(string appId)
    {
        var used = new HashSet<int>();
        foreach (var entry in m_viewers.Values)
            used.Add(entry.ColorIndex);
        // A remembered color for the trimmed app id is reused only while no current viewer holds
        // it.
        if (!string.IsNullOrWhiteSpace(appId)
            && m_colorByApp.TryGetValue(appId.Trim(), out int remembered)
            && !used.Contains(remembered))
            return remembered;
        for (int i = 1; i < PaletteSize; i++)
        {
            if (!used.Contains(i)) return i;
        }
        // Reached only when colors 1 to 7 are all taken. Example: seven viewers give 1 + 7 % 7 =
        // 1, so colors repeat from 1.
        return 1 + m_viewers.Count % (PaletteSize - 1);
    }

    private static bool FramesEqual(PointerFrameDto a, PointerFrameDto b)
    {
        // The comparison is by position, so the same pointers in a different order count as a
        // change.
        if (a.Pointers.Count != b.Pointers.Count) return false;
        for (int i = 0; i < a.Pointers.Count; i++)
        {
            var pa = a.Pointers[i];
            var pb = b.Pointers[i];
            // Coordinates within 5e-05 count as equal. For example, X values 0.10000 and 0.10003
            // differ by 3e-05 and match.
            if (pa.Id != pb.Id || pa.Visible != pb.Visible || pa.State != pb.State
                || Math.Abs(pa.X - pb.X) > PositionEpsilon || Math.Abs(pa.Y - pb.Y) > PositionEpsilon)
                return false;
        }
        return true;
    }

    private sealed record ViewerEntry(string Label, int ColorIndex);
}
