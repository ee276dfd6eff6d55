using VeldeVia.Client.Services;
using VeldeVia.Engine.Services;
using VeldeVia.Shared.Helpers;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;

namespace VeldeVia.Client
{
    public partial class App : System.Windows.Application
    {
        private const string SingleInstanceMutexName = @"Local\VeldeViaClient_SingleInstance";
        private const string ActivateEventName = @"Local\VeldeViaClient_Activate";

        private static Mutex? _singleInstanceMutex;

        // Launch switch that only migrates the legacy per-user data and exits.
        // It is handled before the single-instance gate, so a copy that is
        // already running cannot block the migration.
        public const string MigrateUserArgument = "--migrate-user";

        private EventWaitHandle? _activateEvent;
        private RegisteredWaitHandle? _activateWaitRegistration;
        private UiHangWatchdog? _uiHangWatchdog;

        // Number of Pen/tablet native-DLL faults seen this run; only the first
        // is logged at Warning. (3.9.14)
        private static int _penImcFaults;

        // Text of the run marker written at startup, kept so it can be
        // restored when a session end is cancelled.
        private string? _runMarkerText;

        // Start in the system tray instead of coming up visibly. The
        // autostart entry passes --startup; MainWindow reads this once it is
        // loaded.
        public static bool StartMinimizedToTray { get; private set; }

        // Moves legacy data from both AppData roots and the legacy autostart
        // value; returns a description of each migration that ran.
        private static List<string> MigrateLegacyUserData()
        {
            var migrated = new List<string>();
            foreach (var root in new[] { LegacyDataMigration.AppDataRoot, LegacyDataMigration.LocalAppDataRoot })
            {
                var result = LegacyDataMigration.Run(root);
                if (result.Ran) migrated.Add(result.ToString());
            }

            var startupFix = StartupService.MigrateLegacyRunValue();
            if (startupFix is not null) migrated.Add(startupFix);
            return migrated;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Only explicit Shutdown calls end the app.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The match is against any argument, case-insensitive, while --install-full-control
            // only counts as the first argument.
            if (e.Args.Any(a => string.Equals(a, MigrateUserArgument, StringComparison.OrdinalIgnoreCase)))
            {
                // Migrate the legacy data and nothing else, then shut down.
                MigrateLegacyUserData();
                Shutdown();
                return;
            }

            // Elevated relaunch for installing full control. It runs before the
            // single-instance gate on purpose: if a normal copy is already
            // running, the elevated copy still has to be able to do its work.
            if (e.Args.Length > 0 && string.Equals(e.Args[0], "--install-full-control", StringComparison.OrdinalIgnoreCase))
            {
                // Environment.Exit skips Shutdown, so OnExit, MarkCleanShutdown and the exit log
                // line do not run. The return only satisfies the compiler.
                Environment.Exit(FullControlElevatedInstall.Run(e.Args.Skip(1)));
                return;
            }

            // Per-user install: if a machine-wide install exists, hand over to
            // it and exit.
            if (InstallLayout.IsPerUser)
            {
                var machineRoot = PerUserInstallCleanup.MachineInstallFolder();
                if (machineRoot is not null)
                {
                    // This runs before the mutex is created, so _singleInstanceMutex is still null
                    // here. The release inside HandOverToMachineInstall does nothing on this path.
                    HandOverToMachineInstall(machineRoot, e.Args);
                    return;
                }
            }

            // initiallyOwned is true, so when isNewInstance comes back true this process already
            // holds the mutex for its whole lifetime. The Local\ prefix scopes the gate to the
            // current logon session, so another user's session can run its own copy.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var isNewInstance);
            if (!isNewInstance)
            {
                // Second process: signal the already-running one to bring
                // itself forward, then step aside straight away.
                try
                {
                    // TryOpenExisting returns false rather than throwing when the event does not
                    // exist yet. The catch covers access failures, and the process exits either
                    // way.
                    if (EventWaitHandle.TryOpenExisting(ActivateEventName, out var activate))
                    {
                        activate.Set();
                        activate.Dispose();
                    }
                }
                catch
                {
                    // Best effort.
                }

                Shutdown();
                return;
            }

            // Decided once: MainWindow can be re-shown from the tray later and
            // must not then start hidden again.
            StartMinimizedToTray = e.Args.Any(a => string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));

