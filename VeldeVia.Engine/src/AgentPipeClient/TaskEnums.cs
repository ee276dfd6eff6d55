/*
 * Six enums of consecutive values starting at zero, with no behaviour; any code that casts or
 * compares them depends on these exact numbers.
 */
namespace AgentPipeClient;

internal enum TaskKind
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}

/// <summary>
/// TaskStage has eight values, 0 through 7.
/// </summary>
internal enum TaskStage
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

internal enum TaskPriority
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}

internal enum TaskStatus
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3
}

internal enum TaskResult
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2
}

internal enum TaskTrigger
{
    Value0 = 0,
    Value1 = 1,
    Value2 = 2,
    Value3 = 3,
    Value4 = 4
}
