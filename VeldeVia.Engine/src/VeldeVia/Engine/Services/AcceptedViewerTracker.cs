using Activity;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Host side: the viewers accepted in this session, so a viewer that resumes its slot is not
/// asked for approval a second time.
/// </summary>
internal sealed class AcceptedViewerTracker
{
    private readonly HashSet<string> accepted = new(StringComparer.Ordinal);

    public void Add(string viewerKey)
    {
        lock (accepted)
            accepted.Add(viewerKey);
    }

    public bool IsAccepted(string viewerId)
    {
        lock (accepted)
            return accepted.Contains(viewerId);
    }

    /// <summary>Whether the viewer behind <paramref name="viewerId"/>, a resumed connection's id included, was accepted.</summary>
    public bool Contains(string viewerId, JoinTracker tracker) => IsAccepted(tracker.ResolveAlias(viewerId));

    public void Forget(string viewerId)
    {
        lock (accepted)
            accepted.Remove(viewerId);
    }
}