            var migratedLegacyData = MigrateLegacyUserData();

            // Listen for "another instance tried to start" on a background
            // thread; hop to the UI thread to actually surface the window.
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            // The callback runs on a thread-pool thread and must not touch the window directly.
            // executeOnlyOnce is false and the event is AutoReset, so every Set from a later
            // launch fires exactly one activation.
            _activateWaitRegistration = ThreadPool.RegisterWaitForSingleObject(
                _activateEvent,
                (_, _) => Dispatcher.BeginInvoke(new Action(ActivateExistingWindow)),
                null,
                Timeout.Infinite,
                false);

            // Check for native DLLs before initializing any media code
            var vpxPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vpxmd.dll");
            // This check runs after the activate event is registered, so a missing codec still
            // exits through Shutdown(1) and OnExit clears the run marker. No marker has been
            // written yet at this point.
            if (!File.Exists(vpxPath))
            {
                System.Windows.MessageBox.Show(
                    "vpxmd.dll (the VP8 video codec) is missing from the application directory." +
                    "\n\nExpected path:\n" + vpxPath +
                    "\n\nFix: rebuild the solution in Visual Studio, or run:" +
                    "\n  dotnet build VeldeVia.Client -r win-x64" +
                    "\n\nThe file is copied from the SIPSorceryMedia.Encoders NuGet package during the build.",
                    "Video Codec DLL Missing", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // Catch unhandled exceptions from the WPF dispatcher
            this.DispatcherUnhandledException += (_, e) =>
            {
                // Pen/tablet native-DLL faults are logged (once at Warning)
                // and swallowed.
                if (IsPenImcFault(e.Exception))
                {
                    LogPenImcFault(e.Exception);
                    e.Handled = true;
                    return;
                }

                CrashLog.LogError(e.Exception, "Unhandled WPF dispatcher exception");
                IncidentRing.Dump($"unhandled WPF dispatcher exception: {e.Exception.Message}");

                // Drill into inner exceptions for full diagnostics
                var sb = new StringBuilder();
                sb.AppendLine("An unexpected error occurred:");
                sb.AppendLine();

                var ex = (Exception?)e.Exception;
                int depth = 0;
                // The depth is capped at 10 levels so that a very deep inner chain cannot turn the
                // message box into an unreadable wall of text.
                while (ex != null && depth < 10)
                {
                    if (depth == 0)
                        sb.AppendLine($"Exception: {ex.GetType().Name}");
                    else
                        sb.AppendLine($"Inner #{depth}: {ex.GetType().Name}");

                    sb.AppendLine($"  Message: {ex.Message}");
                    sb.AppendLine($"  Stack: {ex.StackTrace}");
                    sb.AppendLine();

                    ex = ex.InnerException;
                    depth++;
                }
                sb.AppendLine("Check logs for details.");

                System.Windows.MessageBox.Show(sb.ToString(), "VeldeVia - Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // The exception is marked handled, so the app keeps running after the dialog
                // instead of terminating.
                e.Handled = true;
            };

            // Catch unobserved task exceptions
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                CrashLog.LogError(e.Exception, "Unobserved task exception");
                // SetObserved stops the runtime from applying its unobserved-exception escalation
                // policy.
                e.SetObserved();
            };

            // CRITICAL: Catch AppDomain unhandled exceptions (for any thread)
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject can be a non-Exception object, in which case ex is null and the
                // fallback text is logged instead.
                var ex = e.ExceptionObject as Exception;
                CrashLog.LogCritical(ex, "Unhandled AppDomain exception - terminating process");
                IncidentRing.Dump($"unhandled AppDomain exception, process terminating: {ex?.Message ?? "(no exception object)"}");
            };

            // Before the breadcrumb restarts at "starting": what the previous
            // run recorded is the only evidence of the video pipeline that a
            // silent crash leaves behind. (3.9.13)
            CheckPreviousRunEndedCleanly();

            // Report whether WER crash dumps are armed and any left behind.
            LogCrashDumpState();

            CrashLog.LogInformation("VeldeVia Client application started");

            foreach (var migration in migratedLegacyData)
            {
                CrashLog.LogInformation("{Migration}", migration);
            }

            var mainWindow = new MainWindow();
            this.MainWindow = mainWindow;
            mainWindow.Show();

            // A window that stops pumping its message queue leaves a dead
            // remote: watch for it.
            _uiHangWatchdog = UiHangWatchdog.Start(Dispatcher);

            // Log sleep/hibernate gaps.
            SleepGapMonitor.Start(message => CrashLog.LogInformation(message));

            // Log battery/AC power transitions.
            PowerSourceMonitor.Start(
                message => CrashLog.LogInformation(message),
                message => CrashLog.LogWarning(message));
        }

