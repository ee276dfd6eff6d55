/*
 * Stream-related enums with no behaviour: one bit-flag set and seven sequential value sets, whose
 * numbers are all that any cast or comparison sees.
 */
using System;

namespace IceCandidates;

/// <summary>
/// Value0 means no bits are set; the others are single bits 1, 2, 4 and 8, so any combination is
/// unique, for example Value2 | Value4 = 10.
/// </summary>
[Flags]
internal enum CaptureFlags
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 4,
    Value4 = 8
}

internal enum StreamMode
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3
}

internal enum StreamState
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}

internal enum StreamKind
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3
}

internal enum StreamPhase
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}

/// <summary>
/// StreamStage has eight consecutive values, 0 through 7.
/// </summary>
internal enum StreamStage
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3,
    Value4 = 4,
    Value5 = 5,
    Value6 = 6,
    Value7 = 7
}

internal enum StreamReason
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3
}

internal enum StreamOutcome
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3,
    Value4 = 4
}
