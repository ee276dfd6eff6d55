/*
 * Plain state enums plus one bit-flag enum, with no behaviour.
 */
using System;

namespace Diagnostics;

internal enum ChannelKind
{
    Value0 = 0,
    Value1 = 1
}

internal enum ChannelState
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}

internal enum ChannelRole
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}

/// <summary>
/// Value0 means no bits are set; each other value is a single bit, so combinations such as Value2 |
/// Value4 = 10 stay distinct.
/// </summary>
[Flags]
internal enum ChannelFlags
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 4,
    Value4 = 8,
    Value5 = 16
}

internal enum ChannelPhase
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}