        // The missing dependency is the native half of Windows Pen/tablet
        // support, which this app does not use. (3.9.14)
        internal static bool IsPenImcFault(Exception ex) =>
            ex is DllNotFoundException && (ex.StackTrace?.Contains("MS.Win32.Penimc", StringComparison.Ordinal) ?? false);

        private static void LogPenImcFault(Exception ex)
        {
            // Interlocked is used because dispatcher faults can repeat, and the count must stay
            // exact. The first fault returns 1 and is logged at Warning; the second returns 2 and
            // goes to Debug.
            int issuesThisRun = Interlocked.Increment(ref _penImcFaults);
            if (issuesThisRun > 1)
            {
                CrashLog.LogDebug(null, $"Pen/tablet support failed to load again ({issuesThisRun} this run) - ignored (3.9.14)");
                return;
            }

            // Say whether the DLL is beside the WPF assembly.
            var baseDirectory = "";
            var dllState = "unknown";
            try
            {
                // Assembly.Location can be empty (for example in a single-file publish). In that
                // case the path is combined with "", which checks the current directory.
                baseDirectory = Path.GetDirectoryName(typeof(Window).Assembly.Location) ?? "";
                dllState = System.IO.File.Exists(Path.Combine(baseDirectory, "PenImc_cor3.dll")) ? "present" : "MISSING";
            }
            catch (Exception)
            {
            }

            CrashLog.LogWarning(
                ex,
                "Pen/tablet support could not load its native DLL (a tablet device was announced) - ignored, the app does not use the pen; PenImc_cor3.dll is {Present} in {Dir} ({Runtime}). Later repeats are logged at Debug only (3.9.14)",
                dllState,
                baseDirectory,
                System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        }

        // ====================================================================
        //                         PREVIOUS-RUN DIAGNOSIS
        // ====================================================================

        // Per-user data under <Roaming>\VeldeVia\logs.
        private string RunMarkerPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeldeVia", "logs", "run-in-progress.marker");
            }
        }

