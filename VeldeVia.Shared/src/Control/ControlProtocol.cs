using System.Text;
using System.Text.Json;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Shared.Control;

/// <summary>
/// The service's control pipe: newline-delimited JSON lines, one <see cref="ControlRequest"/> out
/// and <see cref="ControlResponse"/> (or subscription) lines back.
/// </summary>
public static class ControlProtocol
{
    public const string PipeName = "VeldeViaControl";

    /// <summary>Plain System.Text.Json; the enums that travel by name say so themselves.</summary>
    public static readonly JsonSerializerOptions Json = new();

    // The settings a SetSetting request may change; the rest need the elevated helper.
    private static readonly HashSet<string> PipeWritableSettings = new(StringComparer.Ordinal)
    {
        "AllowInputWhenSignedOut",
        "ShowSharedPointers",
        "AllowViewerRecording",
        "AllowRemoteKeyboardInput",
        "AllowRemoteMouseInput",
        "AllowRemoteAppControl",
        "AllowRemoteViewerPanelControl",
        "AllowViewerMonitorSwitch",
        "AutoInstallUpdates",
    };

    public static bool IsPipeWritable(string? name) => name is not null && PipeWritableSettings.Contains(name);

    /// <summary>
    /// Takes the first complete line out of <paramref name="buffer"/>'s first
    /// <paramref name="length"/> bytes, moving what follows it to the front and lowering
    /// <paramref name="length"/>. False while no newline has arrived.
    /// </summary>
    public static bool TryTakeLine(byte[] buffer, ref int length, out string line)
    {
        var newline = Array.IndexOf(buffer, (byte)'\n', 0, length);
        if (newline < 0)
        {
            line = string.Empty;
            return false;
        }

        line = Encoding.UTF8.GetString(buffer, 0, newline).TrimEnd('\r');
        var rest = length - newline - 1;
        Buffer.BlockCopy(buffer, newline + 1, buffer, 0, rest);
        length = rest;
        return true;
    }
}

/// <summary>Why a control-pipe request got no answer.</summary>
public enum ControlPipeFailure
{
    None,
    Unknown,
    /// <summary>No pipe by that name: the service is not running.</summary>
    NoPipe,
    /// <summary>The pipe exists but accepted no connection in time.</summary>
    Unreachable,
    /// <summary>The connection opened but closed before an answer.</summary>
    ConnectionLost,
}

public static class ControlPipeFailures
{
    /// <summary>A sentence for the person, ending in a full stop.</summary>
    public static string Describe(ControlPipeFailure failure) => failure switch
    {
        ControlPipeFailure.NoPipe => "The VeldeVia service is not running.",
        ControlPipeFailure.Unreachable => "The VeldeVia service is running but is not accepting requests.",
        ControlPipeFailure.ConnectionLost => "The VeldeVia service closed the connection before answering.",
        _ => "The VeldeVia service could not be reached.",
    };

    /// <summary>Whether the service's control pipe exists at all, listening or not.</summary>
    public static bool PipeNameExists() => OperatingSystem.IsWindows()
        ? File.Exists(@"\\.\pipe\" + ControlProtocol.PipeName)
        : File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ControlProtocol.PipeName));
}

/// <summary>What a given service build understands of the control protocol.</summary>
public static class ControlCapabilities
{
    /// <summary>
    /// Per-viewer input switches (<see cref="PerViewerInputName"/>) need a service at least as new
    /// as this build; an unknown version is taken as older.
    /// </summary>
    public static bool SupportsPerViewerInput(string? serviceVersion) =>
        Version.TryParse(serviceVersion?.Split('+', '-')[0], out var service)
        && Version.TryParse(AppVersion.Current.Split('+', '-')[0], out var own)
        && service >= own;

    /// <summary>The SetSessionInput name that switches <paramref name="which"/> for one viewer only.</summary>
    public static string PerViewerInputName(string which, string viewerId) => which + ":" + viewerId;
}
