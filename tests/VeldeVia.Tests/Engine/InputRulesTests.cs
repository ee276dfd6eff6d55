using AgentPipeClient;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Models;

namespace VeldeVia.Tests.Engine;

public class InputRulesTests
{
    [Fact]
    public void ViewerGrantedOnlyTheMouseCannotType()
    {
        var context = new InputRules.InputContext(true, true, true, true, false, true, true, TaskKind.Value0);

        Assert.Equal(TaskStage.Value0, InputRules.Evaluate(InputEventType.MouseMove, in context));
        Assert.Equal(TaskStage.Value5, InputRules.Evaluate(InputEventType.KeyDown, in context));
    }
}
