using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VeldeVia.Client;
using VeldeVia.Client.Sessions;
using VeldeVia.Engine;
using VeldeVia.Engine.Abstractions;
using VeldeVia.Engine.HostSession;
using VeldeVia.Engine.Services;
using VeldeVia.Server;
using VeldeVia.Shared.Helpers;
using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Engine;

/// <summary>
/// Hosting and viewing through VeldeViaEngine as the client calls it, against the server stand-in
/// on 127.0.0.1 and the SIPSorcery stand-in.
/// </summary>
[Collection(nameof(RecentHostsStore))]
public sealed class HostSessionCoordinatorTests : IAsyncLifetime
{
    // A viewer keeps the host's MAC in its recent-hosts store, under the roaming AppData folder,
    // which is XDG_CONFIG_HOME off Windows.
    static HostSessionCoordinatorTests() =>
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("veldevia-recent-hosts-").FullName);

    private const string Password = "abc123";
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    private WebApplication server = null!;
    private Environment environment = null!;
    private HostSessionCoordinator host = null!;
    private readonly string appId = Random.Shared.Next(100_000_000, 999_999_999).ToString();
    private readonly List<ViewerSession> viewers = new();
    private readonly ViewerIdentityDto viewerIdentity = new() { AppId = "1234567890", DisplayName = "test viewer", Version = AppVersion.Current };

    /// <summary>The client's side of the engine: a demo token from the server, settings in a scratch file.</summary>
    private sealed class Environment(string baseUrl, string token) : IEngineEnvironment, ILoggerProvider
    {
        /// <summary>Every log line of the engine: its category and message.</summary>
        public event Action<string, string>? Logged;
        public ILoggerFactory LoggerFactory => field ??= Microsoft.Extensions.Logging.LoggerFactory.Create(
            builder => builder.SetMinimumLevel(LogLevel.Debug).AddProvider(this));
        public SettingsService Settings { get; } = new(Path.Combine(Path.GetTempPath(), "veldevia-test-" + Guid.NewGuid().ToString("N") + ".json"));
        public IceServerProvider IceServers { get; } = new(baseUrl + "/api/ice-servers", () => Task.FromResult<string?>(token), NullLogger.Instance);
        public string SignalingHubUrl => baseUrl + "/hubs/signaling";
        public string ServerUrl => baseUrl;
        public Task<string?> GetSignalingTokenAsync() => Task.FromResult<string?>(token);
        public void ReportConnectionError(string role, string? sessionId, string message, Exception? exception) { }
        public ILogger CreateLogger(string categoryName) => new Line(this, categoryName);
        public void Dispose() { }

        private sealed class Line(Environment owner, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
                => owner.Logged?.Invoke(category, formatter(state, exception));
        }
    }

    public async Task InitializeAsync()
    {
        // The account-free token lives half an hour, inside the recycle margin unless a viewer is served.
        server = ServerProgram.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--DemoTokenLifetime=00:30:00"]);
        await server.StartAsync();
        var baseUrl = server.Urls.First();
        using var http = new HttpClient();
        var issued = await http.GetFromJsonAsync<TokenAnswer>(baseUrl + "/api/auth/demo-token");
        environment = new Environment(baseUrl, issued!.Token);
        host = VeldeViaEngine.CreateHostSession(environment);
    }

    public async Task DisposeAsync()
    {
        foreach (var viewer in viewers)
        {
            await viewer.WebRtc.DisposeAsync();
            await viewer.Signaling.DisposeAsync();
        }
        await host.StopAsync();
        await server.DisposeAsync();
    }

    private sealed record TokenAnswer(string Token);

    private static async Task<T> Within<T>(TaskCompletionSource<T> source)
        => await source.Task.WaitAsync(Patience);

    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task HostAsync()
    {
        var ready = Signal<bool>();
        host.ReadyForViewers += () => ready.TrySetResult(true);
        host.ConnectFailed += message => ready.TrySetException(new Exception(message));
        await host.ConnectAsync(appId, Password);
        await Within(ready);
    }

    /// <summary>A viewer as the client builds one: its connection wired, signaling started, joined, WebRTC offered once the session is ready.</summary>
    private async Task<ViewerSession> ViewAsync(string password, Action<ViewerSession>? wire = null)
    {
        var viewer = await VeldeViaEngine.CreateViewerSessionAsync(environment, environment.SignalingHubUrl,
            await environment.GetSignalingTokenAsync(), "test viewer", appId);
        viewers.Add(viewer);
        wire?.Invoke(viewer);
        _ = new ViewerConnection(viewer.Signaling, viewer.WebRtc, appId, viewerIdentity);
        await viewer.Signaling.StartAsync();
        await viewer.Signaling.JoinSessionAsync(appId, false, password);
        return viewer;
    }

    /// <summary>The viewer's control channel once it is open, as the viewer window posts on it.</summary>
    private static async Task<ControlChannel> ControlReadyAsync(ViewerSession viewer)
    {
        var ready = Signal<ControlChannel>();
        viewer.WebRtc.ControlChannelReady += channel => ready.TrySetResult(channel);
        if (viewer.WebRtc.Control is { IsOpen: true } open) ready.TrySetResult(open);
        return await Within(ready);
    }

    [Fact]
    public async Task HostingJoinsTheHubAndReachesSessionReadyWhenAViewerArrives()
    {
        var sessionReady = Signal<bool>();
        host.SessionReady += () => sessionReady.TrySetResult(true);

        await HostAsync();
        Assert.True(host.IsHosting);
        await ViewAsync(Password);

        Assert.True(await Within(sessionReady));
    }

    /// <summary>A 64x48 checkerboard of black and white 8x8 squares, in I420 as the agent sends it.</summary>
    private const int Width = 64, Height = 48;

    /// <summary>The agent feeds the checkerboard at its own pace until <paramref name="decoded"/> has a frame.</summary>
    private async Task<DecodedVideoFrame> FeedUntil(TaskCompletionSource<DecodedVideoFrame> decoded)
    {
        var payload = new byte[Width * Height * 3 / 2];
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                payload[y * Width + x] = (byte)(((x / 8 + y / 8) % 2 == 0) ? 235 : 16);
        Array.Fill(payload, (byte)128, Width * Height, Width * Height / 2);
        for (var deadline = DateTime.UtcNow + Patience; !decoded.Task.IsCompleted && DateTime.UtcNow < deadline;)
        {
            host.Capture?.FeedAgentI420(Width, Height, payload, 0, _ => { });
            await Task.WhenAny(decoded.Task, Task.Delay(50));
        }
        return await Within(decoded);
    }

    private static void AssertCheckerboard(DecodedVideoFrame frame)
    {
        Assert.Equal((Width, Height), (frame.Width, frame.Height));
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                var expected = ((x / 8 + y / 8) % 2 == 0) ? 255 : 0;
                var at = (y * Width + x) * frame.BytesPerPixel;
                Assert.Equal(expected, frame.Pixels[at]);
                Assert.Equal(expected, frame.Pixels[at + 1]);
                Assert.Equal(expected, frame.Pixels[at + 2]);
            }
    }

    /// <summary>Completes on the first engine log line of <typeparamref name="T"/> that holds <paramref name="text"/>.</summary>
    private TaskCompletionSource<bool> LogLine<T>(string text)
    {
        var seen = Signal<bool>();
        environment.Logged += (category, message) =>
        {
            if (category == typeof(T).FullName && message.Contains(text))
                seen.TrySetResult(true);
        };
        return seen;
    }

    [Fact]
    public async Task AFrameTheCaptureAgentFeedsComesOutOfTheViewerWithTheSameSizeAndPixels()
    {
        await HostAsync();
        var decoded = Signal<DecodedVideoFrame>();
        await ViewAsync(Password, viewer => viewer.WebRtc.OnVideoFrameReady += frame => decoded.TrySetResult(frame));

        AssertCheckerboard(await FeedUntil(decoded));
    }

    [Fact]
    public async Task ASecondViewerJoiningWhileFramesFlowGetsThePicture()
    {
        await HostAsync();
        var first = Signal<DecodedVideoFrame>();
        await ViewAsync(Password, viewer => viewer.WebRtc.OnVideoFrameReady += frame => first.TrySetResult(frame));
        await FeedUntil(first);

        var second = Signal<DecodedVideoFrame>();
        await ViewAsync(Password, viewer => viewer.WebRtc.OnVideoFrameReady += frame => second.TrySetResult(frame));

        AssertCheckerboard(await FeedUntil(second));
    }

    [Fact]
    public async Task AHostWhoseSignalingIsRecycledIsOnlineAgainAndAViewerJoins()
    {
        // The watchdog's first tick recycles the half-hour token.
        var recycled = LogLine<Signaling.SignalingClient>("Recycling the signaling connection");
        var rejoined = LogLine<Signaling.SignalingClient>("Successfully re-joined session");
        var sessionReady = Signal<bool>();
        host.SessionReady += () => sessionReady.TrySetResult(true);
        await HostAsync();

        await Within(recycled);
        await Within(rejoined);
        await ViewAsync(Password);

        Assert.True(await Within(sessionReady));
    }

    [Fact]
    public async Task TheRecycleWaitsWhileAViewerIsServed()
    {
        // The viewer's own client recycles on its tick too; only the host's recycle re-joins as Host.
        var recycled = LogLine<Signaling.SignalingClient>("expiry as Host");
        var connected = Signal<bool>();
        host.ViewerConnected += _ => connected.TrySetResult(true);
        await HostAsync();
        var firstTickPassed = Task.Delay(TimeSpan.FromSeconds(15));
        await ViewAsync(Password);
        await Within(connected);

        await Task.WhenAny(recycled.Task, firstTickPassed);
        Assert.False(recycled.Task.IsCompleted);
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedAndTheHostIsTold()
    {
        await HostAsync();
        var attempt = Signal<JoinAttemptAlertDto>();
        host.JoinAttemptFailed += alert => attempt.TrySetResult(alert);
        var rejected = Signal<string>();
        var admitted = false;

        await ViewAsync("wrong", viewer =>
        {
            viewer.Signaling.OnJoinRejected += reason => rejected.TrySetResult(reason);
            viewer.Signaling.OnSessionReady += () => admitted = true;
        });

        Assert.True(JoinRejectionReasons.IsPasswordFailure(await Within(rejected)));
        Assert.Equal(1, (await Within(attempt)).Failures);
        Assert.False(admitted);
    }

    [Fact]
    public async Task AViewerWaitingForApprovalGetsInOnlyOnceTheHostAccepts()
    {
        environment.Settings.Current.RequireConnectionApproval = true;
        await HostAsync();
        var request = Signal<ConnectionApprovalRequestDto>();
        host.ConnectionApprovalRequested += asked => request.TrySetResult(asked);
        var pending = Signal<bool>();
        var ready = Signal<bool>();

        await ViewAsync(Password, viewer =>
        {
            viewer.Signaling.OnJoinPendingApproval += _ => pending.TrySetResult(true);
            viewer.Signaling.OnSessionReady += () => ready.TrySetResult(true);
        });
        var asked = await Within(request);
        await Within(pending);
        Assert.False(ready.Task.IsCompleted);

        Assert.True(await host.RespondToConnectionRequestAsync(asked.ViewerId, true));
        Assert.True(await Within(ready));
    }

    [Fact]
    public async Task AViewersInputReachesTheHostsInputPath()
    {
        // With shared pointers on, the viewer's clicks go through the coordinator that shares the cursor.
        environment.Settings.Current.ShowSharedPointers = true;
        await HostAsync();
        var injected = LogLine<Signaling.InputSimulator>(nameof(InputEventType.KeyDown));
        var clicked = LogLine<Signaling.InputSimulator>(nameof(InputEventType.MouseDown));
        KeepCapturingUntil(clicked.Task);
        var viewer = await ViewAsync(Password);

        // Input is taken only while the host captures, here from the agent's frames; the input
        // channel may open a moment after the peer, so the viewer keeps typing until the host injects.
        await SendWhileCapturing(viewer, new InputEventDto { EventType = InputEventType.KeyDown, KeyCode = 0x41 }, injected);
        Assert.True(injected.Task.IsCompleted);
        await SendWhileCapturing(viewer, new InputEventDto { EventType = InputEventType.MouseDown, X = 0.5, Y = 0.5 }, clicked);
        Assert.True(clicked.Task.IsCompleted);
    }

    /// <summary>
    /// The agent feeds frames from before the viewer connects until <paramref name="done"/>: the host
    /// starts capturing when the viewer connects, from the agent only if its frames are fresh then.
    /// </summary>
    private void KeepCapturingUntil(Task done)
    {
        var feedUntil = DateTime.UtcNow + 2 * Patience;
        _ = Task.Run(async () =>
        {
            for (var picture = new byte[16 * 16 * 3 / 2]; !done.IsCompleted && DateTime.UtcNow < feedUntil; await Task.Delay(50))
                host.Capture?.FeedAgentI420(16, 16, picture, 0, _ => { });
        });
    }

    /// <summary>The viewer sends <paramref name="input"/> until <paramref name="done"/>, while <see cref="KeepCapturingUntil"/> feeds frames.</summary>
    private async Task SendWhileCapturing(ViewerSession viewer, InputEventDto input, TaskCompletionSource<bool> done)
    {
        for (var deadline = DateTime.UtcNow + Patience; !done.Task.IsCompleted && DateTime.UtcNow < deadline;)
        {
            viewer.WebRtc.SendInputEvent(input);
            await Task.WhenAny(done.Task, Task.Delay(100));
        }
    }

    [Fact]
    public async Task AViewersLockLocksThisDesktopWhenNoAgentIsAttached()
    {
        await HostAsync();
        // This machine has no Windows desktop: the coordinator's own lock says so.
        var locked = LogLine<HostSessionCoordinator>("No desktop to lock");
        KeepCapturingUntil(locked.Task);
        var viewer = await ViewAsync(Password);

        await SendWhileCapturing(viewer, new InputEventDto { EventType = InputEventType.LockWorkstation }, locked);
        Assert.True(locked.Task.IsCompleted);
    }

    [Fact]
    public async Task AControlMessageCrossesTheControlChannel()
    {
        await HostAsync();
        var hostSide = Signal<ControlChannel>();
        host.ControlChannelOpened += channel => hostSide.TrySetResult(channel);
        var received = Signal<ControlEnvelope>();
        await ViewAsync(Password, viewer => viewer.WebRtc.ControlChannelOpened += channel =>
            channel.ControlReceived += envelope =>
            {
                if (envelope.Kind == ControlMessageKind.ClipboardTextOffer)
                    received.TrySetResult(envelope);
            });

        var channel = await Within(hostSide);
        await channel.SendControlAsync(ControlMessageKind.ClipboardTextOffer, new { Text = "from the host" });

        Assert.Contains("from the host", (await Within(received)).PayloadJson);
    }

    [Fact]
    public async Task AViewersMonitorRequestIsRefusedWhenTheHostDoesNotAllowIt()
    {
        environment.Settings.Current.AllowViewerMonitorSwitch = false;
        await HostAsync();
        var note = Signal<DisplayInfoDto>();
        var viewer = await ViewAsync(Password, viewer => viewer.WebRtc.ControlChannelOpened += channel =>
            channel.ControlReceived += envelope =>
            {
                if (envelope.Kind == ControlMessageKind.DisplayInfo
                    && JsonSerializer.Deserialize<DisplayInfoDto>(envelope.PayloadJson!, ControlChannel.PayloadJson) is { MonitorNote: not null } info)
                    note.TrySetResult(info);
            });

        (await ControlReadyAsync(viewer)).Post(ControlMessageKind.SelectMonitor, new SelectMonitorDto { DeviceName = @"\\.\DISPLAY2" });

        var refused = await Within(note);
        Assert.False(refused.CanSwitchMonitor);
        Assert.Equal("The host does not allow viewers to switch monitors.", refused.MonitorNote);
    }

    [Fact]
    public async Task TheViewersViewportReachesTheHost()
    {
        await HostAsync();
        var heard = Signal<string>();
        environment.Logged += (_, message) =>
        {
            if (message.Contains("viewport is"))
                heard.TrySetResult(message);
        };
        var viewer = await ViewAsync(Password);

        (await ControlReadyAsync(viewer)).Post(ControlMessageKind.ViewportSize, new ViewportRequest(1280, 720, false));

        Assert.Contains("1280x720 (aspect preserved)", await Within(heard));
    }

    [Fact]
    public async Task TheHostDisconnectsAViewer()
    {
        await HostAsync();
        var connected = Signal<bool>();
        host.ViewerConnected += _ => connected.TrySetResult(true);
        var left = Signal<int>();
        host.ViewerDisconnected += count => left.TrySetResult(count);
        var ended = Signal<bool>();
        await ViewAsync(Password, viewer => viewer.Signaling.OnSessionEnded += _ => ended.TrySetResult(true));
        await Within(connected);

        host.DisconnectViewer(Assert.Single(host.GetConnectedViewers()).ViewerId);

        Assert.True(await Within(ended));
        Assert.Equal(0, await Within(left));
        Assert.Empty(host.GetConnectedViewers());
    }

    [Fact]
    public async Task AViewerIsIdentifiedSoItsKeyboardCanBeSwitchedOffAndItsKeysAreThenDropped()
    {
        await HostAsync();
        var identified = Signal<bool>();
        var dropped = Signal<bool>();
        environment.Logged += (_, message) =>
        {
            if (message.Contains("identifies as App ID " + viewerIdentity.AppId))
                identified.TrySetResult(true);
            if (message.Contains($"{InputEventType.KeyDown} from viewer") && message.Contains($"refused ({AgentPipeClient.TaskStage.Value5})"))
                dropped.TrySetResult(true);
        };
        // Input is taken only while the host captures, here from the agent's frames, fed from the start.
        KeepCapturingUntil(dropped.Task);
        var viewer = await ViewAsync(Password);
        await Within(identified);

        Assert.True(host.TrySetViewerInput(Assert.Single(host.GetConnectedViewers()).ViewerId, "keyboard", false, out var error));
        Assert.Null(error);
        await SendWhileCapturing(viewer, new InputEventDto { EventType = InputEventType.KeyDown, KeyCode = 0x41 }, dropped);
        Assert.True(dropped.Task.IsCompleted);
    }

    [Fact]
    public async Task TheHostsFirstMacAddressReachesTheViewersRecentHostsEntry()
    {
        environment.Settings.Current.AllowWakeOnLan = true;
        await HostAsync();
        await ViewAsync(Password);

        string? stored = null;
        for (var deadline = DateTime.UtcNow + Patience; stored is null && DateTime.UtcNow < deadline; await Task.Delay(50))
            stored = RecentHostsStore.Load().FirstOrDefault(h => h.Id == appId)?.MacAddress;
        Assert.Equal(NetworkAdapters.GetLocalMacAddresses()[0], stored);
    }
}
