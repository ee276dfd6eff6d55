/*
 * Holds the state of one WebRTC session: the peer connection, control channel, media path monitor,
 * connection and stream cancellation sources, and many public flags, counters and timestamps that
 * other code reads and writes directly. It also owns one instance each of the rate, quality,
 * history and gap helpers, created with the session and exposed through getters. ResolveRate is
 * the only member with logic. It combines the viewer's reported rate, the bitrate controller's
 * recovery state and the delay-based tuning into an allowed kbps value, with an optional fallback.
 * Many flags are volatile for cross-thread reads, but the long counters have no synchronization
 * here.
 */
using Activity;
using AgentPipeClient;
using Diagnostics;
using IceCandidates;
using VeldeVia.Shared.Models;
using SIPSorcery.Net;
using VeldeVia.Engine.Services;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Codec
{
    /// <summary>
    /// WebRTC 연결 세션.
    /// </summary>
    internal class WebRtcSession
    {
        /// <summary>
        /// Starts as an empty string rather than null, so GetSessionKey returns a non-null value
        /// before any key is set.
        /// </summary>
        private string sessionKey = string.Empty;
        /// <summary>
        /// Fields marked null! are assigned after construction. Reading them before that yields
        /// null despite their non-nullable types.
        /// </summary>
        private RTCPeerConnection peerConnection = null!;
        private ControlChannel controlChannel = null!;

        private bool isActive;
        private string connectionLabel = null!;
        private MediaPathMonitor transport = null!;
        public volatile bool IsStopping;
        public long LastSentTicks;
        public volatile int ConnectionState;
        public volatile string RemoteAddress = null!;

        public PathInfo Codec = null!;
        public long StartTicks;
        public double BitrateEstimate;
        public double FrameRate;
        public bool IsKeyFrameRequested;
        public volatile string ErrorMessage = null!;
        public volatile bool IsConnected;
        public volatile bool IsPaused;
        public volatile bool IsClosing;
        private List<IceCandidateDto> candidates = [];
        private DateTime startedAt = DateTime.UtcNow;
        public PacedSendQueue StreamState = null!;
        public bool HasAudio;
        public long BytesSent, BytesReceived;
        public bool IsMuted, IsReconnecting, IsRecording;
        /// <summary>
        /// Starts at -1, so it differs from the zero default of the other int state fields.
        /// </summary>
        public volatile int LastState = -1;
        public readonly SessionGate Gate = new();
        public volatile int PacketLoss;
        public volatile int JitterMs;
        public volatile bool IsSending;
        public long LastPingTicks;

        public volatile bool IsVerified;
        public volatile ViewingQualityLevel QualityLevel;
        public long LastFrameTicks;
        public int Retries;
        public long DroppedFrames;
        public volatile bool UseFallbackRate;

        public volatile bool IsOffer;
        public volatile bool IsAnswered;

        public volatile bool IsIceComplete;
        public long RoundTripTicks, TimeoutTicks, SequenceNumber, LastAckTicks, LastNackTicks;
        public volatile bool IsDisposed;
        public volatile int[] ChannelIndexes = null!;
        public long WindowStart;
        public volatile uint[] SsrcList = null!;

        public volatile bool IsKeyFrame;
        public long Deadline;
        public long ElapsedTicks;

        public volatile bool IsAuthenticated;

        public bool IsLocked;
        public long Budget;
        public long PendingBytes;

        public object? Tag;

        public bool IsRelaying;

        private CancellationTokenSource? connectCancel;
        private CancellationTokenSource? streamCancel;

        public long Generation;
        public long ResendCount;
        public long Epoch;
        public long JitterTicks;
        public long Version;
        public bool IsDebugEnabled;
        public int Width;
        public int Height;
        public int Fps;
        public long Offset;
        public int Priority;
        public int Mtu;
        public long Nonce;

        public long Cursor;
        private readonly BitrateController metrics = new();

        public volatile bool IsCancelled;
        public long FirstSeenTicks, LastReportTicks;

        /// <summary>
        /// Four queues of tick timestamps, created once and returned by their getters. Callers
        /// enqueue and dequeue on the shared instances directly.
        /// </summary>
        private readonly Queue<long> sentTimes = new(), ackTimes = new(), lostTimes = new(), retryTimes = new();

        public volatile bool IsEnabled;
        private readonly ViewerRateReport counters = new();
        private readonly QualityMonitor qualityMonitor = new();
        private readonly PacketHistory pacer = new();
        private readonly GapTracker retryBuffer = new();

        public string GetSessionKey() => sessionKey;
        public void SetSessionKey(string n) => sessionKey = n;

        public RTCPeerConnection PeerConnection { get => peerConnection; set => peerConnection = value; }
        public ControlChannel ControlChannel { get => controlChannel; set => controlChannel = value; }
        public bool GetIsActive() => isActive;
        public void SetIsActive(bool n) => isActive = n;
        public string ConnectionLabel { get => connectionLabel; set => connectionLabel = value; }
        public MediaPathMonitor Transport { get => transport; set => transport = value; }
        public List<IceCandidateDto> GetCandidates() => candidates;
        public void SetCandidates(List<IceCandidateDto> n) => candidates = n;
        public DateTime GetStartedAt() => startedAt;
        public void SetStartedAt(DateTime n) => startedAt = n;

        public BitrateController GetMetrics() => metrics;
        public ViewerRateReport GetCounters() => counters;
        /// <summary>
        /// Takes a requested rate n in kbps and returns the rate RateStepper allows, based on the
        /// viewer report, whether that report is measured, and the controller's recovery state.
        /// </summary>
        public int ResolveRate(int n)
        {
            var tuning = TuningDefaults.DelayBasedRate;
            var reportB = counters.RateKbps();
            var reportA = counters.IsMeasured();
            var recovering = metrics.IsRecovering();

            // CapToTarget is called only during recovery. Otherwise 0 is passed as the capped
            // value.
            var capped = recovering ? metrics.CapToTarget(n) : 0;
            var rate = RateStepper.AllowedKbps(tuning, reportB, reportA, recovering, capped, n);

            // A non-positive rate is returned unchanged unless UseFallbackRate is set.
            if (rate <= 0 && UseFallbackRate)
            {
                // Derives the result from n and the unfed-viewer default instead of returning zero
                // or less.
                return Guards.MinOrFallback(n, TuningDefaults.UnfedViewerKbps);
            }

            return rate;
        }

        public QualityMonitor GetQualityMonitor() => qualityMonitor;
        public PacketHistory GetPacer() => pacer;
        public GapTracker GetRetryBuffer() => retryBuffer;
        public Queue<long> GetSentTimes() => sentTimes;
        public Queue<long> GetAckTimes() => ackTimes;
        public Queue<long> GetLostTimes() => lostTimes;
        public Queue<long> GetRetryTimes() => retryTimes;

        /// <summary>
        /// Setting either token source replaces the reference without cancelling or disposing the
        /// previous one.
        /// </summary>
        public CancellationTokenSource? ConnectCancel { get => connectCancel; set => connectCancel = value; }
        public CancellationTokenSource? StreamCancel { get => streamCancel; set => streamCancel = value; }
    }
}
