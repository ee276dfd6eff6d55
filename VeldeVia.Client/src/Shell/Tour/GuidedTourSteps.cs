using System.Collections.Generic;

namespace VeldeVia.Client.Shell.Tour;

/// <summary>One stop of the guided tour: the element it points at (a key of the window's target map) and what it says.</summary>
public sealed record GuidedTourStep(string Target, string Title, string Body);

/// <summary>The guided tour of the main window, in order.</summary>
public static class GuidedTourSteps
{
    public static IReadOnlyList<GuidedTourStep> Steps { get; } =
    [
        new("hostCard", "Your computer", "This is your App ID and password. Give both to someone you trust and they can see your screen."),
        new("hostStart", "Start sharing", "Start hosting when you are ready. Nobody can connect until you do."),
        new("connectCard", "Reach another computer", "Type the App ID or session code of the computer you want to see, and its password."),
        new("viewerConnect", "Connect", "Connect opens the other screen in its own window."),
        new("quickConnect", "Recent computers", "Computers you connected to before wait here, one click away."),
        new("wake", "Wake a computer", "A computer that is asleep can be woken from here, if it allows it."),
        new("quickConnectManage", "Manage the list", "Rename, forget or remove saved computers."),
        new("connectedViewers", "Who is watching", "Everyone connected to your screen is listed here. You can disconnect them at any time."),
        new("connectedHosts", "What you are watching", "The computers you are connected to."),
        new("security", "Security", "What viewers may do on this computer."),
        new("savedHosts", "Saved computers", "All the computers you saved, with their status."),
        new("settings", "Settings", "Startup, permissions, unattended access, clipboard and recording."),
        new("version", "Version", "The version you run, and whether an update is waiting."),
        new("help", "Help", "This tour, the FAQ and the blog are here whenever you need them."),
    ];
}
