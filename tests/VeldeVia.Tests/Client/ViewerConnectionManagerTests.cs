using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using VeldeVia.Client.Sessions;
using VeldeVia.Engine.Abstractions;

namespace VeldeVia.Tests.Client;

public class ViewerConnectionManagerTests
{
    /// <summary>Records the calls made on an engine interface; DisposeAsync waits for <see cref="Release"/>.</summary>
    public class Recorder : DispatchProxy
    {
        public List<string> Calls { get; } = new();
        public Dictionary<string, Delegate> Handlers { get; } = new();
        public TaskCompletionSource Release { get; } = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            lock (Calls) Calls.Add(method!.Name);
            if (method.Name.StartsWith("add_")) Handlers[method.Name[4..]] = (Delegate)args![0]!;
            if (method.ReturnType == typeof(Task)) return Task.CompletedTask;
            return method.ReturnType == typeof(ValueTask) ? new ValueTask(Release.Task) : null;
        }
    }

    private static (ViewerConnection Connection, Recorder Signaling, Recorder WebRtc) Connect(string hostId, bool closesAtOnce = true)
    {
        var signaling = DispatchProxy.Create<ISignalingClient, Recorder>();
        var webRtc = DispatchProxy.Create<IWebRtcViewerService, Recorder>();
        var (s, w) = ((Recorder)(object)signaling, (Recorder)(object)webRtc);
        if (closesAtOnce) { s.Release.SetResult(); w.Release.SetResult(); }
        return (new ViewerConnection(signaling, webRtc, hostId, new()), s, w);
    }

    [Fact]
    public async Task TheCountFollowsAddsAndRemovalsAndIsAnnouncedEachTime()
    {
        var manager = new ViewerConnectionManager(NullLogger.Instance);
        var counts = new List<int>();
        manager.ActiveCountChanged += counts.Add;
        var a = Connect("host-a").Connection;
        var b = Connect("host-b").Connection;

        manager.Track(a);
        manager.Track(b);
        await manager.RemoveAsync(a);
        await manager.RemoveAsync(a);

        Assert.Equal(new[] { 1, 2, 1 }, counts);
        Assert.Equal(1, manager.Count);
        Assert.Same(b, Assert.Single(manager.Connections));
    }

    [Fact]
    public async Task RemovingASessionClosesItsMediaThenItsSignalingOnce()
    {
        var manager = new ViewerConnectionManager(NullLogger.Instance);
        var (connection, signaling, webRtc) = Connect("host-a");
        manager.Track(connection);

        await manager.RemoveAsync(connection);
        await manager.RemoveAsync(connection);

        Assert.Single(webRtc.Calls, "DisposeAsync");
        Assert.Single(signaling.Calls, "DisposeAsync");
        Assert.Contains("remove_OnSessionReady", signaling.Calls);
    }

    [Fact]
    public async Task ANewConnectWaitsOnlyForTheSameHostsCleanup()
    {
        var manager = new ViewerConnectionManager(NullLogger.Instance);
        var (slow, _, slowMedia) = Connect("Host-A", closesAtOnce: false);
        manager.Track(slow);
        _ = manager.RemoveAsync(slow);

        Assert.True(manager.WaitForPendingCleanupsAsync("host-b").IsCompleted);
        var sameHost = manager.WaitForPendingCleanupsAsync("host-a");
        Assert.False(sameHost.IsCompleted);

        slowMedia.Release.SetResult();
        ((Recorder)(object)slow.Signaling).Release.SetResult();
        await sameHost.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void TheHostsSessionReadyStartsThePeerItBuilt()
    {
        var (_, signaling, webRtc) = Connect("host-a");

        ((Action)signaling.Handlers["OnSessionReady"])();

        Assert.Equal(new[] { "InitializeAsync", "StartConnection" }, webRtc.Calls.Where(call => !call.StartsWith("add_")));
    }
}
