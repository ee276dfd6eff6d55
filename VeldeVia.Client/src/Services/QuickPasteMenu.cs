using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Signaling;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

/// <summary>What the quick paste menu was closed with: an entry's text, the history window, or nothing.</summary>
public readonly record struct QuickPasteChoice(string? Text, bool OpenHistory);

/// <summary>
/// The recent copies as a menu at the pointer. Picking one puts it on the clipboard and pastes it
/// (Ctrl+V) into the window that was in front.
/// </summary>
public sealed class QuickPasteMenu : IDisposable
{
    private const int MaxItems = ClipboardHistoryRing.Capacity;
    private const uint GA_ROOT = 2;
    private const int VK_CONTROL = 0x11;
    private const int VK_V = 0x56;

    private readonly ILogger _logger;
    private ContextMenu? _open;

    public QuickPasteMenu(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>The top-level window of <paramref name="hwnd"/>, where focus goes back for the paste.</summary>
    public static IntPtr RootOf(IntPtr hwnd) => hwnd == IntPtr.Zero ? IntPtr.Zero : GetAncestor(hwnd, GA_ROOT);

    /// <summary>Shows the menu at the pointer and waits, pumping messages, until it closes.</summary>
    public QuickPasteChoice Show(IReadOnlyList<ClipboardHistoryEntry> entries)
    {
        var choice = new QuickPasteChoice(null, false);
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint, StaysOpen = false };
        foreach (var entry in entries.Take(MaxItems))
        {
            var item = new MenuItem { Header = ClipboardHistoryRing.Preview(entry.Text, 60) };
            item.Click += (_, _) => choice = new QuickPasteChoice(entry.Text, false);
            menu.Items.Add(item);
        }
        if (entries.Count == 0)
            menu.Items.Add(new MenuItem { Header = "Nothing copied yet", IsEnabled = false });
        menu.Items.Add(new Separator());
        var history = new MenuItem { Header = "Open clipboard history…" };
        history.Click += (_, _) => choice = new QuickPasteChoice(null, true);
        menu.Items.Add(history);

        var frame = new DispatcherFrame();
        menu.Closed += (_, _) => frame.Continue = false;
        _open = menu;
        menu.IsOpen = true;
        menu.Focus();
        Dispatcher.PushFrame(frame);
        _open = null;
        return choice;
    }

    /// <summary>
    /// Puts the text on the clipboard and presses Ctrl+V in <paramref name="target"/>. In one of our
    /// own viewer windows the keys go to the remote machine, so the clipboard sync is given time to
    /// carry the text there first.
    /// </summary>
    public async Task PasteAsync(string text, IntPtr target, bool isOurs)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                break;
            }
            catch (ExternalException) when (attempt < 3)
            {
                await Task.Delay(50);
            }
        }
        if (target != IntPtr.Zero && !SetForegroundWindow(target))
            _logger.LogDebug("Quick paste: the target window could not be brought to the front");
        await Task.Delay(isOurs ? 400 : 100);

        // Ctrl+V goes in through the engine's input injection, as a viewer's keys do.
        var input = new InputSimulator(_logger);
        foreach (var (key, type) in new[] { (VK_CONTROL, InputEventType.KeyDown), (VK_V, InputEventType.KeyDown), (VK_V, InputEventType.KeyUp), (VK_CONTROL, InputEventType.KeyUp) })
            input.ProcessInputEvent(new InputEventDto { EventType = type, KeyCode = key });
    }

    public void Dispose()
    {
        if (_open != null)
            _open.IsOpen = false;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
