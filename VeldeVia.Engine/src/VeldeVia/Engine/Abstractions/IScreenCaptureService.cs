using VeldeVia.Shared.Models;

namespace VeldeVia.Engine.Abstractions;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// The capture source. Frames come out through FrameCaptured while IsCapturing is true.
/// </summary>
public interface IScreenCaptureService : IDisposable
{
    bool IsCapturing { get; }

    int TargetFps { get; }

    /// <summary>
    /// Ticks of the last frame the capture produced, or 0 before the first one.
    /// </summary>
    long LastFrameProducedTick { get; }

    event Action<CapturedFrame>? FrameCaptured;

    Task<bool> StartCaptureAsync();

    void StopCapture();

    /// <summary>
    /// Inject a preview frame pushed by a user-session agent, as I420 planes.
    /// </summary>
    void FeedAgentFrame(int width, int height, byte[] y, byte[] u, byte[] v);

    /// <summary>
    /// Inject an agent's I420 frame straight from the wire payload, starting at
    /// <paramref name="offset"/>. <paramref name="release"/> receives the payload back
    /// once the pipeline is done with it.
    /// </summary>
    void FeedAgentI420(int width, int height, byte[] payload, int offset, Action<byte[]> release);

    IReadOnlyList<MonitorInfo> GetMonitors();

    /// <summary>
    /// Supplies the monitors, the modes and the current size together, for a desktop the service
    /// can't enumerate by itself.
    /// </summary>
    void SetSessionDesktop(
        IReadOnlyList<MonitorInfo> monitors,
        IReadOnlyList<(int Width, int Height)> modes,
        int currentWidth, int currentHeight);

    /// <summary>
    /// Record the resolution the desktop actually changed to, without the rest of
    /// <see cref="SetSessionDesktop"/>'s monitor/mode state.
    /// </summary>
    void NoteCurrentResolution(int width, int height);

    IReadOnlyList<(int Width, int Height)> GetSupportedModes();

    (int Width, int Height) GetCurrentResolution();

    string? CurrentMonitorDevice { get; }

    /// <summary>
    /// Where the captured pixels start, in the virtual screen's coordinate space.
    /// </summary>
    (int X, int Y) CaptureOrigin { get; }

    /// <summary>
    /// The rectangle the pointer is tracked against, in addition to the live display.
    /// </summary>
    CaptureRect PointerGeometry { get; }

    /// <summary>
    /// Sets the capture area in virtual-screen coordinates. deviceName may be null.
    /// </summary>
    void SetCaptureGeometry(int x, int y, int width, int height, string? deviceName);

    /// <summary>
    /// A null device name is accepted. The bool tells whether the switch took effect.
    /// </summary>
    bool SetCaptureMonitor(string? deviceName);

    event Action<MonitorInfo>? CaptureMonitorChanged;
}
