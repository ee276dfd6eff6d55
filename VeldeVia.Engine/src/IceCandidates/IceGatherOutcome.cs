namespace IceCandidates;

/// <summary>Whether ICE gathering got the relay that a configured TURN server should give.</summary>
internal enum IceGatherOutcome
{
    Ready,
    Missing,
    NotConfigured,
}
