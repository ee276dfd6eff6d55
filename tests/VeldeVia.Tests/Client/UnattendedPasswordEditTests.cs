using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class UnattendedPasswordEditTests
{
    [Fact]
    public void ADifferentConfirmationIsRefused()
    {
        var edit = UnattendedPasswordEdit.Evaluate(false, "secret1", "secret2", hasExistingPassword: false, machinePasswordIsSet: false);

        Assert.False(edit.Valid);
        Assert.NotNull(edit.Error);
    }

    [Fact]
    public void RemovingWhileTypingANewPasswordIsRefused()
    {
        var edit = UnattendedPasswordEdit.Evaluate(true, "secret1", "secret1", hasExistingPassword: true, machinePasswordIsSet: true);

        Assert.False(edit.Valid);
    }

    [Fact]
    public void RemovalClearsThePasswordAndReachesAMachineCopyThisAccountDidNotSet()
    {
        var edit = UnattendedPasswordEdit.Evaluate(true, "", "", hasExistingPassword: false, machinePasswordIsSet: true);

        Assert.Equal(new UnattendedPasswordEdit(true, null, true, null), edit);
    }

    [Fact]
    public void EmptyFieldsLeaveTheSavedPasswordAsItIs()
    {
        var edit = UnattendedPasswordEdit.Evaluate(false, "", "", hasExistingPassword: true, machinePasswordIsSet: true);

        Assert.True(edit.Valid);
        Assert.False(edit.Changed);
    }

    [Fact]
    public void AConfirmedPasswordBecomesTheNewValue()
    {
        var edit = UnattendedPasswordEdit.Evaluate(false, "secret1", "secret1", hasExistingPassword: true, machinePasswordIsSet: false);

        Assert.Equal(new UnattendedPasswordEdit(true, null, true, "secret1"), edit);
    }
}