        // Written at startup, cleared at the top of every OnExit. Still on
        // disk next launch means the process died without unwinding - the class
        // of death no log line can announce - and if the breadcrumb then still
        // reads detect=running or negotiating, it names the path that killed it.
        // (3.9.13)
        private void CheckPreviousRunEndedCleanly()
        {
            try
            {
                var markerPath = RunMarkerPath;
                if (File.Exists(markerPath))
                {
                    string? previous = null;
                    // When the read fails, previous stays null. Diagnose still receives
                    // markerPresent true, so the hard exit is reported anyway.
                    try { previous = File.ReadAllText(markerPath).Trim(); }
                    catch
                    {
                        // Unreadable, but its presence still means a hard exit.
                    }

                    var logsDir = Path.GetDirectoryName(markerPath);
                    var video = CrashBreadcrumb.Read(logsDir);
                    ReportPreviousRun(
                        PreviousRunDiagnosis.Diagnose(markerPresent: true, previous, video, AppVersion.Current),
                        previous ?? "(unreadable)",
                        video);
                }

                // The directory is created unconditionally, so the first-ever run can write its
                // marker even when the logs folder does not exist yet.
                var directory = Path.GetDirectoryName(markerPath)!;
                Directory.CreateDirectory(directory);

                // The video breadcrumb shares this directory.
                CrashBreadcrumb.UseDirectory(directory);
                _runMarkerText = $"pid {Environment.ProcessId} started {DateTime.UtcNow:O} on {Environment.MachineName}, " +
                    $"VeldeVia {AppVersion.Current}";
                // This runs on every start and overwrites any marker left by the previous run,
                // once that marker has been reported.
                File.WriteAllText(markerPath, _runMarkerText);
            }
            catch (Exception ex)
            {
                // Losing the marker costs diagnosis, not operation - stay quiet.
                CrashLog.LogDebug(ex, "Could not maintain the run marker");
            }
        }

        // An update force-kills the previous run, so a version change is
        // reported as an upgrade rather than as a crash. (3.9.14)
        private static void ReportPreviousRun(PreviousRunVerdict verdict, string previous, string? video)
        {
            // A breadcrumb flagged as predating the run is still shown, but annotated, so it is
            // not taken for what the dead run was doing.
            var videoText = video is null
                ? "(no video state recorded)"
                : verdict.BreadcrumbPredatesRun
                    ? video + " [NOTE: written BEFORE that run started, so it is left over from an earlier run and is not what this one was doing]"
                    : video;

            // Only the Upgraded outcome is logged at Information; every other verdict falls
            // through to the Error report.
            if (verdict.Outcome == PreviousRunOutcome.Upgraded)
            {
                CrashLog.LogInformation(
                    "The previous run was replaced by an update rather than crashing: it recorded version {Previous}, and this build is {Current}. The installer force-kills the client so it can replace the binaries, so an unclean exit is expected here and is NOT a fault. (A genuine crash in the moments before the update would look identical from here.) Video pipeline: {Video}",
                    verdict.PreviousVersion, AppVersion.Current, videoText);
                return;
            }

            CrashLog.LogError(
                "The previous run did NOT shut down cleanly — no managed exception was recorded, so it terminated without unwinding (native fault, FailFast, or kill). Previous run: {Previous}. Video pipeline at the time: {Video}",
                previous, videoText);
        }

        // Folder the WER crash dumps are written to.
        private static string CrashDumpsDir => CrashDumpInventory.Directory;

        private void LogCrashDumpState()
        {
            try
            {
                // LocalMachine is read without write access, so this works unelevated. A missing
                // key returns null rather than throwing.
                using var localDumps = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\VeldeVia.exe");

                if (localDumps is null)
                {
                    CrashLog.LogWarning(
                        "WER local crash dumps are NOT armed for this process (no LocalDumps registry key) — a native crash will leave no minidump. Normal for an XCOPY/dev run; on an installed build it means the registration is missing. Dumps would go to {Dir}",
                        CrashDumpsDir);
                }
                else
                {
                    CrashLog.LogInformation(
                        "WER local crash dumps are armed: folder={Folder}, type={Type} — native faults are captured and ship with the log bundle",
                        localDumps.GetValue("DumpFolder") as string ?? CrashDumpsDir,
                        localDumps.GetValue("DumpType"));
                }

                var dumps = CrashDumpInventory.Count(CrashDumpsDir);

                if (dumps.Usable > 0)
                {
                    CrashLog.LogWarning(
                        "{Count} crash dump(s) present in {Dir} from an earlier native crash — they are included in the log export",
                        dumps.Usable, CrashDumpsDir);
                }

                // Logged as Information: at Warning level a healthy machine
                // would log one of these on every single start, which would
                // train everyone to ignore the warnings we want them to read.
                if (dumps.Empty > 0)
                {
                    CrashLog.LogInformation(
                        "{Count} zero-byte dump(s) in {Dir} are being ignored — WER created the file and then failed to write it, so there is nothing in them to collect",
                        dumps.Empty, CrashDumpsDir);
                }
            }
            catch (Exception ex)
            {
                CrashLog.LogDebug(ex, "Could not read the WER crash-dump configuration");
            }
        }

