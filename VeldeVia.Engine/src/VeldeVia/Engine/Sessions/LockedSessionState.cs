namespace VeldeVia.Engine.Sessions
{
    /// <summary>Snapshot of the signed-in session's lock state used by the update policy.</summary>
    public readonly record struct LockedSessionState(
        bool Enabled,
        double LockedMinutes,
        double RequiredMinutes,
        bool BelowMinimum,
        bool ClientRunning,
        bool ClientReportedIdle);
}
