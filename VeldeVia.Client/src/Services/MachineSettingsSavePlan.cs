namespace VeldeVia.Client.Services;

/// <summary>The machine-wide values on the Settings page: as loaded, or as about to be saved.</summary>
public readonly record struct MachineSettingsSnapshot(
    bool AllowUnattended, bool AllowInputWhenSignedOut, bool AllowWakeOnLan, string WakeAllowList);

/// <summary>
/// What a Save must hand to the service: only what changed, so that an untouched value keeps
/// following the service's default and an unchanged page asks for no elevation.
/// </summary>
public readonly record struct MachineSettingsSavePlan(
    bool UnattendedChanged, bool InputChanged, bool PasswordChanged, bool WakeOnLanChanged)
{
    public bool Any => UnattendedChanged || InputChanged || PasswordChanged || WakeOnLanChanged;

    /// <summary>
    /// Compares the values the page loaded with the ones being saved. The allow-list is compared
    /// as typed, as the page's own unsaved-change check does.
    /// </summary>
    public static MachineSettingsSavePlan Compute(MachineSettingsSnapshot before, MachineSettingsSnapshot after,
        bool passwordChanged) => new(
        before.AllowUnattended != after.AllowUnattended,
        before.AllowInputWhenSignedOut != after.AllowInputWhenSignedOut,
        passwordChanged,
        before.AllowWakeOnLan != after.AllowWakeOnLan || before.WakeAllowList != after.WakeAllowList);
}
