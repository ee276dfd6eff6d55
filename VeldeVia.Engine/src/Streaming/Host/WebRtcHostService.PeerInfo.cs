using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Activity;
using AgentPipeClient;
using Codec;
using Diagnostics;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;

namespace Streaming.Host;

internal partial class WebRtcHostService
{
    /// <summary>
    /// Re-applies the host's original video resolution when a viewer session ends,
    /// so the host's display doesn't stay at whatever the viewer requested.
    /// </summary>
    private async Task RestoreOriginalResolutionAsync()
    {
        (int Width, int Height) original;
        lock (sinkLock)
        {
            if (savedHostResolution is not { } saved)
            {
                return;
            }

            original = saved;
        }

        bool applied;
        int code;
        var displayModeSetter = DisplayModeSetter;
        if (displayModeSetter == null)
        {
            (applied, code) = PrimaryDisplay.TrySetResolution(original.Width, original.Height);
        }
        else
        {
            var result = await displayModeSetter(original.Width, original.Height);
            applied = result.Item1;
            code = result.Item2;
        }

        lock (sinkLock)
        {
            if (code == 0 || code == -100)
            {
                savedHostResolution = null;
            }

            debugLogger.LogInformation("Session over — restoring original host resolution {W}x{H}: applied={Applied} (code {Code})", original.Width, original.Height, applied, code);
        }
    }

    /// <summary>
    /// Sends one viewer the host's current resolution, supported modes and monitors,
    /// naming the monitor that is being shared.
    /// </summary>
    private async Task SendDisplayInfoAsync(ControlChannel channel, WebRtcSession viewer, string? requestedDevice, string? monitorNote)
    {
        try
        {
            var (width, height) = screenCapture.GetCurrentResolution();
            IReadOnlyList<MonitorInfo> monitors = screenCapture.GetMonitors();
            string? device = requestedDevice ?? screenCapture.CurrentMonitorDevice;
            MonitorInfo? monitorInfo = monitors.FirstOrDefault(m => MonitorSwitchHelper.DeviceNamesEqual(m.DeviceName, device))
                ?? monitors.FirstOrDefault(m => m.IsPrimary);
            var info = new DisplayInfoDto
            {
                CurrentWidth = width,
                CurrentHeight = height,
                Modes = screenCapture.GetSupportedModes()
                    .Select(m => new DisplayModeDto
                    {
                        Width = m.Item1,
                        Height = m.Item2
                    })
                    .ToList()
            };
            info.SharedMonitorName = monitorInfo != null
                ? $"Display {monitorInfo.Index + 1}{(monitorInfo.IsPrimary ? " (primary)" : "")} — {monitorInfo.Width}×{monitorInfo.Height}"
                : null;
            info.MonitorCount = monitors.Count;
            info.Monitors = MonitorSwitchHelper.BuildMonitorChoices(monitors);
            info.SharedMonitorDevice = monitorInfo?.DeviceName;
            info.CanSwitchMonitor = MonitorSwitchHelper.AllPermitted(TuningDefaults.ViewerMonitorSwitch, settingsService.Current.AllowViewerMonitorSwitch, CanViewerControlInput(viewer));
            info.MonitorNote = monitorNote;
            await channel.SendControlAsync(ControlMessageKind.DisplayInfo, info);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to send display info to a viewer");
        }
    }

    /// <summary>
    /// Tells one viewer which build of the host it is talking to.
    /// </summary>
    private async Task SendHostBuildInfoAsync(ControlChannel channel)
    {
        try
        {
            string hostedBy = Environment.UserInteractive ? "client" : "service";
            await channel.SendControlAsync(ControlMessageKind.HostBuildInfo, new PeerBuildInfoDto
            {
                Version = AppVersion.Current,
                HostedBy = hostedBy,
                Os = Environment.OSVersion.VersionString,
                Machine = Environment.MachineName,
                SentAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            });
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to send host build info to a viewer");
        }
    }

