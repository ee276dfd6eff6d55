/*
 * User-facing notice texts kept as compile-time constants, covering a window that remote input
 * can't reach and a secure desktop that can't be shown.
 */
namespace VeldeVia.Engine.Sessions;

public static class UserAgentNotices
{
/// <summary>
/// These values are const, so other assemblies copy the text at compile time and keep the old text
/// until they are rebuilt.
/// </summary>
public const string AdminWindowBlocked =
"This window is running as administrator on the remote computer, so your mouse and keyboard can't control it. The person there can use it, or enable full control in VeldeVia to allow it - that needs administrator approval on their computer, not yours.";
public const string AdminWindowGone = "";
public const string SecureDesktopHidden =
"The remote computer is showing a Windows administrator prompt or the lock screen. VeldeVia can't show or control it there until the VeldeVia service is installed on that computer - the person there can accept or cancel the prompt to carry on.";
public const string SecureDesktopGone = "The remote desktop is visible again.";
}
