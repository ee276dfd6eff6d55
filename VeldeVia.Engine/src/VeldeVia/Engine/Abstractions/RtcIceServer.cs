/*
 * One ICE server entry whose settings are fixed at initialization; Urls defaults to an empty list,
 * never null.
 */
using System.Collections.Generic;

namespace VeldeVia.Engine.Abstractions;

public sealed class RtcIceServer
{
    public List<string> Urls { get; init; } = new();

    public string? Username { get; init; }

    public string? Credential { get; init; }
}
