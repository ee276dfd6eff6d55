using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using FileTransfer;
using Microsoft.Extensions.Logging;
using VeldeVia.Engine.Clipboard;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Control;
using VeldeVia.Shared.Models;

namespace VeldeVia.Client.Services;

/// <summary>
/// Joins this machine's clipboard to the peers: a copy here is offered on every link, and a peer's
/// text or files land on the clipboard here. The protocol is <see cref="ClipboardSync"/>; this
/// class only reads and writes the Windows clipboard, on the UI thread.
/// </summary>
public sealed class ClipboardSyncService : IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    private readonly ILogger _logger;
    private readonly Dispatcher _dispatcher;
    private readonly bool _offerOnNewLink;
    private readonly ClipboardSync _sync;
    private HwndSource? _source;

    /// <param name="syncEnabled">Read on each use, so a settings change applies at once.</param>
    /// <param name="crossHostEnabled">Whether a peer's item goes on to the other peers.</param>
    /// <param name="offerOnNewLink">Offer what is on the clipboard now to each link as it is added.</param>
    public ClipboardSyncService(ILogger logger, Dispatcher dispatcher, Func<bool> syncEnabled, Func<bool> crossHostEnabled, bool offerOnNewLink)
    {
        _logger = logger;
        _dispatcher = dispatcher;
        _offerOnNewLink = offerOnNewLink;
        _sync = new ClipboardSync(logger, syncEnabled, crossHostEnabled);
        _sync.TextReceived += (_, text) => _dispatcher.InvokeAsync(() => Put(() => Clipboard.SetText(text)));
        _sync.FilesReceived += (link, offerId, files) => _dispatcher.InvokeAsync(() => Put(() =>
        {
            var data = new FileDataObject(files, index => _sync.OpenFile(link, offerId, index, files[index]));
            Marshal.ThrowExceptionForHR(OleSetClipboard(data));
        }));
    }

    public TransferManager Transfers => _sync.Transfers;

    /// <summary>Listens for clipboard changes through the window's message loop.</summary>
    public void AttachWindow(Window window)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(hwnd);
        _source.AddHook(WndProc);
        if (!AddClipboardFormatListener(hwnd))
            _logger.LogWarning("Clipboard sync: could not listen for clipboard changes (error {Error})", Marshal.GetLastWin32Error());
    }

    public void AddLink(IControlLink link)
    {
        _sync.AddLink(link);
        if (_offerOnNewLink)
            _dispatcher.InvokeAsync(OfferClipboard);
    }

    public void RemoveLink(IControlLink link) => _sync.RemoveLink(link);

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE)
            OfferClipboard();
        return IntPtr.Zero;
    }

    private void OfferClipboard()
    {
        try
        {
            ClipboardOfferOutcome outcome;
            if (IsExcluded())
                outcome = ClipboardOfferOutcome.Excluded;
            else if (Clipboard.ContainsFileDropList())
                outcome = _sync.OfferFiles(Clipboard.GetFileDropList().Cast<string>().ToList());
            else if (Clipboard.ContainsText())
                outcome = _sync.OfferText(Clipboard.GetText());
            else
                return;
            _logger.LogDebug("Clipboard sync: offer {Outcome}", outcome);
        }
        catch (Exception ex) when (ex is ExternalException or IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Clipboard sync: the clipboard could not be read");
        }
    }

    /// <summary>The same marks that keep a copy out of the clipboard history keep it here.</summary>
    private static bool IsExcluded()
    {
        uint? canInclude = null;
        if (Clipboard.GetData("CanIncludeInClipboardHistory") is MemoryStream flag && flag.Length >= 4)
            canInclude = BitConverter.ToUInt32(flag.ToArray(), 0);
        return ClipboardHistoryExclusion.ShouldSkip(
            Clipboard.ContainsData("ExcludeClipboardContentFromMonitorProcessing"),
            Clipboard.ContainsData("Clipboard Viewer Ignore"),
            canInclude);
    }

    private void Put(Action write)
    {
        try
        {
            write();
        }
        catch (Exception ex) when (ex is ExternalException)
        {
            _logger.LogWarning(ex, "Clipboard sync: a peer's item could not be put on the clipboard");
        }
    }

    public void Dispose()
    {
        if (_source != null)
        {
            RemoveClipboardFormatListener(_source.Handle);
            _source.RemoveHook(WndProc);
            _source = null;
        }
        _sync.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("ole32.dll")]
    private static extern int OleSetClipboard(System.Runtime.InteropServices.ComTypes.IDataObject dataObject);
}
