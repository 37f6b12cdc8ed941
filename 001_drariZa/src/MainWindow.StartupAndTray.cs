/*
 * Handles the main window's startup, tray icon, background timers, recovery of the VPN when it is
 * wanted but not running, the per-user autostart entry and update checks. The constructor builds
 * the UI state synchronously, then queues an async bootstrap that checks service health, loads
 * devices and the dashboard, and may auto-connect. The server-catalog timer and access loops start
 * at once, while the 3-second recovery timer starts only after the bootstrap ends. Timer handlers
 * and the bootstrap share the in-flight flags, the recovery failure budget and the generation
 * counter to avoid overlapping work and to drop stale results.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

namespace drariZa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Service state as last seen by the recovery timer: set from a running status report, or
        /// cleared just before a recovery attempt.
        /// </summary>
        private bool _serviceModeAvailable;
        private bool _serviceIsRunning;
        private int _serviceActiveConfigDeviceId;
        private int _localActiveConfigDeviceId;
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        private bool _forceExit;
        private bool _exitStarted;
        private bool _updatingHomeDeviceSelection;
        private DispatcherTimer? _sidePanelAnimationTimer;
        private DispatcherTimer? _serverRefreshTimer;
        private DispatcherTimer? _desiredVpnRecoveryTimer;
        private DispatcherTimer? _windowsConnectIpHeartbeatTimer;
        private bool _serverRefreshInFlight;
        private bool _desiredVpnRecoveryInFlight;
        private bool _mainBusy;
        private int _desiredVpnRecoveryFailures;
        /// <summary>
        /// Generation counter for the wanted VPN state; RefreshDesiredVpnStateAsync copies it
        /// before awaiting and drops its result if the value has changed by the time the await
        /// returns.
        /// </summary>
        private int _desiredVpnGeneration;
        private bool _windowsConnectIpHeartbeatInFlight;
        private System.Windows.Forms.ToolStripMenuItem? _trayAutostartItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayConnectItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayStopItem;
        private bool _automaticUpdateCheckStarted;
        private bool _automaticUpdateNotificationShown;
        private bool _serviceStartupIssue;
        private bool _supportProfileEditing;
        private bool _handlingSessionExpired;
        private bool _vpnRouteConflict;
        private int _lastSupportMessageId;
        /// <summary>
        /// Side panel widths in device-independent pixels; the window starts with the collapsed
        /// width.
        /// </summary>
        private const double SidePanelExpandedWidth = 168;
        private const double SidePanelCollapsedWidth = 72;
        private const int SidePanelAnimationMs = 190;
        /// <summary>
        /// Per-user Windows Run key read and written for autostart; AutostartValueName also serves
        /// as the tray tooltip text.
        /// </summary>
        private const string AutostartRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AutostartValueName = "drariZa";
        internal const string MinimizedArgument = "--minimized";
        private DateTime _sidePanelAnimationStartedAt;
        private double _sidePanelAnimationFrom;
        private double _sidePanelAnimationTo;
        private double _sidePanelArrowFrom;
        private double _sidePanelArrowTo;
        /// <summary>
        /// Null when nothing is selected or when the selected item is not a VlessProfile.
        /// </summary>
        private VlessProfile? SelectedProfile => ProfilesList.SelectedItem as VlessProfile;

        private readonly CoreManager _manager = new();
        private readonly DrariZaServiceClient _serviceClient = new();
        private readonly SettingsManager _settings = new();
        private readonly ClientApi _clientApi = new();
        private readonly WindowsRouteSnapshotApi _windowsRouteSnapshotApi = new();
        private readonly WindowsConnectIpBillingApi _windowsConnectIpBillingApi = new();
        private readonly ClientDeviceApi _clientDeviceApi = new();
        private readonly SupportApi _supportApi = new();
        private readonly ServerCatalogApi _serverCatalogApi = new();
        private readonly RoutingPolicyApi _routingPolicyApi = new();
        private readonly NotificationsApi _notificationsApi = new();
        private readonly AdminMonitorApi _adminMonitorApi = new();
        private AppSettings _appSettings = new();
        private readonly ObservableCollection<VlessProfile> _profiles = new();
        private readonly ObservableCollection<HomeDeviceOption> _homeDeviceOptions = new();
        private readonly ObservableCollection<HomeDeviceOption> _homeDevicePickerOptions = new();
        private bool _sidePanelExpanded;
        /// <summary>
        /// Earliest time the next recovery attempt may run; MinValue means no deferral is pending.
        /// </summary>
        private DateTimeOffset _desiredVpnRecoveryNextAttemptAt = DateTimeOffset.MinValue;

        public MainWindow()
            : this(startMinimized: false)
        {
        }

        /// <summary>
        /// Named controls are used right after InitializeComponent, so it must stay first.
        /// </summary>
        public MainWindow(bool startMinimized)
        {
            InitializeComponent();
            ApplyStartupWindowBounds();
            if (startMinimized)
            {
                // A minimized start also hides the taskbar button, which leaves the tray icon as
                // the only entry point until ShowMainWindow restores it.
                ShowInTaskbar = false;
                WindowState = WindowState.Minimized;
            }
            InitTray();
            // Subscribed before settings load and bootstrap, so log lines from the manager reach
            // OnLog during startup.
            _manager.LogReceived += OnLog;
            ApplySidePanelFrame(SidePanelCollapsedWidth, 0, 0);
            LoadSettings();
            RefreshProfileList();
            HomeDeviceList.ItemsSource = _homeDevicePickerOptions;
            RefreshHomeDeviceSelector(Array.Empty<ClientDevice>());
            ApplySafeModeUi();
            UpdateUi();
            RenderDashboardFromCache();
            // The bootstrap is queued on the dispatcher so the constructor returns and the window
            // can appear before any network awaits; since the lambda is async void, every
            // exception is caught inside it.
            Dispatcher.BeginInvoke(new Action(async () => {
                try
                {
                    if (SafeRunMode.NoVpnActions)
                    {
                        SetMainStatus("Безопасный режим");
                        OnLog("[safe-mode] VPN actions disabled");
                    }
                    else
                    {
                        await CheckInitialServiceHealthAsync();
                    }
                    await RefreshHomeDevicesFromApiAsync(false);
                    await RefreshDashboardAsync(false);
                    UpdateUi();
                    if (!SafeRunMode.NoVpnActions)
                    {
                        // Connect when the user wants VPN on or auto-connect is enabled;
                        // skipped when a token is missing or VPN is already running.
                        if ((_appSettings.DesiredVpnOn || _appSettings.AutoConnectOnStart)
                            && !string.IsNullOrWhiteSpace(CurrentClientToken())
                            && !IsVpnRunningNow())
                        {
                            _appSettings.DesiredVpnOn = true;
                            SaveSettings();
                            await ConnectSelectedAsync();
                        }
                    }
                    ScheduleAutomaticUpdateCheck();
                }
                catch (Exception ex)
                {
                    OnLog("[startup] bootstrap failed reason=" + WindowsVpnLaunchPolicy.SafeReason(ex.Message));
                }
                finally
                {
                    // The recovery timer starts here, after the bootstrap either finishes or
                    // fails, so its first tick cannot race the initial service check or
                    // auto-connect.
                    StartDesiredVpnRecoveryTimer();
                }
            }));
            StartServerRefreshTimer();
            StartWindowsAccessLoops();
        }

        private void StartServerRefreshTimer()
        {
            _serverRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            // DispatcherTimer keeps ticking while the async handler awaits, so overlap is
            // prevented by the in-flight flag, not by the timer.
            _serverRefreshTimer.Tick += async (_, _) => await RefreshServerCatalogFromTimerAsync();
            _serverRefreshTimer.Start();
        }

        private async Task RefreshServerCatalogFromTimerAsync()
        {
            // A tick that arrives while the previous refresh is still running is skipped, not
            // queued.
            if (_serverRefreshInFlight)
            {
                return;
            }
            var token = CurrentClientToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            _serverRefreshInFlight = true;
            try
            {
                await RefreshServerCatalogAsync(token, false);
                // The cache timestamp is stored in round-trip "O" format and written only after a
                // successful refresh, because a failure jumps straight to the catch.
                _appSettings.ClientDashboardCacheUpdatedAtUtc = DateTime.UtcNow.ToString("O");
                SaveSettings();
            }
            catch (Exception ex)
            {
                OnLog("[servers] timer refresh failed: " + ex.Message);
            }
            finally
            {
                _serverRefreshInFlight = false;
            }
        }

        private void StartDesiredVpnRecoveryTimer()
        {
            _desiredVpnRecoveryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _desiredVpnRecoveryTimer.Tick += async (_, _) => await RefreshDesiredVpnStateAsync();
            _desiredVpnRecoveryTimer.Start();
        }

        private async Task RefreshDesiredVpnStateAsync()
        {
            // Guards against overlapping ticks; the flag is set only once a recovery attempt has
            // actually been decided on.
            if (_desiredVpnRecoveryInFlight)
            {
                return;
            }

            DrariZaServiceResponse? status;
            try
            {
                // If the service cannot be reached or the call throws, this tick does nothing and
                // the next tick, 3 seconds later, tries again.
                status = await _serviceClient.StatusAsync(1500);
            }
            catch
            {
                return;
            }

            // A running service means there is nothing to recover: its state is recorded and any
            // pending back-off is cleared.
            if (status?.Ok == true && status.IsRunning)
            {
                _serviceModeAvailable = true;
                _serviceIsRunning = true;
                _serviceActiveConfigDeviceId = status.ActiveConfigDeviceId;
                ResetDesiredVpnRecoveryBudget();
                return;
            }

            var recoveryNow = DateTimeOffset.UtcNow;
            var serviceRecoveryInFlight = WindowsDesiredVpnRecoveryPolicy.ServiceRecoveryInFlight(status?.ServiceHealth);
            // The policy receives every input that could block a fresh route request: wanted
            // state, safe mode, busy and in-flight flags, token presence, service status and
            // recovery health, and the back-off deadline.
            if (!WindowsDesiredVpnRecoveryPolicy.ShouldRequestFreshRoute(
                    _appSettings.DesiredVpnOn,
                    SafeRunMode.NoVpnActions,
                    _mainBusy,
                    _desiredVpnRecoveryInFlight,
                    !string.IsNullOrWhiteSpace(CurrentClientToken()),
                    status?.Ok == true,
                    status?.IsRunning == true,
                    serviceRecoveryInFlight,
                    recoveryNow,
                    _desiredVpnRecoveryNextAttemptAt))
            {
                return;
            }

            _desiredVpnRecoveryInFlight = true;
            // Copied before the await so the code below can detect a change made while the request
            // was in flight.
            int desiredGeneration = _desiredVpnGeneration;
            try
            {
                // Shown attempt number is the failure count plus one, capped at 5 to match the cap
                // on the failure counter: after 4 failures it logs 5, and after 5 it still logs 5.
                var attempt = Math.Min(5, _desiredVpnRecoveryFailures + 1);
                _serviceModeAvailable = true;
                // Service state is marked stopped before the attempt so other code sees no active
                // tunnel or config device while the route is being refreshed.
                _serviceIsRunning = false;
                _serviceActiveConfigDeviceId = 0;
                OnLog("[connect-ip] desired_state_authenticated_route_refresh begin attempt=" + attempt);

                var decision = await TryStartWindowsConnectIpSnapshotAsync();
                // The user may have stopped VPN while the request was in flight; such a
                // stop must not be undone by the recovery result.
                if (!_appSettings.DesiredVpnOn)
                {
                    OnLog("[connect-ip] desired_state_authenticated_route_refresh canceled_by_stop");
                    await StopVpnAsync("Отключаю VPN...");
                    ResetDesiredVpnRecoveryBudget();
                    return;
                }
                // A changed generation means another connect or stop took over; the result is
                // dropped and the budget is reset instead of counting it as a failure.
                if (desiredGeneration != _desiredVpnGeneration)
                {
                    OnLog("[connect-ip] desired_state_authenticated_route_refresh superseded");
                    ResetDesiredVpnRecoveryBudget();
                    return;
                }

                // Success requires both a ready route decision and a running VPN; any other
                // outcome counts as a failure and defers the next attempt.
                if (decision == WindowsConnectIpRouteDecision.ConnectIpReady && IsVpnRunningNow())
                {
                    ResetDesiredVpnRecoveryBudget();
                    OnLog("[connect-ip] desired_state_authenticated_route_refresh protected proof restored");
                    UpdateUi();
                    return;
                }

                RecordDesiredVpnRecoveryFailure();
            }
            catch (Exception ex)
            {
                OnLog("[connect-ip] desired_state_authenticated_route_refresh failed reason=" + WindowsVpnLaunchPolicy.SafeReason(ex.Message));
                RecordDesiredVpnRecoveryFailure();
            }
            finally
            {
                _desiredVpnRecoveryInFlight = false;
            }
        }

        private void ResetDesiredVpnRecoveryBudget()
        {
            _desiredVpnRecoveryFailures = 0;
            _desiredVpnRecoveryNextAttemptAt = DateTimeOffset.MinValue;
        }

        private void RecordDesiredVpnRecoveryFailure()
        {
            // The counter saturates at 5, so RetryDelaySeconds only ever gets a value from 1 to 5.
            _desiredVpnRecoveryFailures = Math.Min(5, _desiredVpnRecoveryFailures + 1);
            var delaySeconds = WindowsDesiredVpnRecoveryPolicy.RetryDelaySeconds(_desiredVpnRecoveryFailures);
            _desiredVpnRecoveryNextAttemptAt = DateTimeOffset.UtcNow.AddSeconds(delaySeconds);
            OnLog("[connect-ip] desired_state_authenticated_route_refresh deferred failure_count="
                + _desiredVpnRecoveryFailures
                + " delay_seconds="
                + delaySeconds);
        }

        private void ApplyStartupWindowBounds()
        {
            try
            {
                var workArea = SystemParameters.WorkArea;
                // Width is clamped between MinWidth and 1280 with a 20-pixel margin on each side;
                // on a 1366x728 work area the width is min(1280, 1326) = 1280 and the height is
                // min(720, 688) = 688, assuming the minimums are smaller.
                var targetWidth = Math.Min(1280, Math.Max(MinWidth, workArea.Width - 40));
                var targetHeight = Math.Min(720, Math.Max(MinHeight, workArea.Height - 40));
                Width = targetWidth;
                Height = targetHeight;
                // Centres the window in the work area, so with a 1366-pixel wide area and a
                // 1280-pixel window, Left is the work area's left edge plus 43.
                Left = workArea.Left + ((workArea.Width - Width) / 2);
                Top = workArea.Top + ((workArea.Height - Height) / 2);
            }
            catch
            {
                // If reading the work area fails, the window gets the full 1280x720 size and keeps
                // its default position.
                Width = 1280;
                Height = 720;
            }
        }

        private void EnsureAdminRights()
        {
            try
            {
                // An elevated process returns at once and shows no prompt.
                var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    return;
                }

                var exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(exe))
                {
                    AppDialog.Warning(this, "Права администратора", "Для подключения VPN запустите drariZa от имени администратора.");
                    return;
                }

                var result = AppDialog.Choice(
                    this,
                    "Нужны права администратора",
                    "Для подключения VPN Windows требует повышенные права: маршруты, сетевой туннель и системные процессы.\n\ndrariZa может перезапуститься от имени администратора автоматически.",
                    "Перезапустить",
                    "Продолжить без VPN",
                    "Закрыть");
                if (result == AppDialogChoice.Primary)
                {
                    // The "runas" verb with UseShellExecute asks Windows to restart the same
                    // executable elevated, and this instance then closes.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                    Close();
                }
                else if (result == AppDialogChoice.Secondary)
                {
                    Close();
                }
                else
                {
                    // Dismissing the dialog leaves the window open and shows the need for admin
                    // rights in the status line.
                    StatusBlock.Text = "Нужны права администратора";
                }
            }
            catch
            {
                AppDialog.Warning(this, "Права администратора", "Для подключения VPN запустите drariZa от имени администратора.");
            }
        }

        private void InitTray()
        {
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = LoadTrayIcon(),
                Text = AutostartValueName,
                Visible = true,
                ContextMenuStrip = BuildTrayMenu()
            };
            UpdateTrayAutostartState();
            _trayIcon.MouseClick += (_, e) =>
            {
                // Only a left click restores the window; a right click opens the context menu
                // through the NotifyIcon.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    ShowMainWindow();
                }
            };
        }

        private static System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Resources", "tray-logo.ico");
                if (File.Exists(path))
                {
                    return new System.Drawing.Icon(path);
                }
            }
            catch
            {
            }

            return System.Drawing.SystemIcons.Shield;
        }

        private System.Windows.Forms.ContextMenuStrip BuildTrayMenu()
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            // State is refreshed each time the menu opens, so the autostart check mark matches the
            // registry even if the Run value was changed outside the app.
            menu.Opening += (_, _) =>
            {
                UpdateTrayAutostartState();
                UpdateTraySafeModeState();
            };
            menu.Items.Add("Открыть", null, (_, _) => ShowMainWindow());
            _trayConnectItem = new System.Windows.Forms.ToolStripMenuItem("Подключиться");
            _trayConnectItem.Click += async (_, _) => await RequestVpnOnAsync();
            menu.Items.Add(_trayConnectItem);
            _trayStopItem = new System.Windows.Forms.ToolStripMenuItem("Остановить");
            _trayStopItem.Click += (_, _) => StopVpn();
            menu.Items.Add(_trayStopItem);
            // Adding a configuration runs through the window's Dispatcher, so AddLinkProfile runs
            // on the WPF UI thread.
            menu.Items.Add("Добавить конфигурацию", null, (_, _) => Dispatcher.Invoke(AddLinkProfile));
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _trayAutostartItem = new System.Windows.Forms.ToolStripMenuItem("Автозапуск")
            {
                CheckOnClick = false
            };
            _trayAutostartItem.Click += (_, _) => ToggleUiAutostart();
            menu.Items.Add(_trayAutostartItem);
            menu.Items.Add("Проверить обновления", null, async (_, _) => await RunManualUpdateCheckAsync());
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Выйти", null, (_, _) => ExitApp());
            UpdateTraySafeModeState();
            return menu;
        }

        public void ShowMainWindow()
        {
            // Restores the taskbar button that a minimized start hid, then shows, un-minimizes and
            // focuses the window.
            ShowInTaskbar = true;
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void ApplySafeModeUi()
        {
            if (!SafeRunMode.NoVpnActions)
            {
                return;
            }

            // Each control update has its own try, so a failure on one control does not skip the
            // others.
            try { SafeModeBanner.Visibility = Visibility.Visible; } catch { }
            try { AutoConnectCheck.IsEnabled = false; } catch { }
            try { ConnectButton.IsEnabled = false; } catch { }
            try { ConnectButton.Content = "Проверка"; } catch { }
            try { PowerHintBlock.Text = "VPN-действия отключены для проверки интерфейса"; } catch { }
            UpdateTraySafeModeState();
        }

        private void UpdateTraySafeModeState()
        {
            if (!SafeRunMode.NoVpnActions)
            {
                // Null checks cover calls made before BuildTrayMenu has created the items.
                if (_trayConnectItem != null) _trayConnectItem.Enabled = true;
                if (_trayStopItem != null) _trayStopItem.Enabled = true;
                return;
            }

            if (_trayConnectItem != null) _trayConnectItem.Enabled = false;
            if (_trayStopItem != null) _trayStopItem.Enabled = false;
        }

        /// <summary>
        /// Returns false outside safe mode so the caller can go on; in safe mode it logs the
        /// action, updates the status, shows a dialog, re-applies the safe-mode UI and returns
        /// true.
        /// </summary>
        private bool BlockVpnActionInSafeMode(string action)
        {
            if (!SafeRunMode.NoVpnActions)
            {
                return false;
            }

            const string message = "VPN-действия отключены для проверки интерфейса";
            OnLog("[safe-mode] blocked " + action);
            SetMainStatus(message);
            try { PowerHintBlock.Text = message; } catch { }
            AppDialog.Info(this, "Безопасный режим", message);
            ApplySafeModeUi();
            return true;
        }

        private void ToggleUiAutostart()
        {
            try
            {
                // The new state is the opposite of what the registry now says, not of the menu's
                // check mark.
                SetUiAutostartEnabled(!IsUiAutostartEnabled());
            }
            catch (Exception ex)
            {
                OnLog("[autostart] " + ex.Message);
                AppDialog.Warning(this, "Автозапуск", "Не удалось изменить автозапуск. Попробуйте ещё раз.");
            }
            finally
            {
                // Runs after both success and failure, so the check mark always reflects the
                // registry's actual state.
                UpdateTrayAutostartState();
            }
        }

        private void UpdateTrayAutostartState()
        {
            if (_trayAutostartItem == null)
            {
                return;
            }

            try
            {
                _trayAutostartItem.Checked = IsUiAutostartEnabled();
            }
            catch
            {
                // If the registry cannot be read, autostart is shown as off.
                _trayAutostartItem.Checked = false;
            }
        }

        private static bool IsUiAutostartEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(AutostartRegistryPath, false);
            var value = key?.GetValue(AutostartValueName) as string;
            // Any Run value containing "drariZa.exe", in any letter case, counts as enabled; a
            // missing key or value makes the comparison null >= 0, which is false.
            return value?.IndexOf("drariZa.exe", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void SetUiAutostartEnabled(bool enabled)
        {
            // Opens the Run key for writing, or creates it if it does not exist.
            using var key = Registry.CurrentUser.OpenSubKey(AutostartRegistryPath, true)
                ?? Registry.CurrentUser.CreateSubKey(AutostartRegistryPath, true);
            if (key == null)
            {
                throw new InvalidOperationException("HKCU Run key is unavailable.");
            }

            if (enabled)
            {
                key.SetValue(AutostartValueName, BuildUiAutostartCommand(), RegistryValueKind.String);
            }
            else
            {
                // The false argument makes deleting a value that is already absent a no-op instead
                // of an exception.
                key.DeleteValue(AutostartValueName, false);
            }
        }

        private static string BuildUiAutostartCommand()
        {
            // The command always points at drariZa\drariZa.exe under Program Files, for example
            // "C:\Program Files\drariZa\drariZa.exe" --minimized, whatever path the app is running
            // from.
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AutostartValueName, "drariZa.exe");
            return "\"" + exe + "\" " + MinimizedArgument;
        }

        private void ScheduleAutomaticUpdateCheck()
        {
            // The flag keeps the automatic check to once per window, even if this is called again.
            if (_automaticUpdateCheckStarted)
            {
                return;
            }

            _automaticUpdateCheckStarted = true;
            // Fire-and-forget: the task is discarded, so RunAutomaticUpdateCheckAsync must catch
            // its own exceptions, which it logs.
            _ = RunAutomaticUpdateCheckAsync();
        }

        private async Task RunAutomaticUpdateCheckAsync()
        {
            try
            {
                // The 8-second delay pushes the check past the startup work that has just run.
                await Task.Delay(TimeSpan.FromSeconds(8));
                var result = await UpdateChecker.CheckAsync();
                // The result is shown through the window's dispatcher so the UI is updated on its
                // own thread.
                await Dispatcher.InvokeAsync(() => ShowUpdateCheckResult(result, manual: false));
            }
            catch (Exception ex)
            {
                OnLog("[update] " + ex.Message);
            }
        }

        private async Task RunManualUpdateCheckAsync()
        {
            try
            {
                // The window is brought forward first so the progress text and the result are
                // visible even when the check is started from the tray.
                ShowMainWindow();
                StatusBlock.Text = "Проверяю обновления...";
                var result = await UpdateChecker.CheckAsync();
                ShowUpdateCheckResult(result, manual: true);
            }
            finally
            {
                // Runs after the result is shown or the check throws, replacing the progress text
                // with the current connection status.
                StatusBlock.Text = IsVpnRunningNow() ? "Подключено" : "Готов";
            }
        }
    }
}
