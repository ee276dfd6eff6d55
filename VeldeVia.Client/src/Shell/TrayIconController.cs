using Microsoft.Extensions.Logging;
using VeldeVia.Client.Services;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace VeldeVia.Client.Shell;

/// <summary>
/// The notification-area icon: double-click or "Open" shows the window, "Connect to" lists the saved
/// hosts, "Exit" quits; and the balloon notices the window raises. Created and initialized on the UI
/// thread; the notices may be called from any thread.
/// </summary>
public sealed class TrayIconController : IDisposable
{
    /// <summary>A saved host in the "Connect to" menu; <paramref name="Online"/> null is unknown.</summary>
    public sealed record TrayHost(string Id, string Text, bool? Online);

    private const int BalloonMs = 5000;

    private readonly ILogger _logger;
    private WinForms.NotifyIcon? _icon;
    private WinForms.ToolStripMenuItem? _connectMenu;
    private SynchronizationContext? _uiContext;
    private bool _minimizedBalloonShown;
    private bool _balloonSuppressed;

    public TrayIconController(ILogger logger) => _logger = logger;

    public event Action? ShowRequested;
    public event Action? ExitRequested;
    public event Action<string>? ConnectRequested;

    /// <summary>Asked for the saved hosts each time the menu opens.</summary>
    public Func<IReadOnlyList<TrayHost>>? HostsProvider { get; set; }

    /// <summary>True once the icon is in the notification area.</summary>
    public bool IsAvailable => _icon is not null;

    public void Initialize()
    {
        if (_icon is not null) return;
        try
        {
            _uiContext = SynchronizationContext.Current;
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add("Open VeldeVia", null, (_, _) => ShowRequested?.Invoke());
            _connectMenu = new WinForms.ToolStripMenuItem("Connect to");
            _connectMenu.DropDownItems.Add(new WinForms.ToolStripMenuItem("No saved hosts") { Enabled = false });
            menu.Items.Add(_connectMenu);
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());
            menu.Opening += (_, _) => FillHosts();

            _icon = new WinForms.NotifyIcon
            {
                Icon = AppIcon(),
                Text = "VeldeVia",
                ContextMenuStrip = menu,
                Visible = true,
            };
            _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
            _icon.BalloonTipClicked += (_, _) => ShowRequested?.Invoke();
        }
        catch (Exception ex)
        {
            // Without a tray the window closes for real instead of hiding (IsAvailable stays false).
            _logger.LogWarning(ex, "The tray icon could not be created");
            _icon?.Dispose();
            _icon = null;
        }
    }

    private static Drawing.Icon AppIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } exe && Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon)
                return icon;
        }
        catch (Exception ex)
        {
            Suppressed.Note("tray icon", ex);
        }
        return Drawing.SystemIcons.Application;
    }

    private void FillHosts()
    {
        if (_connectMenu is null) return;
        IReadOnlyList<TrayHost> hosts;
        try
        {
            hosts = HostsProvider?.Invoke() ?? Array.Empty<TrayHost>();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not list the saved hosts for the tray menu");
            hosts = Array.Empty<TrayHost>();
        }
        _connectMenu.DropDownItems.Clear();
        foreach (var host in hosts)
        {
            var text = host.Online switch { true => host.Text + "  (online)", false => host.Text + "  (offline)", null => host.Text };
            var id = host.Id;
            _connectMenu.DropDownItems.Add(text, null, (_, _) => ConnectRequested?.Invoke(id));
        }
        if (hosts.Count == 0)
            _connectMenu.DropDownItems.Add(new WinForms.ToolStripMenuItem("No saved hosts") { Enabled = false });
    }

    private void Balloon(string title, string text, WinForms.ToolTipIcon kind = WinForms.ToolTipIcon.Info)
    {
        void Show()
        {
            try
            {
                _icon?.ShowBalloonTip(BalloonMs, title, text, kind);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not show the tray notice {Title}", title);
            }
        }

        if (_uiContext is null || SynchronizationContext.Current == _uiContext) Show();
        else _uiContext.Post(_ => Show(), null);
    }

    public void ShowStartupNotification(string title, string body) => Balloon(title, body);

    public void ShowUpdatedNotice(string version) =>
        Balloon("VeldeVia was updated", $"You are now running version {version}.");

    public void ShowJoinAttemptNotice(string source, int failures, int maxAttempts, int lockoutMinutes) =>
        Balloon("Wrong password for this computer",
            lockoutMinutes > 0
                ? $"{source} is blocked for {lockoutMinutes} minute(s) after {failures} wrong password(s)."
                : $"{source} offered a wrong password ({failures} of {maxAttempts}).",
            WinForms.ToolTipIcon.Warning);

    public void ShowJoinGuardNotice(int failures, int sources, int blockMinutes) =>
        Balloon("New connections refused",
            $"{failures} wrong passwords from {sources} places: new connections are refused for {blockMinutes} minute(s).",
            WinForms.ToolTipIcon.Warning);

    public void ShowLimitedControlNotice() =>
        Balloon("Limited control",
            "The VeldeVia service is not running, so viewers cannot see security prompts or control windows running as administrator. Start it from Settings → Troubleshooting → Check components.",
            WinForms.ToolTipIcon.Warning);

    public void ShowFullControlNotice(bool offerToEnable) =>
        Balloon("The viewer needs full control",
            offerToEnable
                ? "The person connected to you is trying to use a window running as administrator. Enable full control in VeldeVia to let them."
                : "The person connected to you can't see the Windows security prompt that just opened on this computer.",
            WinForms.ToolTipIcon.Warning);

    public void ShowMonitorNotice(string note) => Balloon("Shared display", note);

    public void ShowRecordingNotice(string name) =>
        Balloon("This session is being recorded", $"{name} is recording this session.", WinForms.ToolTipIcon.Warning);

    public void ShowTransferNotice(string fileName, string peer, bool incoming) =>
        Balloon(incoming ? "Receiving a file" : "Sending a file",
            incoming ? $"{peer} is sending you \"{fileName}\"." : $"Sending \"{fileName}\" to {peer}.");

    /// <summary>"Still running in the tray", once per run, unless suppressed for this run.</summary>
    public void ShowMinimizedBalloonOnce()
    {
        if (_minimizedBalloonShown || _balloonSuppressed) return;
        _minimizedBalloonShown = true;
        Balloon("VeldeVia is still running", "Double-click the tray icon to open the window again.");
    }

    public void SuppressBalloonThisSession() => _balloonSuppressed = true;

    public void Dispose()
    {
        if (_icon is null) return;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _icon = null;
    }
}
