/*
 * Immutable positional record describing one network adapter: names, link-type flags, gateway
 * presence and address strings.
 */
using System.Collections.Generic;

namespace IceCandidates
{
    internal sealed record AdapterInfo(
        string Name,
        string Description,
        bool IsWired,
        bool IsWireless,
        bool IsVirtualLike,
        bool HasGateway,
        IReadOnlyList<string> Addresses
    );
}
