namespace VeldeVia.Client.Services;

/// <summary>
/// The outcome of the unattended-password fields on the Settings page: whether they may be
/// saved (else <see cref="Error"/> says why), whether the password changes, and to what.
/// </summary>
public readonly record struct UnattendedPasswordEdit(bool Valid, string? Error, bool Changed, string? NewValue)
{
    public static UnattendedPasswordEdit Evaluate(bool removeRequested, string enteredPassword, string confirmation,
        bool hasExistingPassword, bool machinePasswordIsSet)
    {
        var typed = enteredPassword.Length > 0 || confirmation.Length > 0;
        if (removeRequested)
        {
            if (typed)
                return Invalid("Either enter a new password or remove the current one, not both.");
            // Removal must reach the computer's copy too, even one this account did not set.
            return new UnattendedPasswordEdit(true, null, hasExistingPassword || machinePasswordIsSet, null);
        }
        if (!typed)
            return new UnattendedPasswordEdit(true, null, false, null);
        if (enteredPassword != confirmation)
            return Invalid("The two passwords do not match.");
        return new UnattendedPasswordEdit(true, null, true, enteredPassword);
    }

    private static UnattendedPasswordEdit Invalid(string error) => new(false, error, false, null);
}
