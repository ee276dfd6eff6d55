// Stands in for WiX (WixToolset.BootstrapperApplicationApi): starts the engine for this process's
// command line, runs the bootstrapper application and ends with the exit code it quits with.
namespace WixToolset.BootstrapperApplicationApi;

public static class ManagedBootstrapperApplication
{
    public static void Run(BootstrapperApplication application)
    {
        var command = Command.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());
        var engine = new Engine(application, command.Action, command.LogPath);
        engine.Log(LogLevel.Standard, $"Starting: {command.Action}, display {command.Display}.");
        application.Create(new CreateEventArgs(engine, command));
        var engineThread = new Thread(engine.RunUntilQuit) { Name = "Engine" };
        engineThread.Start();
        application.Start();
        engineThread.Join();
        Environment.ExitCode = engine.ExitCode;
    }

    /// <summary>The bundle's switches (<c>/quiet</c>, <c>/passive</c>, <c>/uninstall</c>, <c>/repair</c>,
    /// <c>/modify</c>, <c>/log file</c>) and <c>Name=Value</c> pairs.</summary>
    private sealed class Command : IBootstrapperCommand, IMbaCommand
    {
        public LaunchAction Action { get; private set; } = LaunchAction.Install;

        public Display Display { get; private set; } = Display.Full;

        public IReadOnlyDictionary<string, string> Variables => _variables;

        internal string? LogPath { get; private set; }

        private readonly Dictionary<string, string> _variables = new(StringComparer.OrdinalIgnoreCase);

        public IMbaCommand ParseCommandLine() => this;

        internal static Command Parse(string[] args)
        {
            var command = new Command();
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                switch (arg.TrimStart('/', '-').ToLowerInvariant())
                {
                    case "quiet" or "q" or "silent":
                        command.Display = Display.None;
                        break;
                    case "passive":
                        command.Display = Display.Passive;
                        break;
                    case "uninstall":
                        command.Action = LaunchAction.Uninstall;
                        break;
                    case "repair":
                        command.Action = LaunchAction.Repair;
                        break;
                    case "modify":
                        command.Action = LaunchAction.Modify;
                        break;
                    case "log" or "l" when i + 1 < args.Length:
                        command.LogPath = Path.GetFullPath(args[++i]);
                        break;
                    default:
                        var equals = arg.IndexOf('=');
                        if (equals > 0)
                        {
                            command._variables[arg[..equals]] = arg[(equals + 1)..];
                        }

                        break;
                }
            }

            return command;
        }
    }
}
