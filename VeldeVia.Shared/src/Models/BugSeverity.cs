namespace VeldeVia.Shared.Models;

/// <summary>
/// Explicit values run upward from Info, so a larger number means more severe.
/// </summary>
public enum BugSeverity
{
    Info = -1,
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3
}