    /// <summary>
    /// Pushes the host's wakeable MAC addresses to one viewer, or an empty list
    /// when that viewer may not wake this computer.
    /// </summary>
    private async Task SendHostNetworkInfoAsync(string viewerId, ControlChannel channel)
    {
        try
        {
            viewerAppIds.TryGetValue(viewerId, out string? appId);
            viewerNames.TryGetValue(viewerId, out string? name);
            if (!WakeOnLanPolicy.MayWake(settingsService.Current.AllowWakeOnLan, settingsService.Current.WakeOnLanAllowedViewerIds, appId))
            {
                // An empty list is pushed deliberately: the viewer replaces the
                // whole set on this message, so sending nothing would leave a
                // MAC released earlier in the session cached on the viewer and
                // still wakeable.
                debugLogger.LogInformation(
                    "Wake-on-LAN denied for viewer {ViewerId} (app id '{AppId}', '{Name}'): {Reason} — advertising an empty MAC list, which also revokes any MAC handed out earlier",
                    viewerId, appId ?? "(not reported)", name ?? "(no name)",
                    !settingsService.Current.AllowWakeOnLan
                        ? "Settings → Allow others to wake this computer is off"
                        : "this viewer's App ID is not on the wake allow-list");
                await channel.SendControlAsync(
                    ControlMessageKind.HostNetworkInfo,
                    new HostNetworkInfoDto { MacAddresses = new List<string>() });
                return;
            }

            var macs = NetworkAdapters.GetLocalMacAddresses();
            if (macs.Count == 0)
            {
                debugLogger.LogWarning(
                    "Wake-on-LAN is enabled but no wakeable adapter MAC was found — viewers will not be able to wake this computer");
                return;
            }

            if (settingsService.Current.WakeOnLanAllowedViewerIds.Count > 0)
            {
                // The viewer's App ID is only what the viewer declared about itself;
                // nothing verifies it, so the allow-list stops a genuine viewer, not a
                // crafted one. Log it where the MACs go out.
                debugLogger.LogInformation(
                    "Wake-on-LAN allowed for viewer {ViewerId} ('{Name}') on the strength of the App ID '{AppId}' it declared about itself, which nothing verifies (G36).",
                    viewerId, name ?? "(no name)", appId ?? "(not reported)");
            }

            debugLogger.LogInformation(
                "Advertising {Count} wakeable MAC(s) to viewer {ViewerId} ('{Name}'), in order: {Macs}",
                macs.Count, viewerId, name ?? "(no name)", string.Join(", ", macs));
            await channel.SendControlAsync(
                ControlMessageKind.HostNetworkInfo,
                new HostNetworkInfoDto { MacAddresses = macs.ToList() });
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to send host network info to a viewer");
        }
    }

    /// <summary>
    /// Forwards an ICE candidate to the specific viewer through signaling.
    /// </summary>
    private async Task HandleRemoteIceAsync(string viewerId, IceCandidateDto candidate)
    {
        try
        {
            debugLogger.LogInformation("Sending ICE candidate for viewer {ViewerId}: {Cand}", viewerId, IceUtilities.DescribeLine(candidate.Candidate));
            await signaling.SendIceCandidateToViewerAsync(candidate, viewerId);
        }
        catch (Exception ex)
        {
            debugLogger.LogError(ex, "Error sending ICE candidate for viewer {ViewerId}", viewerId);
        }
    }

    /// <summary>
    /// Pushes the current <c>AllowViewerRecording</c> setting to one viewer.
    /// A failure (the viewer may be on an old build that does not know the
    /// message kind) is only logged.
    /// </summary>
    private async Task SendRecordingPolicyAsync(ControlChannel channel)
    {
        try
        {
            await channel.SendControlAsync(
                ControlMessageKind.RecordingPolicy,
                new RecordingPolicyDto { AllowViewerRecording = settingsService.Current.AllowViewerRecording });
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Failed to send the recording policy to a viewer");
        }
    }

    /// <summary>
    /// Stops the screen capture once the delay has passed without a viewer
    /// coming back since <paramref name="snapshot"/> was taken.
    /// </summary>
    private async Task ScheduleCaptureStopAsync(long snapshot)
    {
        try
        {
            await Task.Delay(CaptureTiming.CaptureStopDelay);
            if (disposed)
            {
                return;
            }

            bool stoppedBecauseIdle = false;
            await sendSemaphore.WaitAsync();
            try
            {
                if (CaptureTiming.IsStillIdle(viewers.Count, snapshot, Interlocked.Read(ref lastFeedbackTick)) && screenCapture.IsCapturing)
                {
                    debugLogger.LogInformation("No viewer came back within {Seconds}s - stopping screen capture",
                        (int)CaptureTiming.CaptureStopDelay.TotalSeconds);
                    screenCapture.StopCapture();
                    stoppedBecauseIdle = true;
                    MarkCaptureIdle(Environment.TickCount64, true);
                }

                if (snapshot == Interlocked.Read(ref lastFeedbackTick))
                {
                    captureStopPending = false;
                }
            }
            finally
            {
                sendSemaphore.Release();
            }

            if (stoppedBecauseIdle)
            {
                MemoryPressure.CompactLohSoon();
            }
        }
        catch (Exception ex)
        {
            debugLogger.LogWarning(ex, "Stopping the warm screen capture failed");
        }
    }
}
