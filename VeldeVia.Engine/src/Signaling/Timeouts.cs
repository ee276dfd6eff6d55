namespace Signaling;

/// <summary>How long the signaling client waits for the hub.</summary>
internal static class Timeouts
{
    /// <summary>A re-join that has no answer within this is given up and its connection recycled.</summary>
    public static readonly TimeSpan ReconnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How long stopping a hub connection may take.</summary>
    public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);
}

/// <summary>The longest a viewer keeps trying to re-join a session whose host went away.</summary>
internal static class RecoveryCeiling
{
    public const long CeilingMs = 30L * 60 * 1000;

    /// <summary>True while less than the ceiling has passed since <paramref name="startTicks"/>.</summary>
    public static bool Within(long startTicks, long nowTicks) => nowTicks - startTicks < CeilingMs;
}
