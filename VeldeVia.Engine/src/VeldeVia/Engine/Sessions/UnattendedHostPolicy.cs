/*
 * Maps service settings to Host, Idle or StandDown. It stands down when neither unattended access
 * nor a user request is on, and idles without a server or a known console session. It hosts only
 * when unattended access has a password set or a signed-in user asked for hosting.
 */
namespace VeldeVia.Engine.Sessions
{
    /// <summary>
    /// Decides whether the service should host unattended access, idle, or stand down.
    /// </summary>
    public static class UnattendedHostPolicy
    {
        public static UnattendedHostAction Decide(
            bool allowUnattendedAccess,
            bool serverConfigured,
            bool consoleSessionKnown,
            bool userSignedIn,
            bool unattendedPasswordSet = true,
            bool userRequestedHosting = false)
        {
            if (!allowUnattendedAccess && !userRequestedHosting)
            {
                return UnattendedHostAction.StandDown;
            }
            if (!serverConfigured)
            {
                return UnattendedHostAction.Idle;
            }
            if (!consoleSessionKnown)
            {
                return UnattendedHostAction.Idle;
            }
            // Example: unattended access allowed without a password and no user request gives
            // StandDown.
            bool unattendedReady = allowUnattendedAccess & unattendedPasswordSet;
            bool userHosting = userRequestedHosting & userSignedIn;
            if (!(unattendedReady | userHosting))
            {
                return UnattendedHostAction.StandDown;
            }
            return UnattendedHostAction.Host;
        }
    }
}
