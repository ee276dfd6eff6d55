namespace VeldeVia.Client.Services;

/// <summary>Who an update install would interrupt: installing restarts the service and this app.</summary>
public enum UpdateInterruption
{
    None,
    /// <summary>A session the person started here is open, with nobody connected.</summary>
    OwnSessionIdle,
    /// <summary>The service holds an unattended registration, with nobody connected.</summary>
    UnattendedIdle,
    ViewersWatching,
}

public sealed record UpdateInterruptionResult(UpdateInterruption Kind, int Viewers);

public static class UpdateInterruptionPolicy
{
    /// <summary>
    /// Connected viewers outrank everything; then a session the person started (in this app, or in the
    /// service); then the service hosting on after sign-out (unattended).
    /// </summary>
    public static UpdateInterruptionResult Decide(bool hostedByService, int serviceViewerCount,
        bool serviceHostAfterSignOut, bool hostedByClient, int clientViewerCount)
    {
        var viewers = (hostedByService ? Math.Max(serviceViewerCount, 0) : 0)
                      + (hostedByClient ? Math.Max(clientViewerCount, 0) : 0);
        if (viewers > 0)
            return new(UpdateInterruption.ViewersWatching, viewers);
        if (hostedByClient || (hostedByService && !serviceHostAfterSignOut))
            return new(UpdateInterruption.OwnSessionIdle, 0);
        return new(hostedByService ? UpdateInterruption.UnattendedIdle : UpdateInterruption.None, 0);
    }
}
