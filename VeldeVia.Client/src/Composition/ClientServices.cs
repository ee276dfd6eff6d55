using System.Net.Http.Json;
using AgentPipeClient;
using Microsoft.Extensions.Logging;
using VeldeVia.Client.Services;
using VeldeVia.Engine;
using VeldeVia.Engine.Services;

namespace VeldeVia.Client.Composition;

/// <summary>
/// The client's composition root: the engine's environment, and the services the windows take from
/// it. The server's URLs come from the ServerBaseUrl and AllowInsecureServerUrl settings.
/// </summary>
public sealed class ClientServices : IEngineEnvironment
{
    /// <summary>The instance the running client made, for windows opened without one.</summary>
    public static ClientServices? Current { get; private set; }

    public static string LogDirectory => CrashLog.LogDirectory;

    public ILoggerFactory LoggerFactory { get; }
    public SettingsService Settings { get; }
    public IceServerProvider IceServers { get; }
    public ServerConfig ServerConfig { get; }
    public string SignalingHubUrl => ServerConfig.SignalingHubUrl;

    public AuthService Auth { get; }
    public DemoTokenService DemoTokens { get; }
    public ConnectionLogReporter ConnectionLogReporter { get; }
    public DiagnosticToolVisibility DiagnosticTools { get; }
    public SessionCodeService SessionCodes { get; }
    public HostRegistrationService HostRegistration { get; }
    public HostStatusService HostStatus { get; }
    public UpdateService Updates { get; }
    public FullInstallService FullInstall { get; }
    public ServiceControlClient ServiceControl { get; }
    public MachineSettingsService MachineSettings { get; }
    public StartupService Startup { get; }
    public UserAgentLauncher UserAgent { get; }

    public ClientServices()
    {
        var logFile = Path.Combine(LogDirectory, $"client-{DateTime.Now:yyyy-MM-dd}.log");
        LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder
            .SetMinimumLevel(LogLevel.Debug)
            .AddProvider(new FileLoggerProvider(new CrashLog.FileLogger(logFile)))
            .AddProvider(DebugLogService.Instance));

        Settings = new SettingsService(logger: CreateLogger<SettingsService>());
        Settings.Load();
        var settings = Settings.Current;
        ServerConfig = new ServerConfig(settings.ServerBaseUrl, allowInsecure: settings.AllowInsecureServerUrl);
        if (ServerConfig.ConfigurationError != null)
            CreateLogger<ClientServices>().LogError("{Error}", ServerConfig.ConfigurationError);

        Auth = new AuthService(ServerConfig, CreateLogger<AuthService>());
        DemoTokens = new DemoTokenService(ServerConfig, CreateLogger<DemoTokenService>());
        ConnectionLogReporter = new ConnectionLogReporter(ServerConfig, logFile, CreateLogger<ConnectionLogReporter>());
        DiagnosticTools = DiagnosticToolVisibility.ForThisBuild();
        IceServers = new IceServerProvider(ServerConfig.IceServersUrl, GetSignalingTokenAsync, CreateLogger<IceServerProvider>());
        SessionCodes = new SessionCodeService(ServerConfig, Auth, CreateLogger<SessionCodeService>(),
            new EngineEnvironmentTokenSource(this), CreateLogger<AuthTokenRetryHandler>());
        HostRegistration = new HostRegistrationService(ServerConfig, CreateLogger<HostRegistrationService>());
        HostStatus = new HostStatusService(ServerConfig, CreateLogger<HostStatusService>());
        Updates = new UpdateService(ServerConfig, CreateLogger<UpdateService>());
        FullInstall = new FullInstallService(Updates, CreateLogger<FullInstallService>());
        ServiceControl = new ServiceControlClient(CreateLogger<ServiceControlClient>());
        MachineSettings = new MachineSettingsService(CreateLogger<MachineSettingsService>(), ServiceControl);
        Startup = new StartupService(CreateLogger<StartupService>());
        UserAgent = new UserAgentLauncher(CreateLogger<UserAgentLauncher>());

        Current = this;
        _ = ApplyServerTuningAsync();
    }

    public ILogger<T> CreateLogger<T>() => LoggerFactory.CreateLogger<T>();

    /// <summary>The signed-in account's token, else the account-free one.</summary>
    public async Task<string?> GetSignalingTokenAsync() =>
        Auth.IsLoggedIn ? Auth.CurrentToken : await DemoTokens.GetDemoTokenAsync();

    /// <summary>
    /// A refused saved sign-in is dropped (the windows follow through AuthService.SessionRejected)
    /// and the token now current, the account-free one, is offered instead; a refused account-free
    /// token is dropped and fetched again.
    /// </summary>
    public async Task<TokenRefreshResult> OnSignalingTokenRejectedAsync(string rejectedToken)
    {
        Auth.InvalidateIfCurrent(rejectedToken);
        await DemoTokens.InvalidateIfCurrentAsync(rejectedToken);
        var token = await GetSignalingTokenAsync();
        return string.IsNullOrEmpty(token) || token == rejectedToken
            ? TokenRefreshResult.Unavailable
            : TokenRefreshResult.Replaced(token);
    }

    public void ReportConnectionError(string role, string? sessionId, string message, Exception? exception) =>
        ConnectionLogReporter.ReportConnectionError(role, sessionId, message, exception);

    /// <summary>Applies the server's tuning profile over the compiled-in values, if the server has one.</summary>
    private async Task ApplyServerTuningAsync()
    {
        if (!ServerConfig.IsConfigured)
            return;
        var logger = CreateLogger<ClientServices>();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            TuningDefaults.ApplyProfile(await http.GetFromJsonAsync<TuningProfile>(ServerConfig.TuningUrl), logger);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The server's tuning profile could not be read; compiled-in values stay");
        }
    }

    private sealed class FileLoggerProvider(ILogger file) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => file;

        public void Dispose() { }
    }
}
