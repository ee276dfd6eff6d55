/*
 * Drives the Setup window of a bootstrapper through several pages (ready to install, uninstall
 * confirmation, update of an older per-machine copy, maintenance, automatic install and the result
 * page) by reconfiguring one shared set of controls. Button handlers pass the user's choices on to
 * the bootstrapper held in _ba. The _installing flag blocks Cancel and window closing while work
 * runs. The mode flags _machineUpdateMode, _scopeOffered and _uninstallMode decide which branch
 * InstallButton_Click takes. Placement code keeps the window on the work area, and
 * _programmaticMove tells code-driven moves apart from user drags. Progress reaches a model
 * through UpdateProgress and is redrawn by a 200 ms timer until ShowResult ends the run.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;

namespace VeldeVia.BootstrapperApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When true the Install window shows the Details toggle while progress runs.
        /// </summary>
        public const bool DetailsFeatureEnabled = true;

        /// <summary>Extra window height (dip) when the Details pane is expanded.</summary>
        private const double DetailsExtraHeight = 170.0;

        /// <summary>
        /// Receives every decision the window collects (install, uninstall, update, open, close);
        /// assigned once in the constructor.
        /// </summary>
        private readonly VeldeViaBootstrapper _ba;
        /// <summary>
        /// While true, OnClosing cancels the close and CloseButton_Click ignores clicks. The
        /// methods that start work set it; ShowResult and the two problem methods clear it.
        /// </summary>
        private bool _installing;
        /// <summary>
        /// Set by the first LocationChanged handler after a user drag; EnsureVisibleOnScreen then
        /// clamps the window instead of centering it. No member here clears it again.
        /// </summary>
        private bool _userMoved;
        /// <summary>
        /// Raised around moves and Height changes made by code so that neither LocationChanged
        /// handler treats them as the user's doing.
        /// </summary>
        private bool _programmaticMove;
        private bool _detailsShown;
        /// <summary>
        /// The mode flags are tested in InstallButton_Click in a fixed order: machine update first,
        /// then the for-everyone choice, then uninstall.
        /// </summary>
        private bool _uninstallMode;
        private bool _machineUpdateMode;

        /// <summary>Supplies the percentage shown on the progress bar.</summary>
        private readonly InstallProgressModel _progressModel = new InstallProgressModel();
        /// <summary>
        /// Started at construction; its elapsed time is handed to the model both when progress
        /// changes and on every render, so the model sees one timeline.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _progressClock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Created lazily by the first UpdateProgress call and stopped in ShowResult.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _progressTimer;
        /// <summary>
        /// Last percentage drawn. Starting at -1 means a first value of 0 or more differs and gets
        /// drawn.
        /// </summary>
        private int _renderedProgress = -1;

        /// <summary>Height added when the each-or-all scope panel is offered.</summary>
        private const double ScopeExtraHeight = 96.0;
        /// <summary>
        /// Set only when OnReadyToInstall reveals the scope panel; until then EveryoneChosen is
        /// false whatever the radios hold.
        /// </summary>
        private bool _scopeOffered;
        /// <summary>The Windows elevation shield, loaded at runtime. Frozen;
        /// null if the stock icon is unavailable (the badge is then simply absent).</summary>
        private readonly System.Windows.Media.ImageSource? _shield = ShieldIcon();

        /// <summary>
        /// Wires both scope radios to ApplyScope and adds two LocationChanged handlers: the first
        /// records that the user placed the window, the second re-homes a window dragged mostly off
        /// the work area.
        /// </summary>
        public MainWindow(VeldeViaBootstrapper ba)
        {
            _ba = ba;
            InitializeComponent();
            ForMeRadio.Checked += (_, _) => ApplyScope();
            EveryoneRadio.Checked += (_, _) => ApplyScope();
            LicenseLink.NavigateUri = new Uri(VeldeVia.Shared.Configuration.SiteUrls.Eula);

            // Remember when the user has placed the window themselves.
            LocationChanged += (_, _) =>
            {
                // IsLoaded skips the placement made during startup, and _programmaticMove skips
                // moves made by EnsureVisibleOnScreen or by height changes.
                if (IsLoaded && !_programmaticMove
                    && WindowState == WindowState.Normal
                    && Left > -30000 && Top > -30000) // ignore the off-screen coordinates used while minimized
                {
                    _userMoved = true;
                }
            };

            // Restoring from minimized re-runs placement, because EnsureVisibleOnScreen does
            // nothing while the window is not Normal.
            StateChanged += (_, _) =>
            {
                if (WindowState == WindowState.Normal)
                {
                    // Returned from minimized: re-place.
                    ScheduleEnsureVisible();
                }
            };
            // Second handler: a user drag that leaves less than half the window on the work area
            // schedules a re-placement, which then centers it.
            LocationChanged += (_, _) =>
            {
                // Re-home only a Normal window that is less than half visible.
                if (!IsLoaded || _programmaticMove
                    || WindowState != WindowState.Normal || Left <= -30000 || Top <= -30000)
                {
                    return;
                }

                System.Windows.Rect work = SystemParameters.WorkArea;
                // ActualWidth is 0 or NaN before the first layout pass, so the declared Width
                // stands in until then; the height is handled the same way.
                double w = double.IsNaN(ActualWidth) || ActualWidth <= 0 ? Width : ActualWidth;
                double h = double.IsNaN(ActualHeight) || ActualHeight <= 0 ? Height : ActualHeight;
                var visible = System.Windows.Rect.Intersect(new System.Windows.Rect(Left, Top, w, h), work);
                // Rect.Intersect yields Rect.Empty when nothing overlaps. Example: a 400x300
                // window with a 100x300 strip on the work area shows 30,000 of 120,000 units,
                // under the 60,000 threshold, so it is re-homed.
                if (visible == System.Windows.Rect.Empty
                    || visible.Width * visible.Height < 0.5 * w * h)
                {
                    ScheduleEnsureVisible();
                }
            };
        }

        /// <summary>
        /// Runs EnsureVisibleOnScreen once the pending layout has run and again
        /// after 300 ms and 1200 ms, so a size that is still settling is measured again.
        /// </summary>
        private void ScheduleEnsureVisible()
        {
            // Background priority runs after pending layout, so ActualWidth and ActualHeight
            // already include a Height change made just before the call.
            Dispatcher.BeginInvoke(new Action(EnsureVisibleOnScreen),
                System.Windows.Threading.DispatcherPriority.Background);

            // Each call starts two new one-shot timers; repeated calls add independent timers, and
            // each of them stops itself after its single tick.
            foreach (int delayMs in new[] { 300, 1200 })
            {
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(delayMs)
                };
                // The sender is the timer itself; stopping it on the first tick makes it fire only
                // once.
                timer.Tick += (s, _) =>
                {
                    ((System.Windows.Threading.DispatcherTimer)s!).Stop();
                    EnsureVisibleOnScreen();
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Makes sure the Setup window is on the visible work area: a window the
        /// user never moved, or one less than half visible, is centered; a
        /// user-placed window is clamped inside the work area.
        /// </summary>
        private void EnsureVisibleOnScreen()
        {
            // Minimized and maximized windows are left alone; a return to Normal reschedules
            // through StateChanged.
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            // Held for the whole body so the Left and Top assignments do not set _userMoved;
            // finally lowers it even if an assignment throws.
            _programmaticMove = true;
            try
            {
                System.Windows.Rect work = SystemParameters.WorkArea;
                double w = double.IsNaN(ActualWidth) || ActualWidth <= 0 ? Width : ActualWidth;
                double h = double.IsNaN(ActualHeight) || ActualHeight <= 0 ? Height : ActualHeight;

                var visible = System.Windows.Rect.Intersect(new System.Windows.Rect(Left, Top, w, h), work);
                bool offscreen = visible == System.Windows.Rect.Empty
                    || visible.Width * visible.Height < 0.5 * w * h;

                if (!_userMoved || offscreen)
                {
                    // Never placed by the user, or mostly off-screen: center on the work area.
                    Left = work.Left + (work.Width - w) / 2;
                    // Example: a work area of 0,0,1920x1040 and a 500x400 window give Left 710 and
                    // Top 320.
                    Top = work.Top + (work.Height - h) / 2;
                }
                else
                {
                    // User-placed and mostly visible: clamp inside the work area.
                    Left = Math.Min(Math.Max(Left, work.Left), Math.Max(work.Left, work.Right - w));
                    // The inner Max pulls an edge back onto the work area and the outer Min keeps
                    // the far edge inside it. Example: Left -50, width 500, work area 0..1920
                    // gives Min(Max(-50,0), 1420) = 0. If the window is wider than the work area,
                    // the bound falls back to work.Left so the left edge stays visible.
                    Top = Math.Min(Math.Max(Top, work.Top), Math.Max(work.Top, work.Bottom - h));
                }
            }
            finally
            {
                _programmaticMove = false;
            }
        }

        public bool SendLogChecked
        {
            // IsChecked is a nullable bool; comparing with true turns both false and an
            // indeterminate null into false.
            get => SendLogCheck.IsChecked == true;
            set => SendLogCheck.IsChecked = value;
        }

        public bool LaunchChecked => LaunchCheck.IsChecked == true;

        public bool DesktopShortcutChecked
        {
            get => DesktopShortcutCheck.IsChecked == true;
            set => DesktopShortcutCheck.IsChecked = value;
        }

        public string InstallPath
        {
            get => InstallPathBox.Text;
            set => InstallPathBox.Text = value;
        }

        public bool RemoveDataChecked => RemoveDataCheck.IsChecked == true;

        /// <summary>Switches the window to its Remove-account-data confirmation page.</summary>
        public void OnUninstallConfirm(bool perUser = false)
        {
            // Makes InstallButton_Click take the uninstall branch, unless a machine-update or
            // for-everyone branch is active, since those are tested first.
            _uninstallMode = true;
            if (perUser)
            {
                // Only the per-user case replaces the note; otherwise the text set in the markup
                // stays.
                RemoveDataNote.Text = "Deletes your saved VeldeVia settings and logs. "
                    + "This computer's VeldeVia ID is kept. Leave unchecked if you plan to reinstall.";
            }
            HeaderTitle.Text = "Uninstall VeldeVia";
            HeaderSubtitle.Text = "Remove VeldeVia from your computer.";
            StageText.Text = "VeldeVia will be removed from this computer.";

            LaunchCheck.Visibility = Visibility.Collapsed;
            DesktopShortcutCheck.Visibility = Visibility.Collapsed;
            SendLogCheck.Visibility = Visibility.Collapsed;
            LogNote.Visibility = Visibility.Collapsed;
            LicenseLine.Visibility = Visibility.Collapsed;
            InstallLocationPanel.Visibility = Visibility.Collapsed;

            RemoveDataCheck.Visibility = Visibility.Visible;
            RemoveDataNote.Visibility = Visibility.Visible;

            InstallButton.Content = "Uninstall";
            InstallButton.IsEnabled = true;
            InstallButton.Visibility = Visibility.Visible;

            ScheduleEnsureVisible();
        }

        /// <summary>
        /// Switches the window to its ready-to-install confirmation page and,
        /// the first time it is asked to, offers the for-me / for-everyone choice.
        /// </summary>
        /// <param name="forMeInstalled">True when THIS user already owns a VeldeVia
        /// copy.</param>
        public void OnReadyToInstall(bool offerScope = false, bool forMeInstalled = false,
            bool everyone = false)
        {
            // Default text, replaced below when this user already has a copy.
            StageText.Text = "Ready to install VeldeVia on this computer.";

            // The visibility test lets the scope block run only once, so later calls keep the
            // panel, the user's radio choice and the added height.
            if (offerScope && ScopePanel.Visibility != Visibility.Visible)
            {
                _scopeOffered = true;
                if (forMeInstalled)
                {
                    StageText.Text = "VeldeVia is installed for you on this computer.";
                    ForMeNote.Text = "Updates the copy installed for you. "
                        + "No administrator permission needed.";
                }
                EveryoneShield.Source = _shield;
                ScopePanel.Visibility = Visibility.Visible;
                // Checking a radio raises Checked, and with it ApplyScope, only for a radio that
                // was not already checked; the explicit ApplyScope below covers the other case.
                EveryoneRadio.IsChecked = everyone;
                ForMeRadio.IsChecked = !everyone;
                // Keeps the height increase from counting as a user move.
                _programmaticMove = true;
                Height += ScopeExtraHeight;
                _programmaticMove = false;
                ApplyScope();
            }
            InstallButton.IsEnabled = true;
            ScheduleEnsureVisible();
        }

        /// <summary>True while the scope panel has been offered and "for everyone"
        /// is picked.</summary>
        private bool EveryoneChosen => _scopeOffered && EveryoneRadio.IsChecked == true;

        /// <summary>Reshapes the window for the chosen scope. For everyone, the
        /// install directory and launch controls are hidden and Accept carries the shield.</summary>
        private void ApplyScope()
        {
            // Before the panel is offered this is false, so the window keeps its per-user layout.
            bool everyone = EveryoneChosen;
            InstallLocationPanel.Visibility = everyone ? Visibility.Collapsed : Visibility.Visible;
            LaunchCheck.Visibility = everyone ? Visibility.Collapsed : Visibility.Visible;
            InstallButton.Content = everyone ? ShieldContent("Accept") : "Accept";
            // A NaN width lets the button grow to fit the shield and its label, with side padding
            // in place of the thin default.
            InstallButton.Width = everyone ? double.NaN : ScopeExtraHeight;
            InstallButton.Padding = everyone
                ? new Thickness(12, 0, 12, 0) : new Thickness(1);
        }

        /// <summary>The per-machine install was refused. The window resets here
        /// with the reason and lets the user try again, possibly as a per-user install.</summary>
        public void ShowScopeProblem(string message)
        {
            // Unlocks the choices so the user can switch scope and press Accept again; ApplyScope
            // then restores the controls that match the current radio.
            _installing = false;
            Progress.Visibility = Visibility.Collapsed;
            ProgressText.Visibility = Visibility.Collapsed;

            ScopePanel.IsEnabled = true;
            SendLogCheck.IsEnabled = true;
            DesktopShortcutCheck.IsEnabled = true;
            LaunchCheck.IsEnabled = true;

            StageText.Text = "Choose who to install VeldeVia for.";
            ResultText.Visibility = Visibility.Visible;
            ResultText.Text = message;
            ResultText.Foreground = Brushes.Firebrick;

            InstallButton.Visibility = Visibility.Visible;
            InstallButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
            ClearCancelTooltip();
            ApplyScope();
            Activate();
        }

        /// <summary>The per-machine install is running: lock the window while
        /// it is in progress.</summary>
        public void OnAllUsersStarted()
        {
            // Marks the run as busy and locks every choice; the bar stays indeterminate because no
            // percentage is fed for this path here.
            _installing = true;
            InstallButton.IsEnabled = false;
            ScopePanel.IsEnabled = false;
            SendLogCheck.IsEnabled = false;
            DesktopShortcutCheck.IsEnabled = false;
            ResultText.Visibility = Visibility.Collapsed;
            InstallLocationPanel.Visibility = Visibility.Collapsed;
            StageText.Text = "Installing for everyone on this computer. Approve the Windows prompt, "
                + "then follow the VeldeVia Setup window.";
            Progress.Visibility = Visibility.Visible;
            Progress.IsIndeterminate = true;
            LockCancelWhileWorking();
        }

        /// <summary>"Shield + label" button content.</summary>
        private object ShieldContent(string text)
        {
            // A new panel is built on each call because a WPF element can have only one parent;
            // the frozen shield image can be shared by all of them.
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            // When the icon could not be loaded the button shows only its label.
            if (_shield is not null)
            {
                content.Children.Add(new Image
                {
                    Source = _shield,
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return content;
        }

        /// <summary>
        /// Returns an HRESULT, where 0 means success; ShieldIcon treats anything else as
        /// unavailable.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SHGetStockIconInfo(uint siid, uint uFlags,
            ref SHSTOCKICONINFO psii);

        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct SHSTOCKICONINFO
        {
            /// <summary>
            /// Must hold the structure's size before the call; ShieldIcon fills it with
            /// Marshal.SizeOf.
            /// </summary>
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysImageIndex;
            public int iIcon;
            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }

        /// <summary>
        /// Frees the icon handle that SHGetStockIconInfo hands back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>Stock icon 77 is SIID_SHIELD, the elevation shield.
        /// Returns it as a frozen bitmap, or null if it is unavailable.</summary>
        private static System.Windows.Media.ImageSource? ShieldIcon()
        {
            // Any failure returns null, so _shield is null and every shield badge is simply left
            // out.
            try
            {
                var info = new SHSTOCKICONINFO
                {
                    cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<SHSTOCKICONINFO>()
                };
                // SHGSI_ICON (0x100) | SHGSI_SMALLICON (0x1)
                if (SHGetStockIconInfo(77, 0x101, ref info) != 0 || info.hIcon == IntPtr.Zero)
                {
                    return null;
                }
                try
                {
                    // The finally block releases the icon handle whether or not the conversion
                    // succeeds, and Freeze makes the image read-only so one instance can serve
                    // every badge.
                    var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        info.hIcon, System.Windows.Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    src.Freeze();
                    return src;
                }
                finally
                {
                    DestroyIcon(info.hIcon);
                }
            }
            catch
            {
                return null; // no badge is better than a crash
            }
        }

        /// <summary>Lets the automatic-upgrade wait loop write its current step
        /// without touching the window's widget internals.</summary>
        public void SetStage(string text)
        {
            // Only the stage text changes; visibility and enabled state stay as they are.
            StageText.Text = text;
        }

        /// <summary>
        /// A per-machine install exists but is older: offer to update it (behind
        /// the administrator prompt) or to open the current version instead.
        /// </summary>
        public void OnMachineInstallOutdated(string installedVersion, string setupVersion)
        {
            // Makes InstallButton_Click request the update, and makes CloseButton_Click open the
            // installed copy while the button still reads "Open current version".
            _machineUpdateMode = true;
            HeaderTitle.Text = "Update VeldeVia";
            HeaderSubtitle.Text = "Version " + installedVersion + " is installed for all users on this computer.";
            StageText.Text = $"VeldeVia {installedVersion} is installed for everyone on this computer "
                + $"and updates itself automatically. Update now installs {setupVersion} at once. "
                + "Windows will ask for administrator permission.";

            InstallLocationPanel.Visibility = Visibility.Collapsed;
            LaunchCheck.Visibility = Visibility.Collapsed;
            DesktopShortcutCheck.Visibility = Visibility.Collapsed;
            SendLogCheck.Visibility = Visibility.Collapsed;
            LogNote.Visibility = Visibility.Collapsed;
            LicenseLine.Visibility = Visibility.Collapsed;
            InstallButton.Content = ShieldContent("Update now");
            InstallButton.Width = double.NaN;
            InstallButton.Padding = new Thickness(14, 0, 14, 0);
            InstallButton.IsEnabled = true;
            InstallButton.Visibility = Visibility.Visible;

            // Declining goes through CloseButton_Click, which opens the current version.
            CloseButton.Content = "Open current version";
            CloseButton.Width = double.NaN;
            CloseButton.Padding = new Thickness(10, 0, 10, 0);
            // Enter triggers the decline path (open current version), not the update.
            CloseButton.IsDefault = true;

            ScheduleEnsureVisible();
        }

        /// <summary>The update was refused: reset and let the user try again;
        /// Close still opens the current version.</summary>
        public void ShowMachineUpdateProblem(string message)
        {
            // _machineUpdateMode stays set, so the next click on "Try again" requests the update
            // again, and Close still opens the installed copy.
            _installing = false;
            Progress.Visibility = Visibility.Collapsed;
            ProgressText.Visibility = Visibility.Collapsed;
            ResultText.Visibility = Visibility.Visible;
            ResultText.Text = message;
            ResultText.Foreground = Brushes.Firebrick;
            InstallButton.Content = ShieldContent("Try again");
            InstallButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
            ClearCancelTooltip();
            Activate();
        }

        /// <summary>
        /// A maintenance pass is running: lock the window so nothing can close it mid-flight.
        /// </summary>
        public void OnMaintenance(string headerTitle, string stage)
        {
            // Blocks closing for the whole maintenance pass, and the Install button is hidden so
            // no other action can start.
            _installing = true;
            HeaderTitle.Text = headerTitle;
            HeaderSubtitle.Visibility = Visibility.Collapsed;
            StageText.Text = stage;
            LaunchCheck.Visibility = Visibility.Collapsed;
            DesktopShortcutCheck.Visibility = Visibility.Collapsed;
            SendLogCheck.Visibility = Visibility.Collapsed;
            LogNote.Visibility = Visibility.Collapsed;
            LicenseLine.Visibility = Visibility.Collapsed;
            InstallButton.Visibility = Visibility.Collapsed;
            LockCancelWhileWorking();
            BeginProgress();
            ScheduleEnsureVisible();
        }

        /// <summary>Greys out the Cancel button while Setup is busy and explains
        /// why in its tooltip.</summary>
        private void LockCancelWhileWorking()
        {
            CloseButton.IsEnabled = false;
            CloseButton.ToolTip = "Setup cannot be cancelled while it is installing. It will finish shortly.";
            // WPF does not show tooltips on disabled elements by default; this makes the
            // explanation visible on the greyed-out button.
            ToolTipService.SetShowOnDisabled(CloseButton, true);
        }

        public void OnAutoInstalling()
        {
            _installing = true;
            StageText.Text = "Installing VeldeVia...";
            InstallButton.Visibility = Visibility.Collapsed;
            SendLogCheck.IsEnabled = false;
            LaunchCheck.IsEnabled = false;
            DesktopShortcutCheck.IsEnabled = false;
            LockCancelWhileWorking();
            BeginProgress();
            ScheduleEnsureVisible();
        }

        /// <summary>
        /// Starts as an indeterminate bar with the percent text hidden; RenderProgress switches to
        /// a determinate bar once the model reports it has started.
        /// </summary>
        public void BeginProgress()
        {
            InstallLocationPanel.Visibility = Visibility.Collapsed;
            Progress.Visibility = Visibility.Visible;
            Progress.IsIndeterminate = true;
            ProgressText.Visibility = Visibility.Collapsed;
            DetailsToggle.Visibility = DetailsFeatureEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Appends a line to the details log, dropping the oldest third once the
        /// log grows past 60,000 characters.
        /// </summary>
        public void AppendDetail(string line)
        {
            // Blank or whitespace-only lines are dropped.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            if (DetailsBox.Text.Length > 60000)
            {
                // Integer division sets the cut: at 60,001 characters, 20,000 are removed and
                // 40,001 remain. The cut may land in the middle of a line.
                DetailsBox.Text = DetailsBox.Text[(DetailsBox.Text.Length / 3)..];
            }

            // TrimEnd removes any trailing newline first, so each entry ends with exactly one.
            DetailsBox.AppendText(line.TrimEnd() + Environment.NewLine);

            // Auto-scrolls only while the pane is visible; opening the pane scrolls to the end
            // itself.
            if (_detailsShown)
            {
                DetailsBox.ScrollToEnd();
            }
        }

        private void DetailsToggle_Click(object sender, RoutedEventArgs e)
        {
            _detailsShown = !_detailsShown;
            DetailsPane.Visibility = _detailsShown ? Visibility.Visible : Visibility.Collapsed;
            DetailsToggle.Content = _detailsShown ? "Hide details" : "Show details";

            // Resize while staying put: keep the title bar where it is.
            _programmaticMove = true;
            // Hiding subtracts the same amount that showing added, returning the window to its
            // earlier height.
            Height += _detailsShown ? DetailsExtraHeight : -DetailsExtraHeight;
            _programmaticMove = false;
            ScheduleEnsureVisible();

            if (_detailsShown)
            {
                DetailsBox.ScrollToEnd();
            }
        }

        internal void UpdateProgress(Action<InstallProgressModel, TimeSpan> change)
        {
            // The caller changes the model through the delegate and gets the current elapsed time
            // with it.
            change(_progressModel, _progressClock.Elapsed);
            RenderProgress();
            // The timer, created on the first update, redraws every 200 ms, so a value that
            // depends on elapsed time keeps moving between updates.
            if (_progressTimer == null)
            {
                _progressTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(200)
                };
                _progressTimer.Tick += (_, _) => RenderProgress();
                _progressTimer.Start();
            }
        }

        private void RenderProgress()
        {
            // Nothing is drawn until the model has started, so the bar stays indeterminate.
            if (!_progressModel.HasStarted)
            {
                return;
            }
            int pct = _progressModel.Current(_progressClock.Elapsed);
            // The first real value turns the bar determinate and reveals the percent text.
            if (Progress.IsIndeterminate)
            {
                Progress.IsIndeterminate = false;
                Progress.Visibility = Visibility.Visible;
                ProgressText.Visibility = Visibility.Visible;
            }

            // An unchanged value is skipped so the 300 ms animation is not restarted on every
            // timer tick.
            if (pct == _renderedProgress)
            {
                return;
            }
            _renderedProgress = pct;
            var animation = new System.Windows.Media.Animation.DoubleAnimation(
                pct, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase()
            };
            // BeginAnimation replaces any running animation, easing from the currently shown value
            // toward pct.
            Progress.BeginAnimation(ProgressBar.ValueProperty, animation);
            ProgressText.Text = pct + "%";
        }

        public void ShowResult(bool success, string message)
        {
            _installing = false;

            // Bring the completion page out of the background.
            _programmaticMove = true;
            // Restoring from minimized raises StateChanged; the flag keeps the resulting position
            // change from counting as a user move.
            WindowState = WindowState.Normal;
            _programmaticMove = false;
            // Places the window at once, then again after layout settles at the scheduled delays.
            EnsureVisibleOnScreen();
            ScheduleEnsureVisible();
            Activate();

            // Stopped before the final render so a late tick cannot redraw over the result.
            _progressTimer?.Stop();
            if (success && _progressModel.HasStarted)
            {
                // On success the model is completed and drawn one last time. Otherwise passing
                // null removes the bar's animation and the bar and text are hidden.
                _progressModel.Completed();
                RenderProgress();
            }
            else
            {
                Progress.BeginAnimation(ProgressBar.ValueProperty, null);
                Progress.Visibility = Visibility.Collapsed;
                ProgressText.Visibility = Visibility.Collapsed;
            }
            SendLogCheck.IsEnabled = false;
            LaunchCheck.IsEnabled = false;
            DesktopShortcutCheck.IsEnabled = false;
            InstallButton.Visibility = Visibility.Collapsed;

            ResultText.Visibility = Visibility.Visible;
            ResultText.Text = message;
            ResultText.Foreground = success ? Brushes.ForestGreen : Brushes.Firebrick;

            CloseButton.Content = "Close";
            CloseButton.IsEnabled = true;
            ClearCancelTooltip();
            // A failure leaves the window open until the user closes it.
            if (success)
            {
                // Leave the success message up briefly, then close.
                var close = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.8)
                };
                // The timer stops itself before CloseUi so its close request runs only once.
                close.Tick += (_, _) =>
                {
                    close.Stop();
                    _ba.CloseUi();
                };
                close.Start();
            }
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before any branch so every path blocks Cancel and window closing while the
            // request runs.
            _installing = true;
            InstallButton.IsEnabled = false;
            LockCancelWhileWorking();

            // Update of an older per-machine install.
            if (_machineUpdateMode)
            {
                // The shield prompt is the single confirmation; no repeat dialog.
                ResultText.Visibility = Visibility.Collapsed;
                StageText.Text = "Updating for everyone on this computer. Approve the Windows prompt, "
                    + "then follow the VeldeVia Setup window.";
                Progress.Visibility = Visibility.Visible;
                Progress.IsIndeterminate = true;
                _ba.UpdateMachineInstall();
                return;
            }

            // For everyone: the log and shortcut choices travel with the per-machine install.
            if (EveryoneChosen)
            {
                // The log and shortcut choices are read here and passed to InstallForEveryone as
                // they stand at the click.
                bool sendLog = SendLogChecked;
                bool shortcut = DesktopShortcutChecked;
                OnAllUsersStarted();
                _ba.InstallForEveryone(sendLog, shortcut);
                return;
            }

            if (_uninstallMode)
            {
                // The checkbox is read before it is disabled and hidden.
                bool removeData = RemoveDataChecked;
                RemoveDataCheck.IsEnabled = false;
                RemoveDataCheck.Visibility = Visibility.Collapsed;
                RemoveDataNote.Visibility = Visibility.Collapsed;
                InstallButton.Visibility = Visibility.Collapsed;
                StageText.Text = "Removing VeldeVia...";
                BeginProgress();
                _ba.ConfirmUninstall(removeData);
                return;
            }

            SendLogCheck.IsEnabled = false;
            LaunchCheck.IsEnabled = false;
            DesktopShortcutCheck.IsEnabled = false;
            ScopePanel.IsEnabled = false;
            StageText.Text = "Installing VeldeVia...";
            BeginProgress();

            // The per-user install receives all four choices as they stand when the button was
            // clicked.
            _ba.PlanAndInstall(
                SendLogChecked,
                LaunchChecked,
                DesktopShortcutChecked,
                InstallPath);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while work runs, matching the disabled button.
            if (_installing)
            {
                return;
            }
            // Declining an update opens the current version.
            if (_machineUpdateMode && CloseButton.Content as string != "Close")
            {
                _ba.OpenMachineInstall();
                return;
            }
            _ba.CloseUi();
        }

        /// <summary>Removes the "can't cancel while working" explanation
        /// once Setup is no longer mid-install.</summary>
        private void ClearCancelTooltip()
        {
            CloseButton.ToolTip = null;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Choose Install Location"
                };

                // Only an existing folder is used as the starting directory; otherwise the dialog
                // picks its own.
                if (System.IO.Directory.Exists(InstallPathBox.Text))
                {
                    dialog.InitialDirectory = InstallPathBox.Text;
                }

                if (dialog.ShowDialog(this) == true)
                {
                    InstallPathBox.Text = dialog.FolderName;
                }
            }
            catch (Exception ex)
            {
                // Any failure to show the dialog becomes a warning box, and the typed path is left
                // as it was.
                MessageBox.Show(
                    this,
                    "Could not open the folder browser: " + ex.Message,
                    "VeldeVia Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the link to the default handler; failures are ignored.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                    {
                        UseShellExecute = true
                    });
            }
            catch
            {
                // Not worth disrupting the install flow over a missing browser.
            }

            // Marked handled so the hyperlink does not try to navigate on its own.
            e.Handled = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Title-bar and Alt+F4 closes are cancelled while work runs.
            if (_installing)
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
            // Once the window closes, the bootstrapper is told the UI is done, just as the Close
            // button does.
            _ba.CloseUi();
        }
    }
}
