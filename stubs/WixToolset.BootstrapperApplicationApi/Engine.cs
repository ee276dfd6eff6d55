// Stands in for WiX's Burn engine. It hosts the bootstrapper application and answers detect,
// plan and apply for the bundle's one MSI package by raising the events a real engine raises,
// in their order, with progress. It keeps the variables in memory and writes the bundle log.
// It does not install anything: the package's state only changes in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;

namespace WixToolset.BootstrapperApplicationApi;

internal sealed class Engine : IEngine
{
    /// <summary>The bundle's one package.</summary>
    internal const string PackageId = "VeldeViaMsi";

    /// <summary>HRESULT_FROM_WIN32(ERROR_INVALID_STATE): a call out of order.</summary>
    private const int InvalidState = unchecked((int)0x8007139F);

    private readonly BlockingCollection<Action> _work = new();
    private readonly Dictionary<string, string> _variables = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private readonly BootstrapperApplication _application;
    private PackageState _package;
    private LaunchAction? _planned;

    internal Engine(BootstrapperApplication application, LaunchAction action, string? logPath)
    {
        _application = application;
        // An installed bundle is what is uninstalled, repaired or changed.
        _package = action == LaunchAction.Install ? PackageState.Absent : PackageState.Present;
        var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
        _variables["WixBundleVersion"] = version.ToString();
        _variables["WixBundleOriginalSourceFolder"] = AppContext.BaseDirectory;
        _variables["WixBundleLog"] = logPath ?? Path.Combine(Path.GetTempPath(),
            "VeldeVia_Setup_" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".log");
        _variables["Privileged"] = Environment.IsPrivilegedProcess ? "1" : "0";
        // Declared by the bundle: it installs for the person running it.
        _variables["PerUserInstall"] = "1";
    }

    internal int ExitCode { get; private set; }

    /// <summary>Runs the queued engine work on the calling thread until Quit.</summary>
    internal void RunUntilQuit()
    {
        foreach (var work in _work.GetConsumingEnumerable())
        {
            work();
        }
    }

    public void Detect() => Queue(() =>
    {
        Log(LogLevel.Standard, $"Detected package {PackageId}, state: {_package}.");
        _application.Raise(new DetectPackageCompleteEventArgs(PackageId, _package));
        _application.Raise(new DetectCompleteEventArgs(0));
    });

    public void Plan(LaunchAction action) => Queue(() =>
    {
        _planned = action;
        var package = new PlanMsiPackageEventArgs(PackageId);
        _application.Raise(package);
        Log(LogLevel.Standard, $"Planned {action} of {PackageId}, file versioning: {package.FileVersioning}.");
        _application.Raise(new PlanCompleteEventArgs(0));
    });

    public void Apply(IntPtr hwndParent) => Queue(() =>
    {
        if (_planned is not { } action)
        {
            Log(LogLevel.Error, "Apply was called before Plan.");
            _application.Raise(new ApplyCompleteEventArgs(InvalidState));
            return;
        }

        if (action != LaunchAction.Uninstall)
        {
            _application.Raise(new CacheBeginEventArgs());
        }

        _application.Raise(new ExecutePackageBeginEventArgs(PackageId));
        for (var percentage = 0; percentage <= 100; percentage += 5)
        {
            Thread.Sleep(100);
            _application.Raise(new ExecuteProgressEventArgs(PackageId, percentage));
        }

        _package = action == LaunchAction.Uninstall ? PackageState.Absent : PackageState.Present;
        Log(LogLevel.Standard, $"Applied {action} of {PackageId}, state: {_package}.");
        _application.Raise(new ExecutePackageCompleteEventArgs(PackageId, 0));
        _application.Raise(new ExecuteCompleteEventArgs(0));
        _planned = null;
        _application.Raise(new ApplyCompleteEventArgs(0));
    });

    public void Quit(int exitCode)
    {
        lock (_gate)
        {
            Log(LogLevel.Standard, $"Quit with exit code {exitCode}.");
            ExitCode = exitCode;
            _work.CompleteAdding();
        }
    }

    public void Log(LogLevel level, string message)
    {
        lock (_gate)
        {
            try
            {
                File.AppendAllText(_variables["WixBundleLog"],
                    $"[{DateTime.Now:HH:mm:ss.fff}] {level}: {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // The log is best-effort, as the engine's is.
            }
        }
    }

    public string GetVariableString(string name)
    {
        lock (_gate)
        {
            return _variables.TryGetValue(name, out var value) ? value : string.Empty;
        }
    }

    public long GetVariableNumeric(string name) =>
        long.TryParse(GetVariableString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    public void SetVariableString(string name, string value, bool formatted)
    {
        lock (_gate)
        {
            _variables[name] = value;
        }
    }

    private void Queue(Action work)
    {
        lock (_gate)
        {
            if (!_work.IsAddingCompleted)
            {
                _work.Add(work);
            }
        }
    }
}
