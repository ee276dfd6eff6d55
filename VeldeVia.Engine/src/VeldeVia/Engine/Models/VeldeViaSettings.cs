using System;
using System.Collections.Generic;
namespace VeldeVia.Engine.Models
{
    /// <summary>
    /// Persisted settings for host and viewer. Initializers are the new-install defaults, and every
    /// property has a public getter and setter so it can be loaded and saved as a whole.
    /// </summary>
    public class VeldeViaSettings
    {
        /// <summary>
        /// Defaults to the first ShareMode member, since no initializer is given.
        /// </summary>
        public ShareMode Mode { get; set; }
        public VideoCodecMode Codec { get; set; }
        public bool ReduceFrameRateOnBattery { get; set; } = true;
        public bool ShowSharedPointers { get; set; }
        public bool ShowSharingStartedBanner { get; set; }
        
        // Tray & Startup settings
        public bool LaunchOnStartup { get; set; } = true;
        public bool ShowTrayNotification { get; set; } = true;
        /// <summary>
        /// Starts false so the tray notification prompt is offered once, then set to true.
        /// </summary>
        public bool TrayNotificationPrompted { get; set; } = false;

        /// <summary>
        /// Empty means no version has been recorded yet, as on a first run.
        /// </summary>
        public string LastRunVersion { get; set; } = string.Empty;
        public bool AskForSessionFeedback { get; set; } = true;
        /// <summary>
        /// Null means the feedback prompt has never been shown. It is stored as UTC.
        /// </summary>
        public DateTime? LastFeedbackPromptUtc { get; set; }

        // Clipboard settings
        public bool ClipboardSyncEnabled { get; set; } = true;
        /// <summary>
        /// Host-side clipboard cross-host bridge. On by default — the host
        /// keeps the relay token across viewer reconnects, so a "paste"
        /// from the host works exactly like a "paste" from a viewer.
        /// </summary>
        public bool ClipboardCrossHostEnabled { get; set; } = true;
        /// <summary>
        /// Phase 4 — local-only clipboard history. On by default;
        /// items survive while the viewer and host engine live.
        /// </summary>
        public bool ClipboardHistoryEnabled { get; set; } = true;
        /// <summary>
        /// Defaults on, like the other clipboard toggles above it.
        /// </summary>
        public bool QuickPasteMenuEnabled { get; set; } = true;

        /// <summary>Show the main window's redundant connection (Room code / etc.) strip.</summary>
        public bool QuickConnectPanelVisible { get; set; }

        /// <summary>
        /// Persisted unattended-access password (hash). When empty, the app
        /// generates one on first launch and uses it for incoming sessions.
        /// </summary>
        public string UnattendedPassword { get; set; }

        /// <summary>
        /// MSP / big-tech policy: when false, incoming viewers must use the
        /// correct Unattended password (and cannot be approved at the keyboard).
        /// </summary>
        public bool AllowUnattendedAccess { get; set; } = true;

        /// <summary>
        /// MSP / big-tech policy: when true and unattended access is off, a
        /// local user at the host's keyboard may accept or decline the
        /// connection (Teams / AnyDesk-style).
        /// </summary>
        public bool RequireConnectionApproval { get; set; }

        /// <summary>
        /// Set once when migrating from an older install to the new
        /// login + one-time-code / approval-popup pairing model.
        /// Existing settings default to "no at-keyboard approval" (forced password
        /// unless they turn approval on). False = new install default = approval popup on.
        /// </summary>
        public bool ConnectionApprovalDefaultOnMigrated { get; set; }

        /// <summary>Set once when migrating existing settings to the new opt-in clipboard-history default.</summary>
        public bool ClipboardHistoryDefaultOnMigrated { get; set; }

        /// <summary>
        /// Allow remote input while the host is showing a sign-in / lock
        /// screen (Windows Hello PIN, lock screen, UAC prompt).
        /// Requires the host process to be running with admin rights.
        /// </summary>
        public bool AllowInputWhenSignedOut { get; set; } = true;

        /// <summary>
        /// The server's base URL, which ServerEndpoints builds every server URL on. Empty leaves the
        /// client without a server.
        /// </summary>
        public string ServerBaseUrl { get; set; } = string.Empty;

