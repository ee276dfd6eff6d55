using System.Reflection;

namespace VeldeVia.Shared.Helpers;

/// <summary>
/// The running program's version as the product shows and reports it (e.g. <c>3.9.14</c>): the
/// informational version of the program that was started, without any "+build" suffix.
/// </summary>
public static class AppVersion
{
    public static string Current { get; } = Read();

    private static string Read()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // "3.9.14+abc123" keeps "3.9.14": the source-revision suffix is not part of the version.
            return informational.Split('+')[0].Trim();
        }

        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
