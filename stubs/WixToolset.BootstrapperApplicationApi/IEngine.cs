// Stands in for WiX (WixToolset.BootstrapperApplicationApi): the engine calls the setup program
// makes. Detect, Plan and Apply return at once; the engine answers with events on its own thread.
namespace WixToolset.BootstrapperApplicationApi;

public interface IEngine
{
    void Detect();

    void Plan(LaunchAction action);

    void Apply(IntPtr hwndParent);

    void Quit(int exitCode);

    void Log(LogLevel level, string message);

    /// <summary>The variable's value, or an empty string when it is not set.</summary>
    string GetVariableString(string name);

    /// <summary>The variable read as a number, or 0 when it is not set or not a number.</summary>
    long GetVariableNumeric(string name);

    void SetVariableString(string name, string value, bool formatted);
}
