// Stands in for WiX (WixToolset.BootstrapperApplicationApi): the enums, commands and event
// arguments that the setup program uses, and only those.
namespace WixToolset.BootstrapperApplicationApi;

public enum LaunchAction { Unknown, Uninstall, Install, Modify, Repair }

public enum Display { Unknown, None, Passive, Full }

public enum LogLevel { None, Standard, Verbose, Debug, Error }

public enum PackageState { Unknown, Absent, Present }

/// <summary>Which files an MSI package overwrites: missing ones, older ones, or all.</summary>
public enum BOOTSTRAPPER_MSI_FILE_VERSIONING { Missing, Older, All }

/// <summary>How the bundle was started.</summary>
public interface IBootstrapperCommand
{
    LaunchAction Action { get; }

    Display Display { get; }

    IMbaCommand ParseCommandLine();
}

/// <summary>The command line's <c>Name=Value</c> pairs.</summary>
public interface IMbaCommand
{
    IReadOnlyDictionary<string, string> Variables { get; }
}

public sealed class CreateEventArgs(IEngine engine, IBootstrapperCommand command) : EventArgs
{
    public IEngine Engine { get; } = engine;

    public IBootstrapperCommand Command { get; } = command;
}

public abstract class StatusEventArgs(int status) : EventArgs
{
    /// <summary>An HRESULT: negative on failure.</summary>
    public int Status { get; } = status;
}

public sealed class DetectCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class PlanCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class ExecuteCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class ApplyCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class CacheBeginEventArgs : EventArgs;

public abstract class PackageEventArgs(string packageId) : EventArgs
{
    public string PackageId { get; } = packageId;
}

public sealed class DetectPackageCompleteEventArgs(string packageId, PackageState state) : PackageEventArgs(packageId)
{
    public PackageState State { get; } = state;
}

public sealed class PlanMsiPackageEventArgs(string packageId) : PackageEventArgs(packageId)
{
    public BOOTSTRAPPER_MSI_FILE_VERSIONING FileVersioning { get; set; } = BOOTSTRAPPER_MSI_FILE_VERSIONING.Older;
}

public sealed class ExecutePackageBeginEventArgs(string packageId) : PackageEventArgs(packageId);

public sealed class ExecuteProgressEventArgs(string packageId, int progressPercentage) : PackageEventArgs(packageId)
{
    public int ProgressPercentage { get; } = progressPercentage;
}

public sealed class ExecutePackageCompleteEventArgs(string packageId, int status) : PackageEventArgs(packageId)
{
    public int Status { get; } = status;
}
