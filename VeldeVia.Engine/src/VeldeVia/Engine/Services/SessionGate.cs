namespace VeldeVia.Engine.Services;

/// <summary>A per-viewer session's lock object for work that must not run twice at once.</summary>
internal sealed class SessionGate
{
}
