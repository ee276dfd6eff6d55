using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;

namespace VeldeVia.Client.Services;

/// <summary>
/// Records what is copied, so several things can be copied and then pasted.
///
/// <para><b>WM_CLIPBOARDUPDATE, as a message-only window - no polling.</b>
/// `AddClipboardFormatListener` asks Windows to post the message when the
/// clipboard changes; a window created with a parent of HWND_MESSAGE is the
/// documented way to get one without the window ever being visible.</para>
///
/// <para><b>It reads the text itself, at the moment the copy happens.</b>
/// Other applications keep the clipboard open in their own bursts, so a
/// reader that waits until later may find it unavailable. Opening the
/// clipboard here, when a copy has just happened, reads it while nothing
/// else has it. A read also asks the clipboard whether this process made
/// the copy.</para>
///
/// <para><b>What is never recorded</b>, by the clipboard's own agreement
/// rather than by pattern-matching: a copy that opts out of monitoring or of
/// clipboard history. A copy owned by this process is not read here but
/// again on the UI thread, once this read has released the clipboard.</para>
/// </summary>
public sealed class ClipboardHistoryRecorder : IDisposable
{
    /// <summary>A read slower than this is logged as a warning.</summary>
    internal const int SlowReadMs = 1000;

    /// <summary>The standard values, so the mirrors have no package of their own.</summary>
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    /// <summary>
    /// The Win32 format number for UTF-16 text.
    /// </summary>
    private const uint CF_UNICODETEXT = 13;

    /// <summary>
    /// A parent of HWND_MESSAGE makes a message-only window. (Computed inline:
    /// 0xFFFFFFFD is not a valid <c>nint</c> literal, as nint may be 64-bit.)
    /// </summary>
    private static readonly nint HWND_MESSAGE = new IntPtr(-3);

    private readonly ClipboardHistoryRing _ring;
    private readonly ILogger _logger;
    private readonly Dispatcher _ui;

    private Listener? _listener;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardOwner();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern UIntPtr GlobalSize(IntPtr handle);

    /// <summary>
    /// The copy markers the clipboard itself declares.
    /// <para><c>ExcludeClipboardContentFromMonitorProcessing</c> is the one
    /// password managers write - presence is all it takes. 1Password and
    /// Bitwarden instead write <c>CanIncludeInClipboardHistory</c> as a DWORD
    /// (<see cref="ClipboardHistoryExclusion"/>).</para>
    /// <para><c>Clipboard Viewer Ignore</c> is the historical helpers' marker -
    /// honouring it costs nothing.</para>
    /// </summary>
    private static readonly uint ExcludeFormat = RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
    /// <summary>
    /// Registration returns 0 on failure; every use checks for non-zero first.
    /// </summary>
    private static readonly uint CanIncludeFormat = RegisterClipboardFormat("CanIncludeInClipboardHistory");
    private static readonly uint ViewerIgnoreFormat = RegisterClipboardFormat("Clipboard Viewer Ignore");

    public ClipboardHistoryRecorder(ClipboardHistoryRing ring, ILogger logger)
    {
        _ring = ring;
        _logger = logger;
        // Must be constructed on the UI thread; its dispatcher receives every ring update.
        _ui = Dispatcher.CurrentDispatcher;
    }

    public bool IsListening => _listener is not null;

    /// <summary>
    /// Turning it off drops what was gathered, not just the going-forward part -
    /// the Settings line says copied content is kept, and a privacy toggle that
    /// only stopped future copies would leave the ring readable.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        // Repeated calls with the same value do nothing, so the ring is not cleared twice.
        if (enabled == IsListening)
            return;