        /// <summary>Accepts a plain-http ServerBaseUrl to a non-loopback host (ServerEndpoints).</summary>
        public bool AllowInsecureServerUrl { get; set; }

        /// <summary>
        /// Check for new app versions and
        /// in-place install when a newer build is available.
        /// </summary>
        public bool AutoInstallUpdates { get; set; } = true;

        /// <summary>
        /// Phase 3 — when true, the remote machine continuously triggers the
        /// Win+L / ctrl+alt+del keyboard shortcuts so that whichever machine
        /// the user is sitting in front of at any given moment is the one
        /// that is unlocked. Off by default — only enable on machines where
        /// you actively share the keyboard with the remote side.
        /// </summary>
        public bool ForwardSystemKeysToHost { get; set; } = false;

        /// <summary>One-shot consent prompt for the above.</summary>
        public bool ForwardSystemKeysPrompted { get; set; }

        /// <summary>AnyDesk-style dock on the viewer screen edge.</summary>
        public bool ViewerToolbarOnRight { get; set; } = true;

        /// <summary>Viewer dock side: Top, Bottom, Left, or Right.</summary>
        public string ViewerToolbarEdge { get; set; } = "Top";

        /// <summary>When true, keep the redundant ribbon open after tab switches.</summary>
        public bool ViewerTopBarPinned { get; set; }

        /// <summary>Show or hide the AnyDesk-style viewer dock.</summary>
        public bool ViewerToolbarVisible { get; set; }

        /// <summary>
        /// Position of the viewer dock along its edge, with a default of 12.
        /// </summary>
        public double ViewerToolbarOffsetY { get; set; } = 12;

        /// <summary>Host dock on the right edge when true; otherwise left.</summary>
        public bool HostDockOnRight { get; set; } = true;
        /// <summary>
        /// Position of the host dock along its edge, with a default of 120.
        /// </summary>
        public double HostDockOffsetY { get; set; } = 120;

        /// <summary>Remembered sidebar expanded / collapsed state.</summary>
        public bool SidebarExpanded { get; set; } = true;

        /// <summary>
        /// Starts at zero, so a newly installed app has not seen any tour revision.
        /// </summary>
        public int GuidedTourSeenRevision { get; set; }

        /// <summary>
        /// Remote input is split into separate toggles that all default on. The keyboard, mouse,
        /// app control and viewer panel permissions are each checked on their own.
        /// </summary>
        public bool AllowRemoteKeyboardInput { get; set; } = true;
        public bool AllowRemoteMouseInput { get; set; } = true;
        public bool AllowRemoteAppControl { get; set; } = true;
        public bool AllowRemoteViewerPanelControl { get; set; } = true;

        /// <summary>
        /// Host-side flag: when false, incoming <see cref="ControlSwitchMonitorMessage"/>
        /// requests are ignored. Paired with local <see cref="VeldeVia.Engine.Capture.ScreenCaptureProvider.ScreenSelectorEnabled"/>
        /// and the viewer's UI affordances. Defaults on because switching monitors is
        /// the safer, more polite interaction — the displayed monitor list is fixed
        /// at session start and the host can flip back manually.
        /// </summary>
        public bool AllowViewerMonitorSwitch { get; set; } = true;

        /// <summary>
        /// Optional desired capture monitor (DeviceName like \\.\DISPLAY2).
        /// Empty = primary. Applied when capture starts and on session resume.
        /// </summary>
        public string PreferredCaptureMonitor { get; set; } = string.Empty;

        /// <summary>
        /// True → publish a live OnlineStatusSnapshot to the server while running.
        /// </summary>
        public bool ShareOnlineStatus { get; set; } = true;

        /// <summary>
        /// Stable secret minted with the first online snapshot; server stores its hash.
        /// </summary>
        public string HostKeySecret { get; set; } = string.Empty;

        /// <summary>
        /// Display name shown in the CONNECTED chip and notification strip on
        /// every viewer. Empty → viewer falls back to its own machine name.
        /// </summary>
        public string ViewerDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Phase 5 — paint a coloured border around the shared surface on
        /// every viewer (WPF + web). Helps the operator confirm at a glance
        /// that what they are looking at is a remote session, and protects
        /// against accidental local input when the viewer's window loses
        /// focus. On by default because the safety affordance outweighs
        /// the trivial visual cost.
        /// </summary>
        public bool ViewerBorderEnabled { get; set; } = true;

