namespace VeldeVia.Engine.Sessions
{
    /// <summary>Outcome of the service-driven update check, with a human-readable reason.</summary>
    public readonly record struct ServiceUpdateDecision(ServiceUpdateAction Action, string Reason, bool UnderLockedSession = false);
}