        if (enabled)
            Start();
        else
        {
            Stop(appExit: false);
            // Stop has already nulled _listener, so queued adds from the old listener are
            // discarded and cannot refill the ring after this clear.
            _ring.Clear();
        }
    }

    private void Start()
    {
        try
        {
            var listener = new Listener();
            string? failure = null;
            Exception? error = null;
            // Disposed only after Wait returns, and the thread always sets it.
            using var ready = new ManualResetEventSlim();

            // A message-only window lives on the thread that created it, and only a
            // message loop keeps it alive. A second loop on the UI thread would be
            // the wrong tool for the job - so a thread of its own.
            var thread = new Thread(() =>
            {
                try
                {
                    // Assigned before the signal, so Stop can post to this dispatcher.
                    listener.Dispatcher = Dispatcher.CurrentDispatcher;
                    var source = new HwndSource(new HwndSourceParameters("VeldeVia clipboard history")
                    {
                        ParentWindow = HWND_MESSAGE,
                        Width = 0,
                        Height = 0,
                        WindowStyle = 0,
                    });
                    source.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                    {
                        if (msg == WM_CLIPBOARDUPDATE)
                            Capture(hwnd, listener);
                        // handled is left false, so every message still reaches default
                        // processing.
                        return IntPtr.Zero;
                    });

                    if (!AddClipboardFormatListener(source.Handle))
                    {
                        failure = $"AddClipboardFormatListener failed ({Marshal.GetLastWin32Error()})";
                        // Returns before Dispatcher.Run, so the thread ends.
                        source.Dispose();
                        return;
                    }

                    listener.Source = source;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    // In finally so the waiting caller is released on every path, including an
                    // exception.
                    ready.Set();
                }

                if (failure is null && error is null)
                    Dispatcher.Run();
            });
            // HwndSource needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive at exit.
            thread.IsBackground = true;
            thread.Name = "Clipboard history";
            thread.Start();

            // Starting waits, so a failure is reported rather than the setting
            // silently doing nothing.
            ready.Wait();

            if (error is not null)
            {
                _logger.LogWarning(error, "Clipboard history could not start");
                return;
            }

            if (failure is not null)
            {
                _logger.LogWarning("Clipboard history: {Failure}; history stays empty", failure);
                return;
            }

            // Published only on success, so IsListening stays false after a failed start.
            _listener = listener;
            _logger.LogInformation(
                "Clipboard history on (newest {Capacity}, saved encrypted for this Windows account; read on its own thread, 3.5.37)",
                ClipboardHistoryRing.Capacity);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Clipboard history could not start");
        }
    }

    private void Stop(bool appExit)
    {
        var listener = _listener;
        if (listener is null)
            return;
        // Nulled first: queued UI callbacks compare against it and drop their copies.
        _listener = null;

        // RemoveClipboardFormatListener and the dispatcher both belong to the
        // thread that owns the window, so the teardown goes there as well.
        try
        {
            // BeginInvoke, so Stop does not wait for the listener thread.
            listener.Dispatcher?.BeginInvoke(new Action(() =>
            {
                try
                {
                    RemoveClipboardFormatListener(listener.Source!.Handle);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, nameof(RemoveClipboardFormatListener));
                }
                listener.Source?.Dispose();
                // Ends Dispatcher.Run on that thread, which then exits.
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            }));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard history: could not stop its listener thread");
        }

        // An exit keeps what was gathered, so a restart is not a memory of nothing.
        if (appExit)
            _logger.LogInformation(
                "Clipboard history stopped for app exit - {Count} entries kept, restored on the next start",
                _ring.Entries.Count);
        else
            _logger.LogInformation("Clipboard history off and cleared");
    }

    /// <summary>
    /// Reads a copy on the listener's own thread rather than the UI thread,
    /// so a copying application that is slow to hand the clipboard over does
    /// not stall the app. The read is timed so such a delay shows in the log
    /// rather than being taken for a defect of this application.
    /// </summary>
    private void Capture(IntPtr hwnd, Listener listener)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            // These markers are checked without opening the clipboard.
            var excluded =
                (ExcludeFormat != 0 && IsClipboardFormatAvailable(ExcludeFormat)) ||
                (ViewerIgnoreFormat != 0 && IsClipboardFormatAvailable(ViewerIgnoreFormat));

            // Copies with no text are ignored before any marker is looked at.
            if (!IsClipboardFormatAvailable(CF_UNICODETEXT))
                return;

            if (excluded)
            {
                _logger.LogDebug("Clipboard history: a copy marked not-for-history was skipped");
                return;
            }

            // If another process holds the clipboard this copy is skipped; there is no retry.
            if (!OpenClipboard(hwnd))
                return;
            bool ownCopy = false;
            try
            {
                // Checked with the clipboard open. This process's own copies are
                // not read here; they are handed to the UI thread below.
                ownCopy = OwnedByThisProcess();
                if (!ownCopy)
                {
                    var text = ReadOpenClipboard();
                    if (text is not null)
                    {
                        // Stamped when the copy is read, not when the UI thread adds it.
                        var copiedUtc = DateTime.UtcNow;
                        _ui.BeginInvoke(new Action(() =>
                        {
                            // A listener stopped in the meantime must not add to the ring.
                            if (ReferenceEquals(_listener, listener))
                                _ring.Add(text, copiedUtc);
                        }));
                    }
                }
            }
            finally
            {
                // Reached only after a successful open, so each open is paired with one close.
                CloseClipboard();
            }

            // Own copies are read again on the UI thread, after the clipboard has
            // been closed here: CaptureOwnCopy opens it itself, which must not
            // happen while it is still open.
            if (ownCopy)
            {
                _ui.BeginInvoke(new Action(() => CaptureOwnCopy(listener)));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard history: could not read this copy");
        }
        finally
        {
            // Timed across every path, so a slow hand-over is logged whichever
            // way the copy went.
            if (watch.ElapsedMilliseconds >= SlowReadMs)
                _logger.LogWarning(
                    "Clipboard history: reading a copy took {Ms} ms - the copying application was slow to hand it over. Read off the UI thread since 3.5.37, so the app did not wait",
                    watch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Reads a copy made by this process, on the UI thread, with the same
    /// markers honoured as for any other copy. Does nothing when the listener
    /// that saw the copy has since been stopped.
    /// </summary>
    private void CaptureOwnCopy(Listener listener)
    {
        if (!ReferenceEquals(_listener, listener))
            return;

        try
        {
            if (!IsClipboardFormatAvailable(CF_UNICODETEXT))
                return;

            if ((ExcludeFormat != 0 && IsClipboardFormatAvailable(ExcludeFormat)) ||
                (ViewerIgnoreFormat != 0 && IsClipboardFormatAvailable(ViewerIgnoreFormat)))
            {
                _logger.LogDebug("Clipboard history: a copy marked not-for-history was skipped");
                return;
            }

            // Opened with no owner window, on the UI thread.
            if (!OpenClipboard(IntPtr.Zero))
                return;
            string? text;
            try
            {
                text = ReadOpenClipboard();
            }
            finally
            {
                CloseClipboard();
            }

            if (text is not null)
                _ring.Add(text, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard history: could not read this copy");
        }
    }

    /// <summary>
    /// Reads the copy <i>with</i> the clipboard open, and does nothing else.
    /// With the clipboard open a password manager's
    /// <c>CanIncludeInClipboardHistory = 0</c> is readable, and it is the
    /// instruction a clipboard-history tool is expected to honour.
    /// </summary>
    private string? ReadOpenClipboard()
    {
        // Null when the marker is absent, which is not skipped; only the exact value 0 skips, so 1
        // is kept.
        uint? canInclude =
            CanIncludeFormat != 0 && IsClipboardFormatAvailable(CanIncludeFormat)
                ? ReadDword(CanIncludeFormat)
                : null;

        if (ClipboardHistoryExclusion.ShouldSkip(false, false, canInclude))
        {
            _logger.LogDebug("Clipboard history: a copy marked not-for-history was skipped");
            return null;
        }

        return ReadText();
    }

    private static bool OwnedByThisProcess()
    {
        var owner = GetClipboardOwner();
        if (owner == IntPtr.Zero)
            return false;
        GetWindowThreadProcessId(owner, out var processId);
        // Compared against this process's id.
        return (int)processId == Environment.ProcessId;
    }

    /// <summary>
    /// A registered clipboard payload, read as a DWORD - the way
    /// <c>CanIncludeInClipboardHistory</c> is written.
    /// </summary>
    private static uint? ReadDword(uint format)
    {
        IntPtr handle = GetClipboardData(format);
        if (handle == IntPtr.Zero) return null;

        IntPtr ptr = GlobalLock(handle);
        if (ptr == IntPtr.Zero) return null;
        try
        {
            // A payload shorter than 4 bytes yields null, treated as no marker.
            if (GlobalSize(handle).ToUInt64() < 4) return null;
            return (uint)Marshal.ReadInt32(ptr);
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// Reads the open clipboard as text, by the allocation's size and capped
    /// one character above the ring's limit, so an over-long copy is still
    /// recognised and refused by the ring.
    /// </summary>
    private static string? ReadText()
    {
        IntPtr handle = GetClipboardData(CF_UNICODETEXT);
        if (handle == IntPtr.Zero) return null;

        IntPtr ptr = GlobalLock(handle);
        if (ptr == IntPtr.Zero) return null;
        try
        {
            // Read by size rather than by NUL scan: a payload with no
            // terminator must not walk off the allocation. +1 for an optional
            // terminator inside the size, then cut there.
            int charCount = (int)Math.Min(GlobalSize(handle).ToUInt64() / 2, (ulong)ClipboardHistoryRing.MaxEntryChars + 1);
            var raw = Marshal.PtrToStringUni(ptr, charCount)!;
            int nul = raw.IndexOf('\0');
            return nul >= 0 ? raw[..nul] : raw;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// The app-exit path keeps the ring's entries.
    /// </summary>
    public void Dispose() => Stop(appExit: true);

    /// <summary>
    /// Owns the message-only window and the dispatcher that drives it. Both are
    /// set before the start signal is given, so the caller can keep the
    /// reference once starting has finished.
    /// </summary>
    private sealed class Listener
    {
        /// <summary>
        /// Both are written on the listener thread before the start signal and read afterwards.
        /// </summary>
        public Dispatcher? Dispatcher;
        public HwndSource? Source;
    }
}
