using AgentPipeClient;
using VeldeVia.Shared.Models;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Decides whether a viewer's input event may be injected on the host. The answer is
/// <see cref="TaskStage.Value0"/> when it may, otherwise the first rule that refused it:
/// Value1 not capturing, Value2/Value3 mouse/keyboard off for the session, Value4/Value5
/// mouse/keyboard not granted to this viewer, Value6 the host app's own window and Value7 the
/// viewer panel when remote control of them is not allowed.
/// </summary>
internal static class InputRules
{
    /// <param name="Target">What the input lands on: Value0 the desktop, Value1 the host app's
    /// window, Value2 the viewer panel.</param>
    internal readonly record struct InputContext(
        bool IsCapturing,
        bool SessionMouseEnabled,
        bool SessionKeyboardEnabled,
        bool ViewerMouseGranted,
        bool ViewerKeyboardGranted,
        bool AllowRemoteAppControl,
        bool AllowRemoteViewerPanelControl,
        TaskKind Target);

    public static TaskStage Evaluate(InputEventType type, in InputContext context)
    {
        if (!context.IsCapturing)
            return TaskStage.Value1;
        bool keyboard = IsKeyboard(type);
        // Host commands (lock, resolution, restart, shutdown) take both kinds of control.
        bool mouse = !keyboard || IsCommand(type);
        keyboard |= IsCommand(type);
        if (mouse && !context.SessionMouseEnabled)
            return TaskStage.Value2;
        if (keyboard && !context.SessionKeyboardEnabled)
            return TaskStage.Value3;
        if (mouse && !context.ViewerMouseGranted)
            return TaskStage.Value4;
        if (keyboard && !context.ViewerKeyboardGranted)
            return TaskStage.Value5;
        if (context.Target == TaskKind.Value1 && !context.AllowRemoteAppControl)
            return TaskStage.Value6;
        if (context.Target == TaskKind.Value2 && !context.AllowRemoteViewerPanelControl)
            return TaskStage.Value7;
        return TaskStage.Value0;
    }

    private static bool IsKeyboard(InputEventType type)
        => type is InputEventType.KeyDown or InputEventType.KeyUp or InputEventType.TextInput;

    private static bool IsCommand(InputEventType type)
        => type is InputEventType.LockWorkstation or InputEventType.SetResolution
            or InputEventType.RebootHost or InputEventType.ShutdownHost;
}
