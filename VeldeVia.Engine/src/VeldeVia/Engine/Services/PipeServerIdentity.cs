using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using VeldeVia.Shared.Helpers;

namespace VeldeVia.Engine.Services;

/// <summary>
/// Checks, before anything is read or written, that a connected pipe is served by the product's
/// service process and not by another program that took the name first.
/// </summary>
internal static class PipeServerIdentity
{
    /// <summary>
    /// Throws <see cref="UnauthorizedAccessException"/> (after <paramref name="logError"/>) when the
    /// server of <paramref name="pipe"/> is not <c>VeldeVia.Service</c> running in the service session
    /// (session 0) or, for a <paramref name="userPipe"/>, in this process's own session. Off Windows
    /// a pipe is a file in the user's own temp folder, and there is nothing to check.
    /// </summary>
    public static void EnsureTrusted(NamedPipeClientStream pipe, string pipeName, Action<string> logError, bool userPipe = false)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        string? refusal;
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverPid))
        {
            refusal = $"Could not tell which process serves the pipe {pipeName} (error {Marshal.GetLastWin32Error()}).";
        }
        else
        {
            using var server = Process.GetProcessById((int)serverPid);
            var expectedSession = userPipe ? Process.GetCurrentProcess().SessionId : 0;
            refusal = !ProductBinaries.AllServiceProcesses.Contains(server.ProcessName, StringComparer.OrdinalIgnoreCase)
                ? $"The pipe {pipeName} is served by {server.ProcessName} (pid {serverPid}), not by the VeldeVia service."
                : server.SessionId != expectedSession
                    ? $"The pipe {pipeName} is served from session {server.SessionId}; session {expectedSession} was expected."
                    : null;
        }

        if (refusal is not null)
        {
            logError(refusal);
            throw new UnauthorizedAccessException(refusal);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);
}