        /// <summary>CSS hex string (e.g. "#4FC3F7"). Validated on use.</summary>
        public string ViewerBorderColor { get; set; } = "#4FC3F7";

        /// <summary>Pixel thickness of the viewer border. Clamped 1..8 at handshake.</summary>
        public int ViewerBorderThickness { get; set; } = 1;

        /// <summary>Hosts this session may remote-wake (from Online roster).</summary>
        public List<string> WakeOnLanAllowedViewerIds { get; set; } = new();

        /// <summary>Quick “remote control” policy mirrors.</summary>
        public bool AllowWakeOnLan { get; set; }

        /// <summary>
        /// Show session overlay in a fixed bottom corner when true (viewer preference mirror sync).
        /// </summary>
        public bool ViewerTopBarCompact { get; set; }

        /// <summary>
        /// Recording is allowed by default, but automatic recording stays off. An empty
        /// RecordingPath means no folder has been chosen.
        /// </summary>
        public bool AllowViewerRecording { get; set; } = true;
        public bool AutoRecordEnabled { get; set; }
        public string RecordingPath { get; set; } = string.Empty;

        /// <summary>
        /// Keeps the remote image at its aspect ratio in the viewer by default.
        /// </summary>
        public bool ViewerMaintainAspectRatio { get; set; } = true;

        /// <summary>LAN vs Wi‑Fi preference for capture/signalling binds.</summary>
        public string PreferredNetworkAdapter { get; set; } = string.Empty;

        /// <summary>Viewer only: frame-lineage watchdog (diagnostics).</summary>
        public bool FrameTraceEnabled { get; set; }

        /// <summary>
        /// Frame pacing and filtering defaults. Keyframes are paced, still frames are suppressed,
        /// and frames are held up to 80 ms for reordering.
        /// </summary>
        public bool PacedKeyframeSend { get; set; } = true;
        public bool SuppressStillFrames { get; set; } = true;
        /// <summary>
        /// Measured in milliseconds. A larger value tolerates more out-of-order packets but adds
        /// that much latency.
        /// </summary>
        public int VideoReorderBufferMs { get; set; } = 80;

        /// <summary>Target capture ceiling in fps (10–60). Stored in <see cref="Capture.VideoPerformanceTuning"/>.</summary>
        public int MaxFrameRate { get; set; } = 30;

        /// <summary>
        /// One-shot migration: installs that had default 15 fps are raised to 30 (preserves custom presets).
        /// </summary>
        public bool MaxFrameRateDefaultRaisedMigrated { get; set; }

        /// <summary>
        /// One-shot migration: installs that had max 30 fps are lowered to 24 so live SDP
        /// includes per-frame 30AF capture timestamps on every compatible H.264 video section.
        /// </summary>
        public bool MaxFrameRateDefaultLoweredTo24Migrated { get; set; }

        /// <summary>
        /// One-shot migration: installs stuck at 24 fps from the older migration step are raised to
        /// 30 fps at 3526×1984 so capture can reach 30 fps on this encoder path without hardware EncodeAsHEVC.
        /// </summary>
        public bool MaxFrameRateDefaultRaisedTo30At3526Migrated { get; set; }

        /// <summary>
        /// One-shot migration: when <c>true</c>, desktop duplication is enabled by default on existing
        /// installs that previously had the flag off. New installs default to <c>true</c> too.
        /// </summary>
        public bool DesktopDuplicationDefaultOnMigrated { get; set; }

        /// <summary>
        /// One-shot migration: legacy three-way RemoteControlPolicy enum migrated to the
        /// per-toggle booleans. Each <c>Allow*</c> field took the policy's old behaviour, and
        /// the new <c>AllowRemoteKeyboardInput</c> / <c>AllowRemoteMouseInput</c> /
        /// <c>AllowRemoteAppControl</c> flags are now individually wired and default on.
        /// </summary>
        public bool RemoteControlDefaultsOnMigrated { get; set; }

        /// <summary>
        /// Defaults on. DesktopDuplicationDefaultOnMigrated records the one-time switch for older
        /// installs, so the migration must not run again once that flag is set.
        /// </summary>
        public bool UseDesktopDuplication { get; set; } = true;

    }
}