        // Removes the run marker on an orderly exit, including a session end
        // (logoff, restart, shutdown), so the next start does not report a
        // crash. (3.9.13)
        private void MarkCleanShutdown()
        {
            // File.Delete does not throw when the file is already absent, so calling it both here
            // and from OnSessionEnding is harmless.
            try { File.Delete(RunMarkerPath); }
            catch (Exception ex)
            {
                // When this happens the marker reads as a crash on the NEXT start
                // even though nothing went wrong - say so, rather than leaving a
                // misleading previous-run report with no way back to this one.
                CrashLog.LogWarning(ex, "Could not clear the run marker - the next start will misreport this exit as a crash");
            }
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            // The marker is deleted before base.OnSessionEnding runs, because the session may kill
            // the process without OnExit ever being reached. If a handler then sets Cancel, the
            // marker is written back below.
            MarkCleanShutdown();

            base.OnSessionEnding(e);

            // If the session end is cancelled the run goes on, so it must
            // keep its marker.
            if (e.Cancel && _runMarkerText is not null)
            {
                try { File.WriteAllText(RunMarkerPath, _runMarkerText); }
                catch (Exception ex)
                {
                    CrashLog.LogDebug(ex, "Could not restore the run marker after a cancelled session end");
                }
            }
        }

        // Runs on the UI thread (marshalled by Dispatcher.BeginInvoke from
        // the kernel event wait registration). Brings MainWindow forward.
        private void ActivateExistingWindow()
        {
            try
            {
                if (MainWindow is MainWindow main)
                {
                    main.BringToForeground();
                }
            }
            catch (Exception ex)
            {
                CrashLog.LogWarning(ex, "Failed to activate existing window");
            }
        }

        // ====================================================================
        //                  PER-USER INSTALL -> MACHINE INSTALL
        // ====================================================================

        // Starts the machine install with the same arguments, schedules the
        // removal of this per-user folder and exits.
        // Internal, not private, so a test can drive the handover-then-shutdown
        // sequence without spawning the process that is doing the test.
        internal void HandOverToMachineInstall(string machineFolder, IEnumerable<string> args)
        {
            // Open the single-instance gate so the started instance is not
            // told one is already running.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            // Dispose comes after ReleaseMutex, so the name is freed before the machine install
            // starts and tries to take the mutex.
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;

            try
            {
                // UseShellExecute is true, so the exe starts through the shell rather than as a
                // direct child process.
                Process.Start(new ProcessStartInfo(Path.Combine(machineFolder, "VeldeVia.exe"))
                {
                    UseShellExecute = true,
                    Arguments = string.Join(' ', args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a))
                });
            }
            catch
            {
                // Best effort.
            }

            // The self-removal is scheduled after the start attempt, and it runs even when the
            // start failed.
            PerUserInstallCleanup.StartSelfRemoval();

            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The marker is cleared first, so that even if something below fails, this exit is not
            // reported as a crash next time.
            MarkCleanShutdown();
            CrashLog.LogInformation("VeldeVia Client application exiting with code {ExitCode}", e.ApplicationExitCode);

            _uiHangWatchdog?.Dispose();
            base.OnExit(e);

            // A blocked background thread can keep the process alive after
            // the window is gone; end it outright.
            Process.GetCurrentProcess().Kill();
        }
    }
}
