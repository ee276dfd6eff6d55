/*
 * Six enums of plain sequential values with no behaviour; only the numbers carry meaning, so
 * renumbering changes what any cast or comparison sees.
 */
namespace Activity;

internal enum ProbeState
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}

internal enum ProbeKind
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3
}

internal enum ProbeMode
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3
}

internal enum ProbeLevel
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3
}

internal enum ProbeScope
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3
}

internal enum ProbeSource
{
    Value0 = 0,
    Value1 = 1
}
