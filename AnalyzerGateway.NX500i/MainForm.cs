/*
 * Runs the gateway's main window: it loads the configuration (creating it through a first-run
 * dialog if needed), builds the database repositories, server API client, order queue, analyzer
 * server and workflow service, and wires their events to status labels, a scrolling log and a tray
 * icon. The order-fetch delegate given to the analyzer server pulls pending orders from the server
 * into the queue and returns every order the queue holds as new. Handlers for the workflow
 * service's status, statistics and error events block the raising thread with Invoke until the UI
 * has handled them. Analyzer-server events, log lines, fetch errors and tray refreshes are posted
 * with BeginInvoke instead. A settings change tears down the workflow, notification polling and
 * tray icon, then rebuilds them in the constructor's order and restarts the workflow if it was
 * running. Closing the window only hides it, unless the tray's exit item set the closing flag or
 * the close reason is not a user close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Services;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using EasyAnalyzerGateway.ClientNotifications.Tray;
using AnalyzerGateway.NX500i.Data;
using AnalyzerGateway.NX500i.Services;
using AnalyzerGateway.NX500i.Clients;
using AnalyzerGateway.NX500i.Communication;
using AnalyzerGateway.NX500i.Configuration;
using AnalyzerGateway.NX500i.Core.Configuration;
using AnalyzerGateway.NX500i.Core.Data;
using EasyAnalyzerGateway.Core.Logging;
using AnalyzerGateway.NX500i.Models;

namespace AnalyzerGateway.NX500i
{
    /// <summary>
    /// The form is passed as `this` to the notification polling service, and every event handler
    /// below marshals back to the UI thread it owns.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Версия приложения из метаданных сборки (три компонента, например 1.0.4). Обновляется только при сборке.
        /// </summary>
        private static readonly string ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.4";

        /// <summary>
        /// Serves as the caption of error boxes and the title of error and background balloons; the
        /// tray tooltip uses ApplicationTrayBaseName instead.
        /// </summary>
        private const string APPLICATION_NAME = "Fujifilm DRI-CHEM NX500i";
        /// <summary>Базовое имя приложения для сообщений в трее (без версии).</summary>
        public const string ApplicationTrayBaseName = "Fujifilm DRI-CHEM NX500i";

        /// <summary>Максимальное количество строк в логе</summary>
        private const int MaxLogLines = 200;
        /// <summary>
        /// Set by InitializeComponents from the configuration file. It is null only when loading
        /// failed, and in that case the constructor disposes the form before anything else reads
        /// it.
        /// </summary>
        private Nx500iConfiguration _config;
        private ServerApiClient _serverClient;
        private Nx500iAnalyzerServer _analyzerServer;
        private OrderQueueManager _orderQueue;
        private Nx500iWorkflowService _workflowService;
        private ErrorLogger _errorLogger;
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Shared by the order, result and client-notification repositories, and disposed only when
        /// the form really closes.
        /// </summary>
        private Nx500iDatabaseManager _databaseManager;
        private IOrderRepository _orderRepository;
        private IAnalysisResultRepository _analysisResultRepository;
        private Nx500iResultRepository _resultRepository;
        private ClientNotificationRepository _clientNotificationRepository;
        /// <summary>
        /// Created after the tray icon because it receives that icon. It is started and stopped
        /// together with the workflow, and disposed before the tray icon it uses.
        /// </summary>
        private ClientNotificationPollingService _notificationPolling;
        private DelegateClientNotificationLog _notificationLog;

        /// <summary>
        /// Colors for the notifications button: the idle pair is the system default look, and the
        /// unread pair highlights the button while the repository reports pending unread
        /// notifications.
        /// </summary>
        private static readonly Color NotificationButtonIdleBack = SystemColors.Control;
        private static readonly Color NotificationButtonIdleFore = SystemColors.ControlText;
        private static readonly Color NotificationButtonUnreadBack = Color.FromArgb(255, 248, 210);
        private static readonly Color NotificationButtonUnreadFore = Color.FromArgb(180, 85, 0);

        // UI Controls
        private Label lblServerStatus;
        /// <summary>
        /// Hidden until a server status event carries a message or a pending-orders fetch fails; it
        /// shows the latest such message.
        /// </summary>
        private Label lblServerMessage;
        private Label lblAnalyzerStatus;
        private Label lblQueueInfo;
        private TextBox txtLog;
        private Button btnSettings;
        private Button btnStart;
        private Button btnStop;
        private Button btnViewDatabase;
        private Button btnNotifications;
        /// <summary>
        /// Enabled only while the workflow runs, and also disabled for the duration of its own
        /// request.
        /// </summary>
        private Button btnRequestOrders;
        private ContextMenuStrip _trayMenu;
        /// <summary>
        /// Set only by the tray menu's exit item, so that FormClosing lets the close proceed
        /// instead of hiding the window.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// The rendered tray icon. The form owns it and disposes it when it is replaced and on the
        /// final close.
        /// </summary>
        private Icon _trayDynamicIcon;
        /// <summary>
        /// The last server status reported by the workflow. It drives the tray icon and the
        /// tooltip's server line, and stays Unknown until the first status event arrives.
        /// </summary>
        private ClientNotificationTrayServerStatus _trayServerConnectionStatus = ClientNotificationTrayServerStatus.Unknown;
        /// <summary>
        /// Status and unread flag the current icon was drawn for. Comparing against them avoids
        /// redrawing on every refresh; a null value forces a redraw.
        /// </summary>
        private ClientNotificationTrayServerStatus? _trayIconRenderedTrayStatus;
        private bool _trayIconRenderedHasUnread;

        /// <summary>
        /// Order matters here. Controls exist before any handler can log, and the configuration
        /// exists before services are built. The tray icon exists before the polling service that
        /// receives it, and the handle exists before UpdateUI and the first tray refresh.
        /// </summary>
        public MainForm()
        {
            // Sets window properties and hooks Load and FormClosing. InitializeUI then creates the
            // controls, so AddLog and the status labels work before any service can raise an
            // event.
            InitializeComponent();
            InitializeUI();

            // Проверяем наличие конфигурационного файла
            if (!Nx500iConfigurationManager.ConfigFileExists())
            {
                // Показываем окно инициализации при первом запуске
                if (!ShowInitialSettings())
                {
                    // Application.Exit here does not stop the constructor's caller; Program does
                    // not run the form while no configuration file exists, and the return skips
                    // the rest of the setup.
                    Application.Exit();
                    return;
                }
            }

            // Loads the configuration, builds the database, clients, queue and workflow, and
            // subscribes to their events. A failure to load leaves _config null.
            InitializeComponents();
            // A configuration that could not be loaded has been reported and Application.Exit
            // called; the disposed form is not run by Program.
            if (_config == null)
            {
                Dispose();
                return;
            }
            InitializeNotifyIcon();
            // Sends warnings and errors from the notification subsystem into the same file log as
            // the rest of the gateway.
            _notificationLog = new DelegateClientNotificationLog(
                m => _errorLogger?.LogWarning(m),
                (m, ex, c) => _errorLogger?.LogError(m, ex, c));
            // Notifications are stored in the gateway's own database through the shared database
            // manager.
            _clientNotificationRepository = new ClientNotificationRepository(_databaseManager, "nx500i");
            // The polling service receives a notification transport made from the server client,
            // this form, the tray icon for balloons, a version getter, LogToUi for log lines, and
            // the tray refresh as its change callback. That callback keeps the button and icon
            // counts in line with what the service stores.
            _notificationPolling = new ClientNotificationPollingService(
                _config,
                _serverClient.CreateNotificationTransport(),
                _clientNotificationRepository,
                _notificationLog,
                this,
                _notifyIcon,
                () => ApplicationVersion,
                LogToUi,
                RefreshTrayIconAndNotificationsUi);
            // Mono raises Load from inside window creation, before InvokeRequired knows the UI thread;
            // the handle made here lets the auto-started workflow's first events marshal to it.
            CreateHandle();
            // Sets the button states from the loaded configuration before the form is shown; Load
            // then starts the workflow without a click.
            UpdateUI();
            RefreshTrayIconAndNotificationsUi();
        }

        private void InitializeComponent()
        {
            Text = "Fujifilm DRI-CHEM NX500i v" + ApplicationVersion;
            Size = new Size(800, 600);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;
        }

        /// <summary>
        /// Runs when the form is first shown and starts the workflow and notification polling
        /// automatically. A failure goes only to the file log and UpdateUI is skipped, so the
        /// buttons keep the state set in the constructor and Start stays available when the
        /// configuration is valid.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Автоматически запускаем workflow при старте приложения
            if (_workflowService != null && !_workflowService.IsRunning)
            {
                try
                {
                    _workflowService.Start();
                    // Polling starts only after the workflow start returned without throwing.
                    _notificationPolling?.Start();
                    UpdateUI();
                    AddLog("Рабочий процесс запущен автоматически");
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка автозапуска: {ex.Message}", ex, "MFErr001");
                }
            }
        }

        /// <summary>
        /// Lays controls out top to bottom at absolute positions. y starts at 20, grows by 30 for
        /// each status row, by 40 before the log and by 360 after it, so the buttons share one row
        /// at 20 + 30 * 3 + 40 + 360 = 510.
        /// </summary>
        private void InitializeUI()
        {
            int y = 20;
            int spacing = 30;

            // Server Status
            lblServerStatus = new Label
            {
                Text = "Серверная часть: Не подключено",
                Location = new Point(20, y),
                Size = new Size(400, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblServerStatus);
            y += spacing;

            // Server Message (hidden by default)
            lblServerMessage = new Label
            {
                Text = "",
                Location = new Point(20, y),
                Size = new Size(600, 20),
                ForeColor = Color.Orange,
                Visible = false
            };
            Controls.Add(lblServerMessage);
            y += spacing;

            // Analyzer Status
            lblAnalyzerStatus = new Label
            {
                Text = "Анализатор: Неизвестно",
                Location = new Point(20, y),
                Size = new Size(400, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblAnalyzerStatus);
            y += spacing;

            // Queue Info
            lblQueueInfo = new Label
            {
                Text = "Очередь: 0 заданий",
                Location = new Point(20, y),
                Size = new Size(400, 20)
            };
            Controls.Add(lblQueueInfo);
            y += spacing + 10;

            // Log
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(20, y),
                Size = new Size(740, 350),
                Font = new Font("Consolas", 9)
            };
            Controls.Add(txtLog);
            y += 360;

            // Buttons
            btnSettings = new Button
            {
                Text = "Настройки",
                Location = new Point(20, y),
                Size = new Size(100, 30)
            };
            btnSettings.Click += BtnSettings_Click;
            Controls.Add(btnSettings);

            // Start and Stop begin disabled; UpdateUI enables one of them once the workflow
            // exists.
            btnStart = new Button
            {
                Text = "Запустить",
                Location = new Point(130, y),
                Size = new Size(100, 30),
                Enabled = false
            };
            btnStart.Click += BtnStart_Click;
            Controls.Add(btnStart);

            btnStop = new Button
            {
                Text = "Остановить",
                Location = new Point(240, y),
                Size = new Size(100, 30),
                Enabled = false
            };
            btnStop.Click += BtnStop_Click;
            Controls.Add(btnStop);

            btnViewDatabase = new Button
            {
                Text = "Просмотр БД",
                Location = new Point(350, y),
                Size = new Size(100, 30)
            };
            btnViewDatabase.Click += BtnViewDatabase_Click;
            Controls.Add(btnViewDatabase);

            // Flat style with UseVisualStyleBackColor turned off is what lets the back color set
            // by RefreshNotificationButtonCounts show.
            btnNotifications = new Button
            {
                Text = "Уведомления",
                Location = new Point(460, y),
                Size = new Size(155, 30),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = NotificationButtonIdleBack,
                ForeColor = NotificationButtonIdleFore
            };
            btnNotifications.FlatAppearance.BorderSize = 1;
            btnNotifications.FlatAppearance.BorderColor = SystemColors.ControlDark;
            btnNotifications.Click += BtnNotifications_Click;
            Controls.Add(btnNotifications);

            btnRequestOrders = new Button
            {
                Text = "Запросить задания",
                Location = new Point(625, y),
                Size = new Size(120, 30),
                Enabled = false // Изначально недоступна, пока рабочий процесс не запущен
            };
            btnRequestOrders.Click += BtnRequestOrders_Click;
            Controls.Add(btnRequestOrders);
        }

        /// <summary>
        /// Opens the notification history, then refreshes the counts, since viewing the history can
        /// change the unread number shown.
        /// </summary>
        private void BtnNotifications_Click(object sender, EventArgs e)
        {
            _notificationPolling?.ShowHistory();
            RefreshTrayIconAndNotificationsUi();
        }

        /// <summary>
        /// Keeps the notifications button and the tray icon in step with the repository's unread
        /// count and the last server status. It is the polling service's change callback and may be
        /// called from any thread, so it re-posts itself to the UI thread without waiting.
        /// </summary>
        private void RefreshTrayIconAndNotificationsUi()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshTrayIconAndNotificationsUi));
                return;
            }

            // While the tray icon is absent (after it is disposed in settings or on close, before
            // it is recreated) there is nothing to update, and the button is left unchanged too.
            if (_notifyIcon == null)
                return;

            RefreshNotificationButtonCounts();

            int n;
            try
            {
                // A failing repository counts as zero unread, so the tray still shows the server
                // state.
                n = _clientNotificationRepository != null ? _clientNotificationRepository.CountPendingVisualUnread() : 0;
            }
            catch
            {
                n = 0;
            }

            var hasUnread = n > 0;
            var ts = _trayServerConnectionStatus;
            // Redraws only when no icon exists yet or when the status or unread flag differs from
            // what the current icon shows. For example, a second refresh with Online status and
            // still 3 unread reuses the existing icon.
            var needIconRender = _trayDynamicIcon == null
                                 || ts != _trayIconRenderedTrayStatus
                                 || hasUnread != _trayIconRenderedHasUnread;

            if (needIconRender)
            {
                try
                {
                    // The new icon is created before the old one is disposed, so a rendering
                    // failure keeps the previous icon. Only when none was ever drawn does the tray
                    // fall back to the system application icon.
                    var newIcon = ClientNotificationTrayIconRenderer.CreateTrayIcon(ts, hasUnread);
                    _trayDynamicIcon?.Dispose();
                    _trayDynamicIcon = newIcon;
                    _notifyIcon.Icon = _trayDynamicIcon;
                    _trayIconRenderedTrayStatus = ts;
                    _trayIconRenderedHasUnread = hasUnread;
                }
                catch
                {
                    if (_trayDynamicIcon == null)
                        _notifyIcon.Icon = SystemIcons.Application;
                }
            }

            // Any status other than Online or Offline reads as unknown in the tooltip's second
            // line.
            var serverLine = ts switch
            {
                ClientNotificationTrayServerStatus.Online => "Сервер: онлайн",
                ClientNotificationTrayServerStatus.Offline => "Сервер: офлайн",
                _ => "Сервер: неизвестно"
            };
            // The unread count is added as a third tooltip line only when it is positive.
            var tip = n > 0
                ? $"{ApplicationTrayBaseName}\n{serverLine}\nУведомлений: {n}"
                : $"{ApplicationTrayBaseName}\n{serverLine}";
            // Caps the tooltip at 120 characters: a 130-character tip becomes its first 117
            // characters plus an ellipsis, 118 in all.
            if (tip.Length > 120)
                tip = tip.Substring(0, 117) + "…";
            _notifyIcon.Text = tip;
        }

        /// <summary>
        /// Puts the unread count in the caption and switches to the highlight colors when it is
        /// positive; for example, 4 unread gives the caption followed by (4). Zero, or an exception
        /// from the repository, restores the plain caption and system colors.
        /// </summary>
        private void RefreshNotificationButtonCounts()
        {
            if (btnNotifications == null || _clientNotificationRepository == null)
                return;
            try
            {
                var n = _clientNotificationRepository.CountPendingVisualUnread();
                if (n > 0)
                {
                    btnNotifications.Text = $"Уведомления ({n})";
                    btnNotifications.BackColor = NotificationButtonUnreadBack;
                    btnNotifications.ForeColor = NotificationButtonUnreadFore;
                }
                else
                {
                    btnNotifications.Text = "Уведомления";
                    btnNotifications.BackColor = NotificationButtonIdleBack;
                    btnNotifications.ForeColor = NotificationButtonIdleFore;
                }
            }
            catch
            {
                btnNotifications.Text = "Уведомления";
                btnNotifications.BackColor = NotificationButtonIdleBack;
                btnNotifications.ForeColor = NotificationButtonIdleFore;
            }
        }

        /// <summary>
        /// First-run path. It shows the settings dialog on a default configuration and writes the
        /// result to the configuration file only on OK. Any other dialog result returns false, and
        /// the constructor stops its setup.
        /// </summary>
        private bool ShowInitialSettings()
        {
            var defaultConfig = new Nx500iConfiguration();

            using (var settingsForm = new SettingsForm(defaultConfig, isInitialSetup: true))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    var newConfig = settingsForm.GetConfiguration();
                    Nx500iConfigurationManager.SaveConfiguration(newConfig);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds every service from the configuration file. It runs from the constructor and again
        /// after a settings change, so it always reloads the file and assigns each field anew
        /// rather than reusing the old objects.
        /// </summary>
        private void InitializeComponents()
        {
            // Initialize configuration
            try
            {
                // Reading the file here is what makes a settings change take effect, because
                // BtnSettings_Click saves first and then calls this method.
                _config = Nx500iConfigurationManager.LoadConfiguration();
            }
            catch (Exception)
            {
                // A file that cannot be read or parsed is reported below as a damaged configuration.
                _config = null;
            }

            // Проверяем, что конфигурация загружена
            if (_config == null)
            {
                // Without a configuration there is no equipment id or retention setting, so a
                // logger with fixed values records the failure before the error box and the exit.
                var emergencyLogger = new ErrorLogger("UNKNOWN", "logs", 90);
                emergencyLogger.LogError("Ошибка загрузки конфигурации", new Exception("Конфигурация не найдена или повреждена"));

                MessageBox.Show(this, "Ошибка загрузки конфигурации", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }

            // Initialize ErrorLogger (используем EquipmentId, если доступен)
            _errorLogger = new ErrorLogger(_config.EquipmentId ?? "UNKNOWN", "logs", _config.LogRetentionDays);

            // Инициализируем SQLite базу данных
            try
            {
                // An empty DatabasePath falls back to the default relative path. A relative path
                // is anchored at the application's base directory, so the default resolves to the
                // data folder next to the executable whatever the current directory is.
                var dbPath = _config.DatabasePath;
                if (string.IsNullOrEmpty(dbPath))
                {
                    dbPath = "data/c10client.db"; // По умолчанию
                }

                // Если путь относительный, делаем его относительно исполняемого файла
                if (!Path.IsPathRooted(dbPath))
                {
                    dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                }

                // Создаем менеджер базы данных
                _databaseManager = new Nx500iDatabaseManager(dbPath);
                // The schema must be initialized before repositories are created on it. If any
                // step throws, the error is logged and shown but construction continues, and
                // fields not yet reached keep their previous values (null on the first run).
                _databaseManager.InitializeDatabase();

                // Создаем репозитории
                _orderRepository = new OrderRepository(_databaseManager);
                _analysisResultRepository = new AnalysisResultRepository(_databaseManager);

                _resultRepository = new Nx500iResultRepository(_analysisResultRepository, _databaseManager);
            }
            catch (Exception ex)
            {
                string errorMsg = $"Ошибка инициализации базы данных: {ex.Message}";
                _errorLogger.LogError(errorMsg, ex);
                MessageBox.Show(this, errorMsg, APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Initialize ServerApiClient
            _serverClient = new ServerApiClient(_config);

            // Initialize OrderRepository and OrderQueueManager
            _orderQueue = new OrderQueueManager(_orderRepository, _errorLogger);

            // Функция для запроса "Готовых к транспортировке" заданий
            Func<Task<List<RequestPost>>> fetchNewOrders = async () =>
            {
                // This delegate is handed to the analyzer server. Each call asks the server for
                // pending orders, queues those whose UritId is not already known, and returns the
                // queue's new orders. An exception from the request itself is not caught here and
                // reaches whoever invoked the delegate.
                var ordersResponse = await _serverClient.GetPendingOrdersAsync();

                // A null response or null data becomes an empty list. A null response reports no
                // error and still falls through to returning the queue's contents.
                List<RequestPost> fetchedOrders = ordersResponse?.Data ?? new List<RequestPost>();

                // Обработка ошибок
                if (ordersResponse != null && !ordersResponse.IsSuccess)
                {
                    // An unsuccessful response is reported to the UI, file log and tray, but the
                    // queue is still returned, so the analyzer still receives orders fetched by
                    // earlier calls.
                    ShowGetPendingError(ordersResponse.Message ?? "Неизвестная ошибка");
                }
                else if (ordersResponse != null && ordersResponse.IsSuccess && fetchedOrders != null && fetchedOrders.Count > 0)
                {
                    try
                    {
                        foreach (var order in fetchedOrders)
                        {
                            // The UritId check keeps repeats out when the server sends an order
                            // again: if orders A and B arrive while A is already queued, only B is
                            // added.
                            if (!_orderQueue.ContainsOrder(order.UritId))
                            {
                                await _orderQueue.AddOrderAsync(order);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A storage failure stops adding the rest of this batch but does not fail
                        // the fetch.
                        _errorLogger?.LogError($"Ошибка сохранения заданий при QRF: {ex.Message}", ex);
                    }
                }

                // Возвращаем ВСЕ "новые" задания из репозитория (включая только что полученные с сервера + оставшиеся от предыдущих циклов с LIS-синхронизацией).
                return _orderQueue.GetNewOrders();
            };

            _analyzerServer = new Nx500iAnalyzerServer(_config, fetchNewOrders);

            // Initialize Nx500iWorkflowService с поддержкой новой схемы БД
            _workflowService = new Nx500iWorkflowService(
                _config,
                _serverClient,
                _analyzerServer,
                _orderQueue,
                _resultRepository);

            // HL7-Log / ошибки: Log до регистрации обработчиков и до первых событий TCP (раньше Log назначался последним — терялись первые строки и генерировались ErrorOccurred без гарантированного порядка).
            AnalyzerGateway.NX500i.Hl7.OmlDsrParser.Log = LogToUi;
            _analyzerServer.OnLog = LogToUi;

            // Subscribe to server events
            _analyzerServer.ConnectionAccepted += AnalyzerServer_ConnectionAccepted;
            // Each handler checks InvokeRequired and re-posts itself, so these events may be
            // raised from any thread.
            _analyzerServer.MessageReceived += AnalyzerServer_MessageReceived;
            _workflowService.StatusChanged += WorkflowService_StatusChanged;
            _workflowService.StatisticsChanged += WorkflowService_StatisticsChanged;
            _workflowService.ErrorOccurred += WorkflowService_ErrorOccurred;
            _workflowService.ErrorOccurredWithContext += WorkflowService_ErrorOccurredWithContext;
            _workflowService.AnalyzerStatusChanged += WorkflowService_AnalyzerStatusChanged;
            _workflowService.ServerStatusChanged += WorkflowService_ServerStatusChanged;

            // Validate configuration
            var validator = new Nx500iConfigValidator(_config);
            // An invalid configuration only produces a warning that lists each error on its own
            // line. The services stay built, and UpdateUI keeps Start disabled until the errors
            // are corrected in settings.
            var validationResult = validator.Validate();

            if (!validationResult.IsValid)
            {
                MessageBox.Show(
                    this,
                    "Ошибки в конфигурации:\n- " + string.Join("\n- ", validationResult.Errors),
                    "Fujifilm DRI-CHEM NX500i - Ошибка конфигурации",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds a new tray menu and icon each time it runs; the settings handler disposes the
        /// previous pair first. The icon starts with the system application icon and the base name,
        /// and the first tray refresh replaces both with the rendered status icon and the full
        /// tooltip.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            _trayMenu = new ContextMenuStrip();

            _trayMenu.Items.Add("Показать", null, (s, e) =>
            {
                Show();
                WindowState = FormWindowState.Normal;
            });

            _trayMenu.Items.Add("Уведомления…", null, (s, e) => { _notificationPolling?.ShowHistory(); });

            _trayMenu.Items.Add("Выход", null, (s, e) =>
            {
                // The flag must be set before Application.Exit so that FormClosing treats the
                // close as final instead of hiding the window.
                _isClosing = true;
                Application.Exit();
            });

            _notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = ApplicationTrayBaseName,
                ContextMenuStrip = _trayMenu,
                Visible = true
            };

            _notifyIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = FormWindowState.Normal;
            };
        }

        /// <summary>Показ уведомления в области уведомлений.</summary>
        /// <param name="timeoutMs">Время показа, мс.</param>
        /// <param name="title">Заголовок.</param>
        /// <param name="body">Текст.</param>
        /// <param name="icon">Иконка уведомления.</param>
        private void ShowNotifyIconInfoBalloon(int timeoutMs, string title, string body, ToolTipIcon icon)
        {
            // Does nothing while the tray icon is absent, for example during a settings rebuild or
            // after the final close.
            if (_notifyIcon == null)
                return;

            // The polling service and this method share one tray icon. Clearing the service's
            // balloon click target first means a click on this plain balloon is not tied to an
            // earlier notification balloon.
            _notificationPolling?.ClearNotificationBalloonClickTarget();

            _notifyIcon.ShowBalloonTip(
                timeoutMs,
                title,
                body,
                icon);
        }

        /// <summary>
        /// Recomputes the button states from a fresh validation of the current configuration and
        /// from the workflow's running flag. Start needs a valid configuration and a stopped
        /// workflow; Stop and Request orders need a running one.
        /// </summary>
        private void UpdateUI()
        {
            // Проверяем конфигурацию: если все данные не введены, блокируем запуск
            var validator = new Nx500iConfigValidator(_config);
            var validationResult = validator.Validate();
            bool configurationComplete = validationResult.IsValid;

            btnStart.Enabled = configurationComplete && !_workflowService.IsRunning;
            btnStop.Enabled = _workflowService.IsRunning;
            btnRequestOrders.Enabled = _workflowService != null && _workflowService.IsRunning;
        }

        /// <summary>
        /// Applies new settings by rebuilding rather than changing live objects. It saves, stops
        /// the workflow if it runs, and disposes polling, tray icon, rendered icon, menu and
        /// workflow. It then rebuilds everything with the constructor's steps and restarts if the
        /// workflow had been running.
        /// </summary>
        private void BtnSettings_Click(object sender, EventArgs e)
        {
            using (var settingsForm = new SettingsForm(_config, isInitialSetup: false))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    var newConfig = settingsForm.GetConfiguration();
                    Nx500iConfigurationManager.SaveConfiguration(newConfig);
                    // InitializeComponents reloads the file just saved, so this copy is replaced
                    // again by the loaded one.
                    _config = newConfig;

                    // Save IsRunning state before restart
                    bool wasRunning = _workflowService?.IsRunning ?? false;

                    // Stop service if it's running (required for configuration changes to take effect)
                    if (wasRunning)
                    {
                        _workflowService.Stop();
                    }

                    // Polling goes first because it holds the tray icon disposed next.
                    _notificationPolling?.Dispose();
                    _notificationPolling = null;

                    // Clean up tray icon before reinitializing components
                    if (_notifyIcon != null)
                    {
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _notifyIcon = null;
                    }

                    if (_trayDynamicIcon != null)
                    {
                        _trayDynamicIcon.Dispose();
                        _trayDynamicIcon = null;
                    }
                    // With _trayDynamicIcon also null, the next refresh must render a fresh icon
                    // for the new tray.
                    _trayIconRenderedTrayStatus = null;
                    _trayMenu?.Dispose();
                    _trayMenu = null;
                    // The old workflow releases its server client and analyzer server before they are replaced.
                    _workflowService?.Dispose();

                    // Rebuilds configuration, logger, database, client, queue, analyzer server and
                    // workflow, and subscribes the handlers to the new objects. The tray icon and
                    // polling must come after it in this order, because polling needs both the new
                    // client and the new icon.
                    InitializeComponents();
                    InitializeNotifyIcon();
                    _notificationLog = new DelegateClientNotificationLog(
                        m => _errorLogger?.LogWarning(m),
                        (m, ex, c) => _errorLogger?.LogError(m, ex, c));
                    _clientNotificationRepository = new ClientNotificationRepository(_databaseManager, "nx500i");
                    _notificationPolling = new ClientNotificationPollingService(
                        _config,
                        _serverClient.CreateNotificationTransport(),
                        _clientNotificationRepository,
                        _notificationLog,
                        this,
                        _notifyIcon,
                        () => ApplicationVersion,
                        LogToUi,
                        RefreshTrayIconAndNotificationsUi);

                    // Restart service if it was running before
                    if (wasRunning)
                    {
                        _workflowService.Start();
                        _notificationPolling?.Start();
                    }

                    // Refreshes after the rebuild, so the buttons reflect the new configuration's
                    // validity and the new tray shows the current status and unread count.
                    UpdateUI();
                    RefreshTrayIconAndNotificationsUi();
                }
            }
        }

        /// <summary>
        /// Starts the workflow and notification polling together. On failure, both the file log and
        /// a message box report it, and the buttons keep their previous state because UpdateUI is
        /// skipped.
        /// </summary>
        private void BtnStart_Click(object sender, EventArgs e)
        {
            try
            {
                _workflowService.Start();
                _notificationPolling?.Start();
                UpdateUI();
                AddLog("Рабочий процесс запущен");
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка запуска рабочего процесса: {ex.Message}", ex, "MFErr001");
                MessageBox.Show(this, $"Ошибка запуска: {ex.Message}", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stops the workflow, then polling; polling stays paused until the next start.
        /// </summary>
        private void BtnStop_Click(object sender, EventArgs e)
        {
            try
            {
                _workflowService.Stop();
                _notificationPolling?.Stop();
                UpdateUI();
                AddLog("Рабочий процесс остановлен");
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка остановки рабочего процесса: {ex.Message}", ex, "MFErr002");
                MessageBox.Show(this, $"Ошибка остановки: {ex.Message}", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler. Its await resumes on the UI thread,
        /// so AddLog and the button can be used directly afterwards.
        /// </summary>
        private async void BtnRequestOrders_Click(object sender, EventArgs e)
        {
            if (_workflowService == null || !_workflowService.IsRunning)
            {
                MessageBox.Show(this, "Рабочий процесс не запущен. Запустите процесс перед запросом заданий.", "Информация",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Disabling the button for the request keeps a second click from starting an
                // overlapping request; finally re-enables it on every path.
                btnRequestOrders.Enabled = false;
                AddLog("Запрос заданий с сервера...");

                var response = await _workflowService.RequestOrdersAsync();
                // Success requires both the IsSuccess flag and a 2xx status, so a response flagged
                // successful with status 0 is logged as an error.
                if (response != null && response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    AddLog("Запрос заданий выполнен");
                }
                else
                {
                string errorText;
                // The server's message wins when it has text; otherwise a fallback is chosen by
                // status. For example, 404 with an empty message yields the 4xx fallback
                // containing 404, and status 0 yields the no-response text.
                if (response == null)
                {
                    errorText = "Нет ответа от сервера";
                }
                else if (response.StatusCode == 0)
                    errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : "Нет ответа от сервера";
                else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка {response.StatusCode}";
                else
                    errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка сервера (код {response?.StatusCode})";

                    // The status code appears in parentheses only when it is positive, so a
                    // failure with code 0 logs just the text.
                    if (response != null && response.StatusCode > 0)
                    {
                        AddLog($"Ошибка при запросе заданий ({response.StatusCode}): {errorText}");
                    }
                    else
                    {
                        AddLog($"Ошибка при запросе заданий: {errorText}");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the request goes to the file log with its own code, to the UI
                // log and to a message box. A failed response, by contrast, goes only to the UI
                // log.
                _errorLogger?.LogError($"Ошибка при запросе заданий с сервера: {ex.Message}", ex, "MFErr003");
                AddLog($"Ошибка при запросе заданий: {ex.Message}");
                MessageBox.Show(this, $"Ошибка при запросе заданий: {ex.Message}", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnRequestOrders.Enabled = true;
            }
        }

        /// <summary>
        /// Both repositories are checked because database setup can fail partway. The viewer is
        /// modal and is disposed after it closes.
        /// </summary>
        private void BtnViewDatabase_Click(object sender, EventArgs e)
        {
            // Проверяем, что база данных инициализирована
            if (_analysisResultRepository == null)
            {
                MessageBox.Show(this,
                    "База данных не инициализирована. Проверьте настройки.", 
                    APPLICATION_NAME + " - Ошибка", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
                return;
            }

            // Проверяем репозиторий заданий
            if (_orderRepository == null)
            {
                MessageBox.Show(this,
                    "Репозиторий заданий не инициализирован. Проверьте настройки.", 
                    APPLICATION_NAME + " - Ошибка", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
                return;
            }

            // Открываем окно просмотра базы данных
            using (var dbViewForm = new DatabaseViewForm(_analysisResultRepository, _orderRepository, _config, _orderQueue, _errorLogger))
            {
                dbViewForm.ShowDialog(this);
            }
        }

        private void AnalyzerServer_ConnectionAccepted(object sender, EventArgs e)
        {
            // Uses BeginInvoke so the analyzer server's thread does not wait for the UI.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, EventArgs>(AnalyzerServer_ConnectionAccepted), sender, e);
                return;
            }

            AddLog("Подключение анализатора принято");
        }

        /// <summary>
        /// Echoes raw analyzer traffic to the log. The bytes are decoded as UTF-8 and split on CR
        /// and LF with empty pieces dropped, so two segments each ending in CR show as two indented
        /// lines.
        /// </summary>
        private void AnalyzerServer_MessageReceived(object sender, byte[] data)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, byte[]>(AnalyzerServer_MessageReceived), sender, data);
                return;
            }

            if (data == null || data.Length == 0) return;

            try
            {
                AddLog($"Получено ({data.Length} байт):");

                var text = Encoding.UTF8.GetString(data);
                var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    AddLog($"  {line}");
                }
            }
            catch (Exception ex)
            {
                AddLog($"Ошибка отображения: {ex.Message}");
            }
        }


        /// <summary>
        /// Invoke blocks the workflow thread until the message is in the log, so lines from one
        /// thread appear in the order they were raised.
        /// </summary>
        private void WorkflowService_StatusChanged(object sender, string message)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_StatusChanged(sender, message)));
                return;
            }

            AddLog(message);
        }

        private void WorkflowService_StatisticsChanged(object sender, OrderQueueStatistics stats)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_StatisticsChanged(sender, stats)));
                return;
            }

            // Writes all five queue counters into the single queue label.
            lblQueueInfo.Text = $"Очередь: Всего={stats.Total}, Новых={stats.New}, Отправлено={stats.Sent}, Подтверждено={stats.Acked}, Ошибок={stats.Error}";
        }

        private void WorkflowService_AnalyzerStatusChanged(object sender, Nx500iWorkflowService.AnalyzerConnectionStatus status)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_AnalyzerStatusChanged(sender, status)));
                return;
            }

            UpdateAnalyzerStatusDisplay(status);
        }

        /// <summary>
        /// Like the other workflow handlers, this one blocks the raising thread with Invoke and
        /// then passes the status to the display method.
        /// </summary>
        private void WorkflowService_ServerStatusChanged(object sender, Nx500iWorkflowService.ServerStatusInfo statusInfo)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_ServerStatusChanged(sender, statusInfo)));
                return;
            }

            UpdateServerStatusDisplay(statusInfo);
        }

        /// <summary>
        /// Translates the workflow status into the tray enum first, so the tray stays correct even
        /// without the label. It then paints the label, shows or hides the server message, and
        /// refreshes the tray.
        /// </summary>
        private void UpdateServerStatusDisplay(Nx500iWorkflowService.ServerStatusInfo statusInfo)
        {
            if (statusInfo == null) return;

            switch (statusInfo.Status)
            {
                case Nx500iWorkflowService.ServerConnectionStatus.Online:
                    _trayServerConnectionStatus = ClientNotificationTrayServerStatus.Online;
                    break;
                case Nx500iWorkflowService.ServerConnectionStatus.Offline:
                    _trayServerConnectionStatus = ClientNotificationTrayServerStatus.Offline;
                    break;
                default:
                    _trayServerConnectionStatus = ClientNotificationTrayServerStatus.Unknown;
                    break;
            }

            // Without the label there is nothing more to paint, but the tray still refreshes with
            // the new status.
            if (lblServerStatus == null)
            {
                RefreshTrayIconAndNotificationsUi();
                return;
            }

            Color color;
            string text;

            switch (statusInfo.Status)
            {
                case Nx500iWorkflowService.ServerConnectionStatus.Online:
                    color = Color.Green;
                    text = "Сервер: Онлайн";
                    break;
                case Nx500iWorkflowService.ServerConnectionStatus.Offline:
                    color = Color.Red;
                    text = "Сервер: Оффлайн";
                    break;
                default:
                    color = Color.Gray;
                    text = "Сервер: Неизвестно";
                    break;
            }

            lblServerStatus.Text = text;
            lblServerStatus.ForeColor = color;

            // A non-empty message is shown on the message label and as a warning balloon every
            // time a status event carries it. An empty message hides the label, which also clears
            // a fetch error set by ShowGetPendingError.
            if (!string.IsNullOrEmpty(statusInfo.Message))
            {
                if (lblServerMessage != null)
                {
                    lblServerMessage.Text = statusInfo.Message;
                    lblServerMessage.Visible = true;
                }

                // Show balloon notification with server message
                ShowNotifyIconInfoBalloon(5000, "Сообщение от сервера", statusInfo.Message, ToolTipIcon.Warning);
            }
            else
            {
                if (lblServerMessage != null)
                {
                    lblServerMessage.Text = "";
                    lblServerMessage.Visible = false;
                }
            }

            RefreshTrayIconAndNotificationsUi();
        }

        /// <summary>
        /// Maps the analyzer status to label text and color; Unknown and any unlisted value share
        /// the gray display.
        /// </summary>
        private void UpdateAnalyzerStatusDisplay(Nx500iWorkflowService.AnalyzerConnectionStatus status)
        {
            if (lblAnalyzerStatus == null) return;

            Color color;
            string text;

            switch (status)
            {
                case Nx500iWorkflowService.AnalyzerConnectionStatus.Online:
                    color = Color.LimeGreen;
                    text = "Анализатор: Подключено";
                    break;
                case Nx500iWorkflowService.AnalyzerConnectionStatus.Offline:
                    color = Color.Red;
                    text = "Анализатор: Не подключено";
                    break;
                case Nx500iWorkflowService.AnalyzerConnectionStatus.Unknown:
                default:
                    color = Color.Gray;
                    text = "Анализатор: Неизвестно";
                    break;
            }

            lblAnalyzerStatus.Text = text;
            lblAnalyzerStatus.ForeColor = color;
        }

        // Backward compatibility - simple error handler without context
        private void WorkflowService_ErrorOccurred(object sender, Exception ex)
        {
            // Этот обработчик оставлен для обратной совместимости, но не должен вызываться
            // Все ошибки должны обрабатываться через ErrorOccurredWithContext
        }

        /// <summary>
        /// Decides whether an error concerns connectivity, so the balloon can show a short phrase
        /// instead of the raw message. It checks network and timeout exception types, counts
        /// authorization failures, and accepts a cancellation that wraps a timeout. It then matches
        /// the error code, and finally repeats the test on the inner exception.
        /// </summary>
        private bool IsConnectionError(Exception ex, string errorCode)
        {
            if (ex == null) return false;

            // Проверяем типы исключений
            if (ex is System.Net.Http.HttpRequestException ||
                ex is TimeoutException ||
                ex is System.Net.Sockets.SocketException ||
                ex is System.Net.WebException)
            {
                return true;
            }

            // Проверяем авторизационные ошибки
            if (ex is System.UnauthorizedAccessException)
            {
                return true; // Ошибка авторизации
            }

            // Проверяем внутренние исключения
            if (ex is TaskCanceledException tce && tce.InnerException is TimeoutException)
                return true;

            // Проверяем известные коды ошибок соединения
            if (!string.IsNullOrEmpty(errorCode))
            {
                // Matches codes beginning with SACErr or CACErr, or exactly CASErr001 or
                // CWSErr002. The code is passed unchanged into each recursive call, so a matching
                // code already makes the outermost call return true.
                if (errorCode.StartsWith("SACErr") || errorCode.StartsWith("CACErr") ||
                    errorCode == "CASErr001" || errorCode == "CWSErr002")
                    return true;
            }

            // Рекурсивно проверяем внутренние исключения
            if (ex.InnerException != null)
                return IsConnectionError(ex.InnerException, errorCode);

            // Reached only after the innermost exception matched nothing. For example, an
            // InvalidOperationException wrapping a SocketException gets true from the second call
            // and never reaches this line.
            return false;
        }

        /// <summary>
        /// Picks the short balloon text for a connection error. It looks through at most one level
        /// of wrapping, and the order of checks decides the category: authorization, then timeout,
        /// then server, then analyzer, then a general phrase.
        /// </summary>
        private string GetConnectionErrorBalloonText(Exception ex, string errorCode)
        {
            // Извлекаем внутреннее исключение, если оно является типичным для соединения
            var actualException = ex;
            if (ex != null && ex.InnerException != null)
            {
                if (ex.InnerException is System.Net.Http.HttpRequestException ||
                    ex.InnerException is TimeoutException ||
                    ex.InnerException is System.Net.Sockets.SocketException ||
                    ex.InnerException is System.Net.WebException ||
                    ex.InnerException is System.UnauthorizedAccessException)
                {
                    // Only one level is unwrapped, so a SocketException two levels deep is judged
                    // by the outer type and the code. If neither matches, it falls through to the
                    // general phrase.
                    actualException = ex.InnerException;
                }
            }

            // Авторизационная ошибка
            if (actualException is System.UnauthorizedAccessException)
                return "Ошибка авторизации на сервере";

            // Таймаут
            if (actualException is TimeoutException ||
                (actualException is TaskCanceledException tceInner && tceInner.InnerException is TimeoutException))
                return "Таймаут соединения";

            // Соединение с серверной частью (HTTP ошибки от ServerApiClient)
            if (actualException is System.Net.Http.HttpRequestException ||
                (!string.IsNullOrEmpty(errorCode) && errorCode.StartsWith("SACErr")) ||
                errorCode == "CWSErr002")
            {
                // The server category covers HttpRequestException, any SACErr code, and CWSErr002.
                // Comparing errorCode with == is null-safe, so that last test needs no null check.
                return "Ошибка соединения с сервером";
            }

            // Соединение с анализатором (TCP ошибки)
            if (actualException is System.Net.Sockets.SocketException ||
                (!string.IsNullOrEmpty(errorCode) &&
                 (errorCode.StartsWith("CACErr") || errorCode == "CASErr001")))
            {
                // A plain Exception with code CASErr001 lands here. A SocketException carrying an
                // SACErr code never does, because the server branch above takes it first.
                return "Ошибка соединения с анализатором";
            }

            // Общее сообщение
            return "Ошибка соединения";
        }

        /// <summary>
        /// Central error handler. It shows a balloon, writes a detailed file-log entry with the
        /// context's identifiers and HL7 text, and appends the message to the UI log, all while the
        /// raising thread waits on Invoke.
        /// </summary>
        private void WorkflowService_ErrorOccurredWithContext(object sender, (Exception, Nx500iWorkflowService.ErrorContext) args)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_ErrorOccurredWithContext(sender, args)));
                return;
            }

            var ex = args.Item1;
            var context = args.Item2;

            // Добавляем код ошибки в сообщение, если его там нет
            var errorMessage = ex.Message;
            // Prefixes the error code unless the message already contains it in brackets: code E1
            // with message Timeout becomes [E1] Timeout, while [E1] Timeout stays as it is. Only
            // the balloon uses this prefixed text.
            if (!string.IsNullOrEmpty(context?.ErrorCode) && !errorMessage.Contains($"[{context.ErrorCode}]"))
            {
                errorMessage = $"[{context.ErrorCode}] {errorMessage}";
            }
            
            // Проверяем, является ли ошибка связанной с соединением
            bool isConnectionError = IsConnectionError(ex, context?.ErrorCode);

            // Для ошибок соединения показываем краткое описание, для остальных — текст ошибки с кодом
            var balloonText = isConnectionError
                ? GetConnectionErrorBalloonText(ex, context?.ErrorCode)
                : $"Ошибка: {errorMessage}";
            ShowNotifyIconInfoBalloon(5000, APPLICATION_NAME, balloonText, ToolTipIcon.Warning);

            // Записываем в БД и лог файл
            var fullMessage = $"Ошибка: {ex.Message}";

            // Server host and ports come from the configuration, not from the exception, and stay
            // null when absent or unparsable.
            string server = null;
            int? serverPort = null;
            int? analyzerPort = null;

            // Извлекаем информацию о сервере из конфигурации
            if (!string.IsNullOrEmpty(_config.ServerBaseUrl))
            {
                try
                {
                    var uri = new Uri(_config.ServerBaseUrl);
                    server = uri.Host;
                    // Uri reports the scheme's default port when the URL has none, for example 80
                    // for a plain http URL, so the scheme-based fallback applies only when Port is
                    // not positive.
                    if (uri.Port > 0)
                    {
                        serverPort = uri.Port;
                    }
                    else
                    {
                        serverPort = uri.Scheme == "https" ? 443 : 80;
                    }
                }
                catch { }
            }

            // Извлекаем порт анализатора из конфигурации
            if (_config.Nx500iListenPort > 0)
            {
                // A zero or negative listen port is logged as no analyzer port.
                analyzerPort = _config.Nx500iListenPort;
            }

            // Логируем всегда — HL7/LIS1A в строках ошибки нужны для анализа сбоев, не только при ошибках соединения
            _errorLogger?.LogError(
                fullMessage,
                ex,
                context?.ErrorCode,
                context?.Uuid,
                context?.UritId,
                server,
                serverPort,
                null,
                analyzerPort,
                context?.Hl7Message);

            // Добавляем в лог интерфейса
            AddLog($"ОШИБКА: {ex.Message}");
        }

        /// <summary>
        /// Reports a failed pending-orders fetch. It can be called by the fetch delegate from any
        /// thread, so it re-posts itself without waiting. The host from the configuration is
        /// included when the URL parses, otherwise the generic word. The same text goes to the file
        /// log under QRFErr001, the server message label, a balloon and the UI log.
        /// </summary>
        private void ShowGetPendingError(string errorMessage)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowGetPendingError(errorMessage)));
                return;
            }

            string server = "сервер";
            
            // Извлекаем информацию о сервере из конфигурации
            if (!string.IsNullOrEmpty(_config?.ServerBaseUrl))
            {
                try
                {
                    var uri = new Uri(_config.ServerBaseUrl);
                    server = uri.Host;
                }
                catch
                {
                    // Если не удалось распарсить URL, используем общее наименование
                }
            }

            string fullMessage = $"Сбой при получении заданий с сервера ({server}): {errorMessage}";
            _errorLogger?.LogError(fullMessage, null, "QRFErr001");
            if (lblServerMessage != null)
            {
                lblServerMessage.Text = fullMessage;
                lblServerMessage.Visible = true;
            }
            ShowNotifyIconInfoBalloon(5000, APPLICATION_NAME, fullMessage, ToolTipIcon.Warning);
            AddLog(fullMessage);
        }
        /// <summary>
        /// Logging callback handed to the HL7 parser, the analyzer server and the polling service.
        /// Off the UI thread it queues the line with BeginInvoke and returns without waiting.
        /// </summary>
        private void LogToUi(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => LogToUi(message)));
                return;
            }
            AddLog(message);
        }

        /// <summary>
        /// Must run on the UI thread. It appends a timestamped line, trims the box to the newest
        /// MaxLogLines lines, and scrolls to the end.
        /// </summary>
        private void AddLog(string message)
        {
            if (txtLog != null)
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var logMessage = $"[{timestamp}] {message}\r\n";
                
                txtLog.AppendText(logMessage);
                
                // Ограничиваем количество строк в логе
                var lines = txtLog.Lines;
                if (lines.Length > MaxLogLines)
                {
                    // Удаляем старые строки, оставляя только последние MaxLogLines
                    var linesToRemove = lines.Length - MaxLogLines;
                    var newLines = new string[MaxLogLines];
                    Array.Copy(lines, linesToRemove, newLines, 0, MaxLogLines);
                    txtLog.Lines = newLines;
                }
                
                // Прокручиваем в конец
                txtLog.SelectionStart = txtLog.Text.Length;
                // Moving the caret to the end before ScrollToCaret keeps the newest line in view
                // after the text was replaced.
                txtLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// A close from the window's close box only hides the form and leaves everything running.
        /// Any other close stops the workflow and disposes polling, tray icon, rendered icon and
        /// database in that order.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Если приложение не закрывается полностью, только скрываем его
            // (only a close by the user hides it; Windows shutdown or Application.Exit ends the program)
            if (!_isClosing && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                // The short balloon tells the user the program is still running in the tray after
                // the window disappears.
                ShowNotifyIconInfoBalloon(2000, APPLICATION_NAME, "Приложение продолжает работать в фоновом режиме", ToolTipIcon.Info);
            }
            else
            {
                _workflowService?.Stop();
                // Polling is disposed before the tray icon it uses, and the database last, after
                // the workflow that writes to it has stopped.
                _notificationPolling?.Dispose();
                _notificationPolling = null;
                _notifyIcon?.Dispose();
                _notifyIcon = null;
                if (_trayDynamicIcon != null)
                {
                    _trayDynamicIcon.Dispose();
                    _trayDynamicIcon = null;
                }
                _databaseManager?.Dispose();
            }
        }
    }
}
