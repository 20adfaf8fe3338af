/*
 * Runs a tray-resident window that listens to an analyzer on a serial port, cuts the incoming
 * bytes into frames, parses each frame, shows it, and forwards the parsed result to a remote
 * adapter, storing a copy in a local database when database logging is on. The constructor's call
 * order matters: controls are built first, then settings are loaded (or created on first run),
 * then ports, tray icon, notifications and the serial port are started in turn. Bytes arrive on
 * the port manager's thread and are marshalled to the UI thread; from there they go to the frame
 * extractor, then to ProcessReceivedMessage, which parses, displays, checks the adapter monitor's
 * online flag and sends and saves. All components share the one mutable _adapterConfig, which is
 * written back to settings whenever the port, baud rate or confirmation mode changes. The window's
 * close button only hides the form; real teardown runs when the tray Exit item or another non-user
 * close reason ends the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EasyAnalyzerGateway.Core.Communication;
using EasyAnalyzerGateway.Core.Models;
using AnalyzerGateway.MindrayBC2800Vet.Communication;
using AnalyzerGateway.MindrayBC2800Vet.Configuration;
using AnalyzerGateway.MindrayBC2800Vet.Parsers;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using EasyAnalyzerGateway.ClientNotifications.Services;
using AnalyzerGateway.MindrayBC2800Vet.Notifications;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.MindrayBC2800Vet
{
    /// <summary>
    /// Owns every runtime component (port manager, frame extractor, parser, adapter client, adapter
    /// monitor, database, notification polling) and rebuilds the affected ones when settings
    /// change. All UI updates happen on the UI thread; event handlers that can fire on other
    /// threads re-invoke themselves through Invoke or BeginInvoke.
    /// </summary>
    public class MainForm : Form
    {
        private const string APPLICATION_NAME = "Analyzer Gateway - Mindray BC-2800Vet";
        private const string ANALYZER_NAME = "Mindray BC-2800Vet";
        /// <summary>
        /// Used only in the text of the balloon tip shown when the adapter goes from online to
        /// offline.
        /// </summary>
        private const string ADAPTER_NAME = "ЕНОТ";
        /// <summary>
        /// Passed to ShowBalloonTip as the timeout in milliseconds for the connection-lost balloon.
        /// </summary>
        private const int NOTIFICATION_DURATION_MS = 5000;
        private static readonly string ApplicationVersion =
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.1.3";

        private static readonly Color NotificationButtonIdleBack = SystemColors.Control;
        private static readonly Color NotificationButtonIdleFore = SystemColors.ControlText;
        /// <summary>
        /// The unread pair is applied by RefreshNotificationsUi whenever the pending unread count
        /// is above zero; the idle pair restores the system default look.
        /// </summary>
        private static readonly Color NotificationButtonUnreadBack = Color.FromArgb(255, 248, 210);
        private static readonly Color NotificationButtonUnreadFore = Color.FromArgb(180, 85, 0);

        /// <summary>
        /// Null whenever no port is open; OpenSerialPort creates a fresh instance for every open
        /// attempt, and ClosePortManager detaches its handlers before disposing it.
        /// </summary>
        private SerialPortManager? _portManager;
        private IMindrayBC2800VetParser? _parser;
        private IRemoteAdapterClient? _adapterClient;
        /// <summary>
        /// The single configuration instance shared by the adapter client, adapter monitor,
        /// notification host and port logic; BtnSettings_Click replaces it with a new object and
        /// then rebuilds those components around it.
        /// </summary>
        private MindrayBC2800VetAdapterConfiguration? _adapterConfig;
        private ErrorLogger? _errorLogger;
        private AdapterMonitor? _adapterMonitor;
        private DatabaseManager? _databaseManager;
        /// <summary>
        /// Stays null when database logging is off or database setup threw; the database view and
        /// result saving both check for null before use.
        /// </summary>
        private IAnalysisResultRepository? _analysisResultRepository;
        private MindrayBC2800VetNotificationTransportHost? _notificationTransportHost;
        private ClientNotificationRepository? _clientNotificationRepository;
        private ClientNotificationPollingService? _notificationPolling;
        private DelegateClientNotificationLog? _notificationLog;
        /// <summary>
        /// Every port reported by PortInfo, refreshed both by RefreshPorts and by the automatic
        /// start.
        /// </summary>
        private List<PortInfo> _availablePorts = new List<PortInfo>();
        /// <summary>
        /// Holds only the ports whose names start with "COM", in the same order as cmbPorts items,
        /// so a combo box index can be used directly as an index into this list.
        /// </summary>
        private List<PortInfo> _suitablePorts = new List<PortInfo>(); // Cached COM ports for SelectedIndexChanged
        private MindrayBC2800VetFrameExtractor? _frameExtractor;
        /// <summary>
        /// Checked against the extractor's byte count after each appended chunk; when exceeded, the
        /// whole pending buffer is dropped.
        /// </summary>
        private const int MAX_BUFFER_SIZE = 102400; // 100KB safety limit
        /// <summary>
        /// Only the tray Exit item sets this; OnFormClosing uses it to tell a real exit from the
        /// window's close button, which merely hides the form.
        /// </summary>
        private bool _isClosing = false; // Flag to track if form is actually closing

        private ComboBox? cmbPorts;
        private Button? btnRefresh;
        private Label? lblBaudRate;
        private ComboBox? cmbBaudRate;
        private CheckBox? chkConfirmation;
        private Button? btnSettings;
        private Button? btnNotifications;
        private TextBox? txtOutput;
        private TextBox? txtParsedResults;
        private Label? lblStatus;
        private Label? lblParsedResults;
        private Label? lblAdapterStatus;
        private Label? lblAdapterIndicator; // Индикатор связи с адаптером (большой кружок)
        private NotifyIcon? _notifyIcon;
        private Icon? _iconOnline;
        private Icon? _iconOffline;
        private Icon? _iconUnknown;
        /// <summary>
        /// Remembers the last reported adapter state so a warning balloon is raised only on an
        /// online-to-offline transition, not on every offline report.
        /// </summary>
        private bool _wasOnline = false; // Отслеживание предыдущего статуса для уведомлений

        public MainForm()
        {
            // Controls must exist before anything below runs, because RefreshPorts,
            // UpdateAdapterStatusDisplay and AddNotificationLog all write to them.
            InitializeUI();

            // Порт и BaudRate берём только из settings.json. Первый запуск — окно настроек обязательно.
            if (!MindrayBC2800VetConfigurationManager.ConfigFileExists())
            {
                // On first run the settings dialog writes the file; cancelling it ends the
                // application before any component is created.
                if (!ShowInitialSettings())
                {
                    Application.Exit();
                    return;
                }
            }

            InitializeComponents();
            // A configuration that could not be loaded has been reported and Application.Exit
            // called; the disposed form is not run by Program.
            if (_adapterConfig == null)
            {
                Dispose();
                return;
            }
            // Runs after the configuration is loaded so the saved port and baud rate can be
            // preselected; it detaches the selection handlers while doing so, which keeps this
            // step from opening the port.
            RefreshPorts();
            // Icons are loaded before the form icon and tray icon are set, because both fall back
            // to the system application icon only when the matching field is still null.
            LoadTrayIcons();
            Icon = _iconUnknown ?? SystemIcons.Application;
            InitializeNotifyIcon();
            // Needs both the tray icon and the database manager, so it must follow
            // InitializeNotifyIcon and InitializeComponents.
            InitializeNotifications();
            StartSerialPortAutomatically();
            // Decides whether the window starts hidden in the tray or visible, based on whether
            // the loaded settings pass validation.
            CheckConfigurationAndStart();
        }

        /// <summary>
        /// Starts from a fresh default configuration; the repository argument is still null here
        /// because the database is only opened later in InitializeComponents. Returns true only
        /// when the dialog closes with OK and the settings were saved; an exception from
        /// SaveConfiguration is not caught and leaves the constructor.
        /// </summary>
        private bool ShowInitialSettings()
        {
            var config = new MindrayBC2800VetAdapterConfiguration();
            using (var settingsForm = new SettingsForm(config, isFirstRun: true, _analysisResultRepository))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    var newConfig = settingsForm.GetConfiguration();
                    MindrayBC2800VetConfigurationManager.SaveConfiguration(newConfig);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds the non-UI components in dependency order: parser, configuration, frame
        /// extractor, adapter client, error logger, adapter monitor and, when enabled, the
        /// database. Everything after the configuration check depends on _adapterConfig being
        /// non-null.
        /// </summary>
        private void InitializeComponents()
        {
            _parser = new MindrayBC2800VetParser();
            try
            {
                _adapterConfig = MindrayBC2800VetConfigurationManager.LoadConfiguration();
            }
            catch (Exception)
            {
                // A file that cannot be read or parsed is reported below, as an empty one is.
                _adapterConfig = null;
            }

            // Application.Exit does not stop the constructor, so it checks the config itself
            // after InitializeComponents.
            if (_adapterConfig == null)
            {
                MessageBox.Show("Ошибка загрузки конфигурации. Приложение будет закрыто.", 
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }

            // 19200 by default when missing or unsupported in settings
            if (_adapterConfig.BaudRate <= 0 || !MindrayBC2800VetSerial.IsSupportedBaudRate(_adapterConfig.BaudRate))
                _adapterConfig.BaudRate = MindrayBC2800VetSerial.DefaultBaudRate;

            // The extractor receives SendControlByteToAnalyzer as its way to write single control
            // bytes back to the open port, and a callback whose text is appended to the
            // parsed-results box without marshalling to the UI thread.
            _frameExtractor = new MindrayBC2800VetFrameExtractor(SendControlByteToAnalyzer, message =>
            {
                if (txtParsedResults != null)
                {
                    txtParsedResults.AppendText("\r\n" + message + "\r\n");
                }
            });
            // Copies the confirmation mode from settings so the extractor starts in the same mode
            // the checkbox will show after RefreshPorts.
            _frameExtractor.ConfirmationEnabled = _adapterConfig.ConfirmationEnabled;

            _adapterClient = new RemoteAdapterClient(_adapterConfig);
            // Log files are named from the equipment id, falling back to "UNKNOWN" when none is
            // configured, and kept for the configured number of days.
            _errorLogger = new ErrorLogger(_adapterConfig.EquipmentId ?? "UNKNOWN", "logs", _adapterConfig.LogRetentionDays, "mindraybc2800vet");
            _adapterMonitor = new AdapterMonitor(_adapterConfig, _errorLogger);
            // The handler re-invokes itself on the UI thread, so the monitor may raise this event
            // from any thread.
            _adapterMonitor.StatusChanged += AdapterMonitor_StatusChanged;

            // Database setup failures are logged and swallowed, so the application still runs and
            // sends results, only without a stored history or a database view.
            if (_adapterConfig.EnableDatabaseLogging)
            {
                try
                {
                    var dbPath = _adapterConfig.DatabasePath;
                    if (string.IsNullOrEmpty(dbPath))
                    {
                        dbPath = "data/mindraybc2800vet.db";
                    }

                    // Relative paths are anchored to the application directory rather than the
                    // working directory; for example "data/mindraybc2800vet.db" becomes that path
                    // under AppDomain.CurrentDomain.BaseDirectory.
                    if (!Path.IsPathRooted(dbPath))
                    {
                        dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                    }

                    _databaseManager = new DatabaseManager(dbPath);
                    _databaseManager.InitializeDatabase();
                    using (var db = _databaseManager.GetConnection())
                        ClientNotificationSchema.EnsureTables(db, "mindraybc2800vet");
                    _analysisResultRepository = new AnalysisResultRepository(_databaseManager);
                }
                catch (Exception ex)
                {
                    _errorLogger.LogError($"Failed to initialize database: {ex.Message}");
                    System.Diagnostics.Debug.WriteLine($"Database initialization error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Silent start path used at startup and after a settings change: it returns quietly when
        /// the settings fail validation or name no port, logs instead of showing dialogs, and on
        /// any failure closes whatever was partly opened. The adapter monitor is started only after
        /// the port opened without throwing.
        /// </summary>
        private void StartSerialPortAutomatically()
        {
            var validator = new MindrayBC2800VetConfigValidator(_adapterConfig!);
            var validationResult = validator.Validate();
            if (!validationResult.IsValid)
            {
                return;
            }

            if (string.IsNullOrEmpty(_adapterConfig!.ComPort))
            {
                return;
            }

            try
            {
                _availablePorts = PortInfo.GetAvailablePorts();
                // Matches names case-insensitively, so a saved "com3" still finds the system's
                // "COM3".
                var portExists = _availablePorts.Any(p => p.PortName.Equals(_adapterConfig.ComPort, StringComparison.OrdinalIgnoreCase));
                
                if (!portExists)
                {
                    _errorLogger?.LogError($"COM-порт {_adapterConfig.ComPort} не найден при автозапуске. Проверьте настройки.");
                    return;
                }

                OpenSerialPort(_adapterConfig.ComPort, _adapterConfig.BaudRate, _adapterConfig.ConfirmationEnabled, showUiMessages: false);
                
                if (_adapterMonitor != null)
                {
                    // Resetting the flag means the first offline report after a (re)start is
                    // treated as an initial state and raises no balloon.
                    _wasOnline = false; // Сбрасываем флаг при автозапуске
                    _adapterMonitor.Start();
                    // Shows the intermediate "checking" state in both the window and the tray
                    // until the monitor reports a real result through StatusChanged.
                    UpdateAdapterStatusDisplay("checking");
                    UpdateNotifyIconStatus("checking");
                    _adapterMonitor.CheckAvailability();
                }
            }
            catch (Exception ex)
            {
                ClosePortManager();
                _errorLogger?.LogError($"Ошибка при автозапуске COM-порта {_adapterConfig.ComPort}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reads three icons from embedded resources; a missing resource simply leaves its field
        /// null, and every consumer then falls back to SystemIcons.Application. Any exception is
        /// only written to debug output, so icon problems never stop startup.
        /// </summary>
        private void LoadTrayIcons()
        {
            try
            {
                // Загружаем иконки из embedded ресурсов
                var assembly = Assembly.GetExecutingAssembly();
                // Embedded resource names are namespace-qualified, so each icon is looked up as
                // this prefix plus its file name, for example the prefix followed by
                // ".icon_online.ico".
                var resourceName = "AnalyzerGateway.MindrayBC2800Vet.Resources";
                
                // Загружаем основную иконку
                using (var stream = assembly.GetManifestResourceStream(resourceName + ".icon_online.ico"))
                {
                    if (stream != null)
                        _iconOnline = new Icon(stream);
                }

                // Загружаем иконки для разных статусов
                using (var stream = assembly.GetManifestResourceStream(resourceName + ".icon_offline.ico"))
                {
                    if (stream != null)
                        _iconOffline = new Icon(stream);
                }

                using (var stream = assembly.GetManifestResourceStream(resourceName + ".icon_unknown.ico"))
                {
                    if (stream != null)
                        _iconUnknown = new Icon(stream);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Ошибка загрузки иконок: " + ex.Message);
            }
        }

        /// <summary>
        /// The tray icon is visible for the whole life of the application, since the main window
        /// normally stays hidden; its menu offers the notification history and the only user path
        /// that truly exits.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            var icon = _iconUnknown ?? SystemIcons.Application;
            _notifyIcon = new NotifyIcon
            {
                Icon = icon,
                Text = APPLICATION_NAME,
                Visible = true
            };

            // Создаем контекстное меню для трея
            var contextMenu = new ContextMenuStrip();
            var notificationsItem = new ToolStripMenuItem("Уведомления...");
            notificationsItem.Click += (s, e) => ShowNotificationsHistory();
            contextMenu.Items.Add(notificationsItem);
            var exitItem = new ToolStripMenuItem("Выход");
            // Exit goes through a handler that sets _isClosing, so OnFormClosing performs full
            // teardown instead of just hiding.
            exitItem.Click += ExitMenuItem_Click;
            contextMenu.Items.Add(exitItem);
            _notifyIcon.ContextMenuStrip = contextMenu;

            // Обработчики событий для трея
            _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
        }

        /// <summary>
        /// With valid settings the application starts minimized and hidden in the tray; with
        /// invalid settings the window is shown so the user can correct them.
        /// </summary>
        private void CheckConfigurationAndStart()
        {
            var validator = new MindrayBC2800VetConfigValidator(_adapterConfig!);
            var validationResult = validator.Validate();
            if (validationResult.IsValid)
            {
                WindowState = FormWindowState.Minimized;
                this.Hide();
            }
            else
            {
                Show();
                WindowState = FormWindowState.Normal;
            }
        }

        private void NotifyIcon_DoubleClick(object? sender, EventArgs e)
        {
            ShowForm();
        }

        private void ExitMenuItem_Click(object? sender, EventArgs e)
        {
            // Must be set before Application.Exit so the closing handler takes the teardown
            // branch.
            _isClosing = true; // Устанавливаем флаг закрытия программы
            Application.Exit();
        }

        private void ShowForm()
        {
            // Show alone would leave a minimized window minimized, so the state is reset to Normal
            // and the window brought to the foreground.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Accepts the status strings in any letter case; anything unrecognised is treated like
        /// "unknown". The tooltip puts the application name and the status on two lines.
        /// </summary>
        private void UpdateNotifyIconStatus(string status)
        {
            if (_notifyIcon == null) return;

            Icon? icon = null;
            string tooltip = "";
            
            switch (status.ToLower())
            {
                case "online":
                    icon = _iconOnline ?? SystemIcons.Application;
                    tooltip = "Адаптер онлайн";
                    break;
                case "offline":
                    icon = _iconOffline ?? SystemIcons.Application;
                    tooltip = "Адаптер офлайн";
                    break;
                case "checking":
                    icon = _iconUnknown ?? SystemIcons.Application;
                    tooltip = "Проверка адаптера...";
                    break;
                case "unknown":
                default:
                    icon = _iconUnknown ?? SystemIcons.Application;
                    tooltip = "Статус неизвестен";
                    break;
            }

            // Обновляем иконку, только если она изменилась
            if (_notifyIcon.Icon != icon)
            {
                _notifyIcon.Icon = icon;
            }
            _notifyIcon.Text = $"{APPLICATION_NAME}\n{tooltip}";
        }

        /// <summary>
        /// Can be called again after a settings change, so it first disposes any previous polling
        /// and transport. The repository is created even when notifications are disabled, which
        /// keeps the unread counter on the button working; polling itself starts only when
        /// notifications are enabled, a base URL resolves, and the transport host is created
        /// without throwing.
        /// </summary>
        private void InitializeNotifications()
        {
            DisposeNotifications();
            if (_databaseManager == null || _notifyIcon == null || _adapterConfig == null) return;

            _notificationLog = new DelegateClientNotificationLog(
                message => _errorLogger?.LogWarning(message),
                (message, ex, code) => _errorLogger?.LogError(message, ex, code));

            _clientNotificationRepository = new ClientNotificationRepository(
                new MindrayBC2800VetNotificationDatabase(_databaseManager),
                "mindraybc2800vet");

            if (!_adapterConfig.NotificationsEnabled) return;

            // An empty resolved URL means neither an HTTP port nor a full URL is configured, so
            // the user is told in the raw data box which setting to fill in.
            if (string.IsNullOrEmpty(MindrayBC2800VetNotificationTransportHost.ResolveNotificationBaseUrl(_adapterConfig)))
            {
                _errorLogger?.LogWarning(
                    "[Уведомления] не задан URL HTTP API (порт HTTP или полный URL); опрос отключён");
                AddNotificationLog("[Уведомления] укажите в настройках порт HTTP API адаптера (не порт HL7)");
                return;
            }

            try
            {
                _notificationTransportHost = new MindrayBC2800VetNotificationTransportHost(_adapterConfig);
            }
            catch (Exception ex)
            {
                _errorLogger?.LogWarning($"[Уведомления] {ex.Message}");
                AddNotificationLog($"[Уведомления] {ex.Message}");
                return;
            }

            // The polling service gets the form and tray icon for showing notifications, the
            // version delegate, and two callbacks: one that writes log lines to the raw data box
            // and one that refreshes the unread counter.
            _notificationPolling = new ClientNotificationPollingService(
                new MindrayBC2800VetNotificationConfiguration(_adapterConfig),
                _notificationTransportHost.Transport,
                _clientNotificationRepository,
                _notificationLog,
                this,
                _notifyIcon,
                () => ApplicationVersion,
                AddNotificationLog,
                RefreshNotificationsUi);
            _notificationPolling.Start();
            // Sets the button's counter immediately instead of waiting for the first poll to
            // report.
            RefreshNotificationsUi();
        }

        /// <summary>
        /// Polling is stopped before the transport host it reads from is disposed; the repository
        /// and log are dropped as well so the unread counter falls back to zero until notifications
        /// are rebuilt.
        /// </summary>
        private void DisposeNotifications()
        {
            _notificationPolling?.Dispose();
            _notificationPolling = null;
            _notificationTransportHost?.Dispose();
            _notificationTransportHost = null;
            _clientNotificationRepository = null;
            _notificationLog = null;
        }

        private void ShowNotificationsHistory()
        {
            // When polling is not running nothing is shown, but the button counter is still
            // recalculated.
            _notificationPolling?.ShowHistory();
            RefreshNotificationsUi();
        }

        /// <summary>
        /// May be called by the polling service from a background thread; BeginInvoke queues the
        /// write without blocking that thread. Blank or whitespace-only messages are dropped.
        /// </summary>
        private void AddNotificationLog(string message)
        {
            if (txtOutput == null || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AddNotificationLog), message);
                return;
            }

            txtOutput.AppendText(message);
            txtOutput.AppendText("\r\n");
        }

        /// <summary>
        /// Recounts pending unread notifications and restyles the button; any exception from the
        /// repository leaves the count at zero. For example a count of 3 shows the counter in the
        /// button text with the amber colours, and 0 restores the plain text and idle colours.
        /// </summary>
        private void RefreshNotificationsUi()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshNotificationsUi));
                return;
            }

            if (btnNotifications == null)
            {
                return;
            }

            var unreadCount = 0;
            try
            {
                if (_clientNotificationRepository != null)
                {
                    unreadCount = _clientNotificationRepository.CountPendingVisualUnread();
                }
            }
            catch
            {
                // ignore - notifications can be disabled during startup/shutdown
            }

            btnNotifications.Text = unreadCount > 0 ? $"Уведомления ({unreadCount})" : "Уведомления";
            btnNotifications.BackColor = unreadCount > 0 ? NotificationButtonUnreadBack : NotificationButtonIdleBack;
            btnNotifications.ForeColor = unreadCount > 0 ? NotificationButtonUnreadFore : NotificationButtonIdleFore;
        }

        /// <summary>
        /// Lays the controls out at fixed pixel positions in an 800 by 450 window. The selection
        /// handlers for the two combo boxes are attached only at the end, after the baud rate items
        /// have been added.
        /// </summary>
        private void InitializeUI()
        {
            Text = $"{APPLICATION_NAME} v{ApplicationVersion}";
            Size = new Size(800, 450);
            StartPosition = FormStartPosition.CenterScreen;

            CreateMenu();

            // Pushes every control down by the menu strip's height, so for example the port list
            // sits at y = 20 + 30 = 50.
            int menuOffset = 30;

            cmbPorts = new ComboBox
            {
                Location = new Point(20, 20 + menuOffset),
                Size = new Size(400, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Enabled = true
            };
            Controls.Add(cmbPorts);

            btnRefresh = new Button
            {
                Text = "Refresh",
                Location = new Point(430, 20 + menuOffset),
                Size = new Size(80, 25)
            };
            btnRefresh.Click += BtnRefresh_Click;
            Controls.Add(btnRefresh);

            // Индикатор связи с адаптером (большой кружок)
            lblAdapterIndicator = new Label
            {
                Text = "",
                Location = new Point(520, 20 + menuOffset + 7),
                Size = new Size(10, 10),
                BackColor = Color.Gray,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(lblAdapterIndicator);
            lblAdapterIndicator.BringToFront();

            // Статус адаптера: "Адаптер (online)" или "Адаптер (offline)"
            lblAdapterStatus = new Label
            {
                Text = "Адаптер",
                Location = new Point(535, 20 + menuOffset),
                Size = new Size(150, 25),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            Controls.Add(lblAdapterStatus);
            // Starts grey until the adapter monitor reports a first state.
            UpdateAdapterStatusDisplay("unknown");

            lblBaudRate = new Label
            {
                Text = "Baud Rate:",
                Location = new Point(20, 60 + menuOffset),
                AutoSize = true
            };

            cmbBaudRate = new ComboBox
            {
                Location = new Point(100, 58 + menuOffset),
                Size = new Size(100, 25),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Enabled = true
            };
            // Items are stored as boxed integers, which lets RestartSerialPortIfNeeded cast
            // SelectedItem straight back to int and lets RefreshPorts select a rate by assigning
            // an int.
            cmbBaudRate.Items.AddRange(MindrayBC2800VetSerial.SupportedBaudRates.Cast<object>().ToArray());
            Controls.Add(lblBaudRate);
            Controls.Add(cmbBaudRate);

            chkConfirmation = new CheckBox
            {
                Text = "Подтвержд. (ENQ/ACK)",
                Location = new Point(220, 60 + menuOffset),
                AutoSize = true,
                Checked = true
            };
            chkConfirmation.CheckedChanged += ChkConfirmation_CheckedChanged;
            Controls.Add(chkConfirmation);

            btnSettings = new Button
            {
                Text = "Settings",
                Location = new Point(20, 100 + menuOffset),
                Size = new Size(100, 35)
            };
            btnSettings.Click += BtnSettings_Click;
            Controls.Add(btnSettings);

            // Дополнительная кнопка просмотра уведомлений
            btnNotifications = new Button
            {
                Text = "Уведомления",
                Location = new Point(130, 100 + menuOffset),
                Size = new Size(130, 35),
                BackColor = NotificationButtonIdleBack,
                ForeColor = NotificationButtonIdleFore
            };
            btnNotifications.Click += (s, e) => ShowNotificationsHistory();
            Controls.Add(btnNotifications);

            // Raw Data - 45%
            Label lblOutput = new Label
            {
                Text = "Raw Data:",
                Location = new Point(20, 150 + menuOffset),
                AutoSize = true
            };
            Controls.Add(lblOutput);

            txtOutput = new TextBox
            {
                Location = new Point(20, 170 + menuOffset),
                Size = new Size(360, 200),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new Font("Consolas", 9)
            };
            Controls.Add(txtOutput);

            // Parsed Results - 55%
            lblParsedResults = new Label
            {
                Text = "Parsed Results:",
                Location = new Point(400, 150 + menuOffset),
                AutoSize = true
            };
            Controls.Add(lblParsedResults);

            txtParsedResults = new TextBox
            {
                Location = new Point(400, 170 + menuOffset),
                Size = new Size(370, 200),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new Font("Consolas", 9),
                BackColor = Color.LightYellow
            };
            Controls.Add(txtParsedResults);

            lblStatus = new Label
            {
                Text = "Ready",
                Location = new Point(20, 380 + menuOffset),
                Size = new Size(750, 20),
                AutoSize = false
            };
            Controls.Add(lblStatus);

            // Attached last so that nothing during construction triggers a port restart;
            // RefreshPorts later detaches and reattaches them again while it selects saved values.
            cmbPorts.SelectedIndexChanged += CmbPorts_SelectedIndexChanged;
            cmbBaudRate.SelectedIndexChanged += CmbBaudRate_SelectedIndexChanged;
        }

        private void CreateMenu()
        {
            var menuStrip = new MenuStrip();

            var dataMenu = new ToolStripMenuItem("Данные");
            var viewDatabaseItem = new ToolStripMenuItem("Просмотр базы данных");
            viewDatabaseItem.Click += ViewDatabaseItem_Click;
            dataMenu.DropDownItems.Add(viewDatabaseItem);
            menuStrip.Items.Add(dataMenu);
            
            var helpMenu = new ToolStripMenuItem("Справка (&H)");
            var aboutItem = new ToolStripMenuItem("О программе (&A)");
            aboutItem.Click += AboutItem_Click;
            helpMenu.DropDownItems.Add(aboutItem);
            menuStrip.Items.Add(helpMenu);

            // Assigning MainMenuStrip lets the form handle menu keyboard shortcuts, and adding the
            // strip to Controls is what actually displays it.
            MainMenuStrip = menuStrip;

            Controls.Add(menuStrip);
        }

        private void ViewDatabaseItem_Click(object? sender, EventArgs e)
        {
            // The repository exists only when database logging was enabled and its setup
            // succeeded.
            if (_analysisResultRepository == null)
            {
                MessageBox.Show("База данных не инициализирована. Проверьте настройки.", 
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var dbForm = new DatabaseViewForm(_analysisResultRepository, _adapterConfig))
            {
                dbForm.ShowDialog(this);
            }
        }

        private void AboutItem_Click(object? sender, EventArgs e)
        {
            MessageBox.Show(
                "Analyzer Gateway - Mindray BC-2800Vet\n\n" +
                $"Версия: {ApplicationVersion}\n" +
                "Локальный клиент для анализатора Mindray BC-2800Vet\n\n" +
                "Copyright © 2026",
                "О программе",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Re-enumerates ports, keeps those whose names start with "COM" in any case (so "com5" is
        /// kept), and selects the saved port or, failing that, the first one. The baud rate and
        /// confirmation controls are synchronised with the settings, and an unsupported saved rate
        /// is replaced in memory with the default. Detaching the selection handlers first and
        /// reattaching them once at the end keeps exactly one subscription each, even across
        /// repeated refreshes.
        /// </summary>
        private void RefreshPorts()
        {
            _availablePorts = PortInfo.GetAvailablePorts();
            cmbPorts!.Items.Clear();
            
            _suitablePorts = _availablePorts
                .Where(p => p.PortName.ToUpper().StartsWith("COM"))
                .ToList();

            foreach (var port in _suitablePorts)
            {
                cmbPorts.Items.Add(port.ToString());
            }

            // Remove event handlers to avoid premature triggering
            cmbPorts.SelectedIndexChanged -= CmbPorts_SelectedIndexChanged;
            // With the handlers detached, the programmatic selections below do not call
            // RestartSerialPortIfNeeded and so do not reopen or save the port.
            cmbBaudRate!.SelectedIndexChanged -= CmbBaudRate_SelectedIndexChanged;

            // Ищем сохраненный COM-порт в списке и выбираем его
            if (_adapterConfig != null && !string.IsNullOrEmpty(_adapterConfig.ComPort))
            {
                var savedPortIndex = _suitablePorts.FindIndex(p => 
                    p.PortName.Equals(_adapterConfig.ComPort, StringComparison.OrdinalIgnoreCase));
                
                // A saved port that is no longer present is not an error here; the first listed
                // port is shown instead, but the settings keep the old name until the user selects
                // a port.
                if (savedPortIndex >= 0)
                {
                    cmbPorts.SelectedIndex = savedPortIndex;
                }
                else if (cmbPorts.Items.Count > 0)
                {
                    // Если сохраненный порт не найден, выбираем первый доступный
                    cmbPorts.SelectedIndex = 0;
                }
            }
            else if (cmbPorts.Items.Count > 0)
            {
                cmbPorts.SelectedIndex = 0;
            }

            if (_adapterConfig != null && MindrayBC2800VetSerial.IsSupportedBaudRate(_adapterConfig.BaudRate))
            {
                cmbBaudRate.SelectedItem = _adapterConfig.BaudRate;
            }
            else
            {
                if (_adapterConfig != null)
                    _adapterConfig.BaudRate = MindrayBC2800VetSerial.DefaultBaudRate;
                cmbBaudRate.SelectedItem = MindrayBC2800VetSerial.DefaultBaudRate;
            }

            if (chkConfirmation != null && _adapterConfig != null)
            {
                // Detaching around the assignment stops the handler from saving the settings and
                // clearing the extractor merely because the display was synchronised.
                chkConfirmation.CheckedChanged -= ChkConfirmation_CheckedChanged;
                chkConfirmation.Checked = _adapterConfig.ConfirmationEnabled;
                chkConfirmation.CheckedChanged += ChkConfirmation_CheckedChanged;
            }

            // Re-attach event handlers after refresh is complete
            cmbPorts.SelectedIndexChanged += CmbPorts_SelectedIndexChanged;
            cmbBaudRate.SelectedIndexChanged += CmbBaudRate_SelectedIndexChanged;
        }

        private void BtnRefresh_Click(object? sender, EventArgs e)
        {
            RefreshPorts();
        }

        private void CmbPorts_SelectedIndexChanged(object? sender, EventArgs e)
        {
            RestartSerialPortIfNeeded();
        }

        private void CmbBaudRate_SelectedIndexChanged(object? sender, EventArgs e)
        {
            RestartSerialPortIfNeeded();
        }

        /// <summary>
        /// Acts only on a real change of mode: it updates settings and the extractor, discards any
        /// partly received data, and saves. A save failure is only logged, and the port is not
        /// reopened because the mode affects frame handling, not the line settings.
        /// </summary>
        private void ChkConfirmation_CheckedChanged(object? sender, EventArgs e)
        {
            if (_adapterConfig == null || chkConfirmation == null)
                return;

            bool confirmationEnabled = chkConfirmation.Checked;
            if (_adapterConfig.ConfirmationEnabled == confirmationEnabled)
                return;

            _adapterConfig.ConfirmationEnabled = confirmationEnabled;
            if (_frameExtractor != null)
            {
                _frameExtractor.ConfirmationEnabled = confirmationEnabled;
                // Новый режим не должен «достраивать» пакет из старого режима.
                _frameExtractor.Clear();
            }

            try
            {
                MindrayBC2800VetConfigurationManager.SaveConfiguration(_adapterConfig);
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Не удалось сохранить ConfirmationEnabled: {ex.Message}");
            }

            // The status line is rewritten only while a port is open, so it never claims to be
            // listening when it is not.
            if (lblStatus != null && _portManager != null && _portManager.IsOpen)
            {
                lblStatus.Text = $"Listening on {_adapterConfig.ComPort} at {_adapterConfig.BaudRate} baud 7N1 (confirm={_adapterConfig.ConfirmationEnabled})";
            }
        }

        /// <summary>
        /// Reacts to user changes of port or baud rate. It reopens the port when the port or rate
        /// differs from the settings or when no port is currently open; for example, with COM3 at
        /// 19200 open, reselecting COM3 at 19200 does nothing, while picking 9600 saves the
        /// settings and then reopens. Because a closed port also counts as a change, selecting the
        /// same entry again retries after a failed open.
        /// </summary>
        private void RestartSerialPortIfNeeded()
        {
            if (cmbPorts!.SelectedIndex < 0 || cmbBaudRate!.SelectedItem == null)
                return;

            // Guards against a selection index that no longer matches the cached list of COM
            // ports.
            if (_suitablePorts == null || cmbPorts.SelectedIndex >= _suitablePorts.Count)
                return;

            var selectedPort = _suitablePorts[cmbPorts.SelectedIndex];
            var selectedBaudRate = (int)cmbBaudRate.SelectedItem;

            bool portChanged = _adapterConfig == null || string.IsNullOrEmpty(_adapterConfig.ComPort) || 
                              !_adapterConfig.ComPort.Equals(selectedPort.PortName, StringComparison.OrdinalIgnoreCase);
            bool baudRateChanged = _adapterConfig == null || _adapterConfig.BaudRate != selectedBaudRate;
            bool portNotOpen = _portManager == null || !_portManager.IsOpen;

            if (portChanged || baudRateChanged || portNotOpen)
            {
                _adapterConfig!.ComPort = selectedPort.PortName;
                _adapterConfig.BaudRate = selectedBaudRate;
                if (chkConfirmation != null)
                    _adapterConfig.ConfirmationEnabled = chkConfirmation.Checked;

                try
                {
                    MindrayBC2800VetConfigurationManager.SaveConfiguration(_adapterConfig);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка сохранения настроек: {ex.Message}", "Ошибка", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Returning here leaves the old port state untouched, so the port is never
                    // reopened with settings that are not on disk.
                    return; // Не запускаем COM-порт, если не удалось сохранить настройки
                }

                // Запускаем COM-порт только после успешного сохранения настроек
                StartSerialPortFromUI();
            }
        }

        /// <summary>
        /// Opening path for user actions: it writes the selection into the in-memory settings
        /// without saving, opens the port with progress shown in the window, and restarts the
        /// adapter monitor. Any failure closes the partly opened port and is reported in a message
        /// box.
        /// </summary>
        private void StartSerialPortFromUI()
        {
            if (cmbPorts!.SelectedIndex < 0 || cmbBaudRate!.SelectedItem == null)
                return;

            if (_suitablePorts == null || cmbPorts.SelectedIndex >= _suitablePorts.Count)
                return;

            try
            {
                var selectedPort = _suitablePorts[cmbPorts.SelectedIndex];
                int selectedBaudRate = (int)cmbBaudRate.SelectedItem;

                _adapterConfig!.ComPort = selectedPort.PortName;
                _adapterConfig.BaudRate = selectedBaudRate;
                if (chkConfirmation != null)
                    _adapterConfig.ConfirmationEnabled = chkConfirmation.Checked;

                OpenSerialPort(selectedPort.PortName, selectedBaudRate, _adapterConfig.ConfirmationEnabled, showUiMessages: true);
                
                if (_adapterMonitor != null)
                {
                    _wasOnline = false; // Сбрасываем флаг при переинициализации
                    _adapterMonitor.Start();
                    UpdateAdapterStatusDisplay("checking");
                    UpdateNotifyIconStatus("checking");
                    _adapterMonitor.CheckAvailability();
                }
            }
            catch (Exception ex)
            {
                ClosePortManager();
                MessageBox.Show($"Ошибка: {ex.Message}", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Each teardown step has its own try block so a failure in one still lets the others run.
        /// Handlers are removed first so a disposing manager cannot call back into the form, and
        /// the field ends up null, which the rest of the form reads as "port not open".
        /// </summary>
        private void ClosePortManager()
        {
            if (_portManager == null) return;

            try { _portManager.DataReceived -= PortManager_DataReceived; } catch { }
            try { _portManager.ErrorOccurred -= PortManager_ErrorOccurred; } catch { }
            try { _portManager.Stop(); } catch { }
            try { _portManager.Dispose(); } catch { }
            _portManager = null;
        }

        /// <summary>
        /// Opens the named port, trying the profile's data bits first and 8 data bits second, three
        /// attempts each, so up to six opens. Later attempts wait 250 ms times the attempt number
        /// (500 ms before the second, 750 ms before the third), on the calling thread. Success
        /// returns right away; otherwise the last error is rethrown as the inner exception of a
        /// summary exception, which both callers catch.
        /// </summary>
        private void OpenSerialPort(string portName, int baudRate, bool confirmationEnabled, bool showUiMessages)
        {
            EnsureFrameExtractor();
            // Clearing drops bytes buffered from a previous port or line setting so they cannot be
            // joined to the first frame from the new connection.
            _frameExtractor!.Clear();
            _frameExtractor.ConfirmationEnabled = confirmationEnabled;

            // Checked against the system's live port list just before opening, so a device
            // unplugged since the last refresh fails fast with the list of ports that do exist.
            var systemPortNames = SerialPort.GetPortNames();
            if (!systemPortNames.Any(p => string.Equals(p, portName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Exception(
                    $"Порт {portName} сейчас отсутствует в системе. Доступны: {(systemPortNames.Length != 0 ? string.Join(", ", systemPortNames) : "(нет COM-портов)")}. Проверьте USB‑адаптер и обновите список портов.");
            }

            Exception? lastError = null;

            // Primary BC-2800Vet: 7N1.
            // 8N1 is only a driver fallback after all 7N1 attempts fail.
            foreach (var dataBits in new[] { MindrayBC2800VetSerial.DataBits, 8 })
            {
                for (var attempt = 1; attempt <= 3; attempt++)
                {
                    // Every attempt starts from a fresh manager; the previous one, including one
                    // left by a failed attempt, is detached and disposed first.
                    ClosePortManager();

                    if (attempt > 1)
                        Thread.Sleep(250 * attempt);

                    try
                    {
                        _portManager = new SerialPortManager();
                        _portManager.DataReceived += PortManager_DataReceived;
                        _portManager.ErrorOccurred += PortManager_ErrorOccurred;

                        // DTR/RTS on
                        _portManager.Start(
                            portName,
                            baudRate,
                            dataBits,
                            MindrayBC2800VetSerial.StopBits,
                            MindrayBC2800VetSerial.DefaultParity,
                            openWithBit9Workaround: true);
                        // Raises both DTR and RTS once the port is open.
                        _portManager.SetDtrRts(dtrEnable: true, rtsEnable: true);

                        // Builds the line label, for example 7 data bits with no parity gives
                        // "7N1"; any other parity is shown as "?".
                        var lineLabel = $"{dataBits}{(MindrayBC2800VetSerial.DefaultParity == Parity.None ? "N" : "?")}1";
                        // Nothing is written during the silent startup path or while the window is
                        // hidden in the tray.
                        if (showUiMessages && this.Visible)
                        {
                            txtOutput!.Clear();
                            txtOutput.AppendText($"=== Started listening on {portName} ===\r\n");
                            txtOutput.AppendText($"Line: {baudRate} baud, {lineLabel}, DTR/RTS=on, confirmation={confirmationEnabled}, open={_portManager.IsOpen}\r\n");
                            if (dataBits != MindrayBC2800VetSerial.DataBits)
                            {
                                txtOutput.AppendText("WARNING: opened as 8N1 (driver rejected 7N1). Check if analyzer still sends data.\r\n");
                            }
                            txtOutput.AppendText("COM log: logs\\easy_log_*.txt\r\n\r\n");
                            lblStatus!.Text = $"Listening on {portName} at {baudRate} baud {lineLabel} (confirm={confirmationEnabled})";
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        ClosePortManager();
                    }
                }
            }

            throw new Exception(
                $"Не удалось открыть {portName} ({baudRate} baud) после попыток 7N1 и 8N1: {lastError?.Message ?? "unknown"}\r\n\r\n" +
                "Проверьте: порт свободен (закройте PuTTY и др.), USB‑адаптер в диспетчере устройств, кабель.",
                lastError);
        }

        /// <summary>
        /// Recreates the extractor with the same two callbacks if it is missing;
        /// InitializeComponents normally creates it, so this only matters when that did not happen.
        /// </summary>
        private void EnsureFrameExtractor()
        {
            if (_frameExtractor != null) return;

            _frameExtractor = new MindrayBC2800VetFrameExtractor(SendControlByteToAnalyzer, message =>
            {
                if (txtParsedResults != null)
                    txtParsedResults.AppendText("\r\n" + message + "\r\n");
            });
        }

        /// <summary>
        /// Writes a single byte and does nothing when no port is open. Send errors are logged
        /// rather than thrown, so a failed write never interrupts frame processing; the byte is
        /// logged as two hex digits, for example 10 as "0A".
        /// </summary>
        private void SendControlByteToAnalyzer(byte control)
        {
            try
            {
                if (_portManager != null && _portManager.IsOpen)
                    _portManager.SendData(new[] { control });
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка отправки 0x{control:X2} на анализатор: {ex.Message}");
            }
        }

        /// <summary>
        /// Invoke blocks the port manager's thread until this chunk has been handled on the UI
        /// thread, so chunks are processed in arrival order. The chunk is shown as raw text,
        /// appended to the extractor, checked against the size limit, and every completed frame is
        /// handed on.
        /// </summary>
        private void PortManager_DataReceived(object? sender, byte[] data)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object?, byte[]>(PortManager_DataReceived), sender, data);
                return;
            }

            try
            {
                EnsureFrameExtractor();
                // Re-reads the mode from settings for every chunk, so the extractor always follows
                // the current settings object, including one just replaced by the settings dialog.
                _frameExtractor!.ConfirmationEnabled =
                    _adapterConfig != null && _adapterConfig.ConfirmationEnabled;

                string displayText = MindrayBC2800VetFrameExtractor.FormatBytesForDisplay(data);
                txtOutput!.AppendText(displayText);
                txtOutput.SelectionStart = txtOutput.Text.Length;
                txtOutput.ScrollToCaret();

                _frameExtractor.Append(data);

                // Buffer overflow safety: clear the buffer when it exceeds the limit
                if (_frameExtractor.Count > MAX_BUFFER_SIZE)
                {
                    txtParsedResults!.AppendText($"\r\n=== WARNING: Buffer overflow ({_frameExtractor.Count} bytes), clearing buffer ===\r\n");
                    _frameExtractor.Clear();
                    lblStatus!.Text = "Warning: Buffer overflow, data may be lost";
                    return;
                }

                var frames = _frameExtractor.ExtractCompletedFrames();
                // ProcessReceivedMessage is async void, so this loop does not wait for one frame's
                // send to finish before starting the next.
                foreach (var frame in frames)
                {
                    if (!string.IsNullOrEmpty(frame))
                        ProcessReceivedMessage(frame);
                }
            }
            catch (Exception ex)
            {
                // Any display or buffering error surfaces as a message box, not a crash of the
                // receive path.
                MessageBox.Show($"Ошибка отображения: {ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Parses one frame; a result with at least one value is displayed and then either recorded
        /// as unsent (when the monitor reports offline) or sent to the adapter and recorded with
        /// its acknowledgement. Frames that yield no values are shown as a short preview. Because
        /// it is started on the UI thread, the code after each await resumes there too, so the text
        /// box updates are made on the UI thread; all exceptions are caught inside and logged.
        /// </summary>
        private async void ProcessReceivedMessage(string messageToParse)
        {
            try
            {
                var result = _parser!.Parse(messageToParse);
                
                if (result != null && result.Results.Count > 0)
                {
                    DisplayParsedResult(result, messageToParse);
                    
                    // Check adapter availability before sending
                    if (_adapterMonitor != null && !_adapterMonitor.IsOnline)
                    {
                        txtParsedResults!.AppendText("\r\n=== ⚠ Adapter is offline - skipping send ===\r\n");
                        txtParsedResults.AppendText("Results will be sent when adapter becomes available.\r\n");
                        lblStatus!.Text = "⚠ Adapter offline - results not sent";
                        _errorLogger!.LogError($"Adapter is offline - results not sent. Specimen ID: {result.SpecimenId ?? "N/A"}, Adapter: {_adapterConfig!.AdapterHost ?? "N/A"}:{_adapterConfig.AdapterPort}");
                        
                        if (_analysisResultRepository != null)
                        {
                            try
                            {
                                // The stored record marks the send as failed with unknown status
                                // and no acknowledgement, so it can be told apart from results the
                                // adapter actually rejected.
                                var offlineSendResult = new SendResult
                                {
                                    Success = false,
                                    Status = AckStatus.Unknown,
                                    Message = "Adapter is offline",
                                    RawAck = null
                                };

                                var offlineHl7Message = Hl7MessageBuilder.BuildHl7Message(
                                    result,
                                    result.SpecimenId,
                                    _adapterConfig.EquipmentId,
                                    null);
                                // The HL7 bytes are decoded as UTF-8 only for storage next to the
                                // raw frame.
                                var offlineHl7MessageText = Encoding.UTF8.GetString(offlineHl7Message);

                                await _analysisResultRepository.SaveAnalysisResultAsync(
                                    result,
                                    offlineSendResult,
                                    _adapterConfig.EquipmentId,
                                    messageToParse,
                                    offlineHl7MessageText,
                                    null);
                            }
                            catch (Exception dbEx)
                            {
                                _errorLogger!.LogError($"Failed to save result to database: {dbEx.Message}");
                                System.Diagnostics.Debug.WriteLine($"Database save error: {dbEx.Message}");
                            }
                        }
                    }
                    else
                    {
                        // Send with ACK/NACK waiting
                        var hl7Message = Hl7MessageBuilder.BuildHl7Message(
                            result,
                            result.SpecimenId,
                            _adapterConfig!.EquipmentId);
                        var hl7MessageText = Encoding.UTF8.GetString(hl7Message);
                        // The adapter client receives the parsed result itself; the HL7 text built
                        // above is kept for the database record and the error log.
                        var sendResult = await _adapterClient!.SendResultAsync(result);
                        
                        // Save to database if enabled
                        if (_analysisResultRepository != null)
                        {
                            try
                            {
                                await _analysisResultRepository.SaveAnalysisResultAsync(
                                    result,
                                    sendResult,
                                    _adapterConfig.EquipmentId,
                                    messageToParse,
                                    hl7MessageText,
                                    sendResult.RawAck);
                            }
                            catch (Exception dbEx)
                            {
                                _errorLogger!.LogError($"Failed to save result to database: {dbEx.Message}");
                                System.Diagnostics.Debug.WriteLine($"Database save error: {dbEx.Message}");
                            }
                        }
                        
                        // Check sending status
                        if (sendResult.Success)
                        {
                            txtParsedResults!.AppendText($"\r\n=== ✓ Results sent to adapter successfully ===\r\n");
                            txtParsedResults.AppendText($"Status: {sendResult.Message}\r\n");
                            if (!string.IsNullOrEmpty(sendResult.AckControlId))
                            {
                                txtParsedResults.AppendText($"ACK Control ID: {sendResult.AckControlId}\r\n");
                            }
                            lblStatus!.Text = $"✓ Results sent: {result.Results.Count} analytes";
                        }
                        else
                        {
                            txtParsedResults!.AppendText($"\r\n=== ✗ Adapter response ===\r\n");
                            txtParsedResults.AppendText($"Status: {sendResult.Status}\r\n");
                            txtParsedResults.AppendText($"Message: {sendResult.Message}\r\n");
                            if (!string.IsNullOrEmpty(sendResult.AckControlId))
                            {
                                txtParsedResults.AppendText($"ACK Control ID: {sendResult.AckControlId}\r\n");
                            }
                            if (!string.IsNullOrEmpty(sendResult.RawAck))
                            {
                                // Показываем ACK с HL7 символами для наглядности
                                string displayAck = sendResult.RawAck
                                    .Replace("\x0B", "<VT>")  // VT (START)
                                    .Replace("\x1C", "<FS>")  // FS (END)
                                    .Replace("\r", "<CR>")    // CR
                                    .Replace("\r", "\\r")
                                    .Replace("\n", "\\n");  // LF (если есть)
                                txtParsedResults.AppendText($"\r\nRaw ACK: {displayAck}\r\n");
                            }
                            txtParsedResults.AppendText("\r\nCheck adapter settings (Settings button)\r\n");
                            // A port of zero or less is shown as "not set", like a missing host.
                            txtParsedResults.AppendText($"Adapter: {_adapterConfig!.AdapterHost ?? "not set"}:{(_adapterConfig.AdapterPort > 0 ? _adapterConfig.AdapterPort.ToString() : "not set")}\r\n");
                            lblStatus!.Text = $"✗ Error: {sendResult.Message}";
                            
                            // This overload records the whole send result together with the
                            // specimen id, adapter address and the HL7 bytes that were built for
                            // this result.
                            _errorLogger!.LogError("Failed to send results to adapter", sendResult, result.SpecimenId, _adapterConfig.AdapterHost, _adapterConfig.AdapterPort, hl7Message);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(messageToParse))
                {
                    txtParsedResults!.AppendText($"\r\n=== Frame received, parser returned no results ===\r\n");
                    // Long frames are cut to their first 120 characters, so a 300-character frame
                    // shows 120 characters followed by "...".
                    string preview = messageToParse.Length > 120 ? messageToParse.Substring(0, 120) + "..." : messageToParse;
                    txtParsedResults.AppendText(preview + "\r\n");
                    lblStatus!.Text = "Frame received (awaiting BC-2800 parser)";
                }
            }
            catch (Exception ex)
            {
                txtParsedResults!.AppendText($"\r\n=== Parse Error: {ex.Message} ===\r\n");
                System.Diagnostics.Debug.WriteLine($"Parse error: {ex.Message}");
                _errorLogger!.LogError($"Parse error: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the parsed-results box before writing, so each new result replaces earlier
        /// output, including messages from the frame extractor. Only the tail of the raw frame is
        /// shown: a 1,200-character frame shows its last 500 characters, from index 700.
        /// </summary>
        private void DisplayParsedResult(AnalysisResult result, string rawData)
        {
            txtParsedResults!.Clear();
            txtParsedResults.AppendText("=== PARSED RESULT ===\r\n\r\n");
            txtParsedResults.AppendText($"Specimen ID: {result.SpecimenId}\r\n");
            txtParsedResults.AppendText($"Analysis Date/Time: {result.AnalysisDateTime:yyyy-MM-dd HH:mm:ss}\r\n");
            txtParsedResults.AppendText($"Sample Type: {result.SampleType ?? "Not specified"}\r\n");
            txtParsedResults.AppendText($"Number of Results: {result.Results.Count}\r\n");
            txtParsedResults.AppendText("\r\n--- Results ---\r\n");
            
            foreach (var kvp in result.Results)
            {
                txtParsedResults.AppendText($"{kvp.Key}: {kvp.Value}\r\n");
            }
            
            txtParsedResults.AppendText("\r\n--- Raw Data (last 500 chars) ---\r\n");
            string preview = rawData.Length > 500 ? rawData.Substring(rawData.Length - 500) : rawData;
            txtParsedResults.AppendText(preview);
            txtParsedResults.AppendText("\r\n");
            
            txtParsedResults.SelectionStart = txtParsedResults.Text.Length;
            txtParsedResults.ScrollToCaret();
        }

        /// <summary>
        /// Applies settings from the dialog in a fixed order: capture the old port and rate, take
        /// the new settings, sync the extractor and checkbox, save, then rebuild the adapter
        /// client, notifications and adapter monitor, and finally reopen or keep the port. The port
        /// is reopened only when the port or baud rate changed, or when no port is open; otherwise
        /// only adapter monitoring restarts.
        /// </summary>
        private void BtnSettings_Click(object? sender, EventArgs e)
        {
            using (var settingsForm = new SettingsForm(_adapterConfig, false, _analysisResultRepository))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    // Сохраняем старые настройки COM-порта перед обновлением
                    var oldComPort = _adapterConfig?.ComPort;
                    // Captured before the replacement because the dialog returns a new settings
                    // object and the old values would otherwise be lost for the comparison below.
                    var oldBaudRate = _adapterConfig?.BaudRate ?? 0;
                    
                    _adapterConfig = settingsForm.GetConfiguration();
                    if (_frameExtractor != null)
                        _frameExtractor.ConfirmationEnabled = _adapterConfig.ConfirmationEnabled;
                    if (chkConfirmation != null)
                    {
                        chkConfirmation.CheckedChanged -= ChkConfirmation_CheckedChanged;
                        chkConfirmation.Checked = _adapterConfig.ConfirmationEnabled;
                        chkConfirmation.CheckedChanged += ChkConfirmation_CheckedChanged;
                    }
                    
                    // Сохраняем конфигурацию ДО инициализации адаптера и COM-порта,
                    // чтобы все настройки были доступны при переинициализации
                    try
                    {
                        MindrayBC2800VetConfigurationManager.SaveConfiguration(_adapterConfig);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка сохранения настроек: {ex.Message}", "Ошибка", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return; // Не продолжаем, если не удалось сохранить настройки
                    }
                    
                    // The old client is disposed only when its type implements IDisposable; the
                    // new one is built from the saved settings.
                    if (_adapterClient is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                    _adapterClient = new EasyAnalyzerGateway.Core.Adapters.RemoteAdapterClient(_adapterConfig);
                    InitializeNotifications();
                    
                    if (_adapterMonitor != null)
                    {
                        _adapterMonitor.StatusChanged -= AdapterMonitor_StatusChanged;
                        _adapterMonitor.Stop();
                        _adapterMonitor.Dispose();
                    }
                    // A new monitor is needed because it was constructed with the previous
                    // settings object; the old one is unsubscribed, stopped and disposed first so
                    // it cannot report status any more.
                    _adapterMonitor = new AdapterMonitor(_adapterConfig, _errorLogger!);
                    _adapterMonitor.StatusChanged += AdapterMonitor_StatusChanged;
                    
                    // Переключаем на новый COM-порт только если он действительно изменился.
                    // При любом изменении параметров COM-порта полностью переинициализируем порт
                    // (закрываем старый и открываем новый с новыми параметрами)
                    bool portChanged = !string.IsNullOrEmpty(oldComPort) && 
                                      !oldComPort.Equals(_adapterConfig.ComPort, StringComparison.OrdinalIgnoreCase);
                    bool baudRateChanged = oldBaudRate != _adapterConfig.BaudRate;
                    
                    if (_portManager != null && (portChanged || baudRateChanged))
                    {
                        // При любом изменении COM-порта полностью переинициализируем порт
                        ClosePortManager();
                        // Переинициализируем порт с новыми параметрами
                        StartSerialPortAutomatically();
                    }
                    else if (_portManager == null || !_portManager.IsOpen)
                    {
                        StartSerialPortAutomatically();
                    }
                    else
                    {
                        // СОМ-порт не изменился, просто перезапускаем мониторинг адаптера
                        _adapterMonitor.Start();
                        UpdateAdapterStatusDisplay("checking");
                        UpdateNotifyIconStatus("checking");
                        _adapterMonitor.CheckAvailability();
                    }
                    
                    // Refreshes the port list so the combo boxes show the newly saved port and
                    // rate; the selection handlers are detached during this, so it does not open
                    // the port a second time.
                    RefreshPorts();
                    MessageBox.Show("Настройки сохранены", "Настройки", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                    var validator = new MindrayBC2800VetConfigValidator(_adapterConfig);
                    // The window goes back to the tray only when the new settings are valid;
                    // otherwise it stays open for further correction.
                    if (validator.Validate().IsValid)
                    {
                        Hide();
                    }
                }
            }
        }

        /// <summary>
        /// Every error reported by the port manager produces its own modal message box on the UI
        /// thread; Invoke holds the reporting thread until the box is closed.
        /// </summary>
        private void PortManager_ErrorOccurred(object? sender, string error)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object?, string>(PortManager_ErrorOccurred), sender, error);
                return;
            }

            MessageBox.Show($"Ошибка: {error}", "Ошибка", 
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Updates the indicator and tray icon for every report, but raises the warning balloon
        /// only on a transition from online to offline. For example the sequence online, offline
        /// shows one balloon, while offline, offline or a first offline report after start shows
        /// none.
        /// </summary>
        private void AdapterMonitor_StatusChanged(object? sender, bool isOnline)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object?, bool>(AdapterMonitor_StatusChanged), sender, isOnline);
                return;
            }

            // Показываем уведомление о потере связи только если статус изменился с online на offline
            if (_wasOnline && !isOnline)
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.BalloonTipTitle = $"Адаптер {ADAPTER_NAME} недоступен";
                    _notifyIcon.BalloonTipText = $"Соединение анализатора {ANALYZER_NAME} с адаптером {ADAPTER_NAME} потеряно";
                    _notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
                    _notifyIcon.ShowBalloonTip(NOTIFICATION_DURATION_MS);
                }
            }
            _wasOnline = isOnline;

            string status = isOnline ? "online" : "offline";
            UpdateAdapterStatusDisplay(status);
            UpdateNotifyIconStatus(status);
        }

        private void UpdateAdapterStatusDisplay(string status)
        {
            // The null check comes before the thread check, so a call made before the labels exist
            // is dropped instead of being marshalled.
            if (lblAdapterStatus == null || lblAdapterIndicator == null) return;

            if (InvokeRequired)
            {
                Invoke(new Action<string>(UpdateAdapterStatusDisplay), status);
                return;
            }

            Color indicatorColor;
            string statusText;

            switch (status.ToLower())
            {
                case "online":
                    indicatorColor = Color.LimeGreen;
                    statusText = "(online)";
                    break;
                case "offline":
                    indicatorColor = Color.Red;
                    statusText = "(offline)";
                    break;
                case "checking":
                    indicatorColor = Color.Orange;
                    statusText = "(checking)";
                    break;
                case "unknown":
                default:
                    indicatorColor = Color.Gray;
                    statusText = "(unknown)";
                    break;
            }

            lblAdapterIndicator.BackColor = indicatorColor;
            lblAdapterStatus.Text = $"Адаптер {statusText}";
            // Refresh repaints at once instead of waiting for the next paint cycle.
            lblAdapterStatus.Refresh();
            lblAdapterIndicator.Refresh();
        }

        /// <summary>
        /// A user close without the Exit flag is cancelled and only hides the window, so the
        /// application keeps running in the tray. Any other close runs the teardown: port first so
        /// no new data arrives, then monitor, adapter client and notifications, then the database
        /// they depend on, then the tray icon and its images; the base handler is called only on
        /// this path.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !_isClosing)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                ClosePortManager();
                
                if (_adapterMonitor != null)
                {
                    _adapterMonitor.StatusChanged -= AdapterMonitor_StatusChanged;
                    _adapterMonitor.Stop();
                    _adapterMonitor.Dispose();
                }
                
                if (_adapterClient is IDisposable disposable)
                {
                    disposable.Dispose();
                }
                
                DisposeNotifications();
                
                if (_databaseManager != null)
                {
                    _databaseManager.Dispose();
                    _databaseManager = null;
                }
                
                if (_notifyIcon != null)
                {
                    // Hiding before disposing removes the icon from the tray right away.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
                
                _iconOnline?.Dispose();
                _iconOffline?.Dispose();
                _iconUnknown?.Dispose();
                
                base.OnFormClosing(e);
            }
        }
    }
}
