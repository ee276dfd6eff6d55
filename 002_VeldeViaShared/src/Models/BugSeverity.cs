namespace VeldeVia.Shared.Models;

/// <summary>
/// Explicit values run upward from Low, so a larger number means more severe.
/// </summary>
public enum BugSeverity
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3
}
