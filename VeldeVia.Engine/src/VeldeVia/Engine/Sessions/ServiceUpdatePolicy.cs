/*
 * Chooses between Wait and Install for a pending update through ordered checks, where the first
 * that matches returns, each with a reason string. Settings and availability come first, then
 * installer and console-session state. Last comes either the signed-in rules in DecideSignedIn or
 * a viewer check for an empty console. Only the final locked-session path in DecideSignedIn sets
 * UnderLockedSession to true.
 */
namespace VeldeVia.Engine.Sessions
{
    /// <summary>
    /// Decides whether the background service may install a pending update right now.
    /// </summary>
    public static class ServiceUpdatePolicy
    {
        /// <summary>
        /// With locked left at its default of null, a signed-in user always leads to the plain
        /// signed-in wait.
        /// </summary>
        public static ServiceUpdateDecision Decide(
            bool autoInstallEnabled,
            bool serverConfigured,
            bool updateAvailable,
            bool installAlreadyLaunched,
            bool windowsInstallerBusy,
            bool consoleSessionKnown,
            bool userSignedIn,
            bool viewersConnected,
            LockedSessionState? locked = default,
            bool userAllowsAutoInstall = true,
            bool belowMinimum = false)
        {
            if (!autoInstallEnabled)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "service-driven auto-install is turned off (Update:ServiceAutoInstall=false)", false);
            }
            if (!serverConfigured)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "no server address is configured, so there is nowhere to fetch an update from", false);
            }
            // A launched installer is checked before availability, so this reason is reported even
            // when updateAvailable is false.
            if (installAlreadyLaunched)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "an update installer has already been launched by this service — it is about to be replaced", false);
            }
            if (!updateAvailable)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "this machine is already running the latest published build", false);
            }
            // A machine below the minimum version overrides the user's opt-out, so belowMinimum
            // true with userAllowsAutoInstall false continues to the checks below.
            if (!userAllowsAutoInstall && !belowMinimum)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "automatic installs are turned off in Settings on this computer; the app offers the update and installs it when somebody chooses to", false);
            }
            // Checked before the session rules, so a busy Windows Installer holds every path,
            // including the locked-session install.
            if (windowsInstallerBusy)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "another Windows Installer transaction is already running on this machine; a second install does not queue, it fails with 1618 and rolls back", false);
            }
            if (!consoleSessionKnown)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "the console session state is momentarily unknown; holding rather than acting on a transient", false);
            }
            if (userSignedIn)
            {
                return DecideSignedIn(viewersConnected, locked);
            }
            // Reached only with nobody signed in; a connected viewer is then the last thing that
            // can hold the install.
            if (viewersConnected)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "a viewer is connected right now; installing would end the session, so it is deferred until nobody is watching", false);
            }
            return new ServiceUpdateDecision(ServiceUpdateAction.Install, "nobody is signed in and no viewer is connected — installing the update silently as SYSTEM (no UAC prompt)", false);
        }

        private static ServiceUpdateDecision DecideSignedIn(bool viewersConnected, LockedSessionState? locked)
        {
            // A null snapshot or one with Enabled false means the service does not install while a
            // user is signed in.
            if (locked is not LockedSessionState state || !state.Enabled)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "a user is signed in — their client installs updates with a visible prompt, so the service does not install underneath them", false);
            }
            // A negative LockedMinutes is treated as a session that is not locked.
            if (state.LockedMinutes < 0d)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "a user is signed in and the session is not locked — their client installs updates with a visible prompt, so the service does not install underneath them", false);
            }
            // Example: locked 5 min with 15 required waits, unless the snapshot's BelowMinimum is
            // set, which skips the lock-time requirement while every later check still applies.
            if (state.LockedMinutes < state.RequiredMinutes && !state.BelowMinimum)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, $"the signed-in session has been locked {state.LockedMinutes:0} min; the service installs under a locked session after {state.RequiredMinutes:0} min", false);
            }
            // An open client blocks the install until it reports idle; a client that is not
            // running passes whatever ClientReportedIdle says.
            if (state.ClientRunning && !state.ClientReportedIdle)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "the session is locked, but the user's VeldeVia app is open and has not reported since the lock that it is not viewing another computer; the installer would close it", false);
            }
            if (viewersConnected)
            {
                return new ServiceUpdateDecision(ServiceUpdateAction.Wait, "a viewer is connected right now; installing would end the session, so it is deferred until nobody is watching", false);
            }
            // The below-minimum wording is used only when the lock time is still short of
            // RequiredMinutes, the one case that can get here only through BelowMinimum.
            string reason = state.BelowMinimum && state.LockedMinutes < state.RequiredMinutes
                ? $"the session is locked ({state.LockedMinutes:0} min) and this machine is below the server's minimum version, no viewer is connected and the app is not viewing — installing silently as SYSTEM"
                : $"the session has been locked {state.LockedMinutes:0} min, no viewer is connected and the app is not viewing — installing silently as SYSTEM";
            return new ServiceUpdateDecision(ServiceUpdateAction.Install, reason, true);
        }
    }
}
