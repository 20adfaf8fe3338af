/*
 * Main window of the analyzer gateway. It builds the serial link, order queue, server client,
 * workflow and notification services from the saved configuration, starts and stops them from its
 * buttons, and shows their messages in a status label and a log box. The constructor may show
 * first-run settings, then loads configuration, opens the database and wires service events. Load
 * starts the workflow automatically when the configuration validates. Service events can arrive on
 * other threads and are posted to the UI thread with BeginInvoke. Changing settings disposes every
 * service and builds it again from the newly saved configuration.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AnalyzerGateway.EasyRA.Clients;
using AnalyzerGateway.EasyRA.Communication;
using AnalyzerGateway.EasyRA.Configuration;
using AnalyzerGateway.EasyRA.Constants;
using AnalyzerGateway.EasyRA.Data;
using AnalyzerGateway.EasyRA.Parsers;
using AnalyzerGateway.EasyRA.Services;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using EasyAnalyzerGateway.ClientNotifications.Services;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Logging;

namespace AnalyzerGateway.EasyRA
{
    public class MainForm : Form
    {
        private const string APPLICATION_NAME = "Easy RA Analyzer Gateway";
        private static readonly string ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>Максимальное количество строк в логе</summary>
        private const int MaxLogLines = 200;

        /// <summary>
        /// InitializeComponents replaces these together and DisposeServices releases them; only
        /// _notificationPolling and _workflowService are set back to null, and those null checks
        /// decide which buttons work.
        /// </summary>
        private EasyRaConfiguration _config;
        private ErrorLogger _errorLogger;
        private EasyRaDatabaseManager _databaseManager;
        private OrderRepository _orderRepository;
        private IAnalysisResultRepository _analysisResultRepository;
        private EasyRaResultAccumulator _accumulator;
        private ServerApiClient _serverClient;
        private OrderQueueManager _orderQueue;
        private EasyRaSerialLink _serialLink;
        private EasyRaWorkflowService _workflowService;
        private ClientNotificationRepository _clientNotificationRepository;
        private ClientNotificationPollingService _notificationPolling;
        /// <summary>
        /// Created once in the constructor and kept across service rebuilds; it is handed to the
        /// notification service and disposed only when the form closes.
        /// </summary>
        private NotifyIcon _notifyIcon;

        // UI Controls
        private Label lblStatus;
        private Label lblQueueInfo;
        private TextBox txtLog;
        private Button btnSettings;
        private Button btnStart;
        private Button btnStop;
        private Button btnRequestOrders;
        private Button btnNotifications;

        /// <summary>
        /// Первый запуск: настройки сохраняются до загрузки конфигурации; значок в трее нужен уведомлениям
        /// </summary>
        public MainForm()
        {
            // Controls must exist before UpdateUI sets button states and before any service event
            // writes to the log.
            InitializeUI();

            // The settings dialog appears only when there is no config file. Cancelling it exits
            // and leaves every service null; Program then sees no config file and never runs the
            // form.
            if (!EasyRaConfigurationManager.ConfigFileExists() && !ShowInitialSettings())
            {
                Application.Exit();
                return;
            }

            // Created after the first-run check, so a cancelled first run leaves no tray icon
            // behind.
            _notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = APPLICATION_NAME, Visible = true };
            InitializeComponents();
            UpdateUI();
        }

        private void InitializeUI()
        {
            Text = $"{APPLICATION_NAME} v{ApplicationVersion}";
            Size = new Size(800, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;

            // LogToUi overwrites this text with "Статус: " plus the latest service message.
            lblStatus = new Label { Text = "Статус: остановлено", Location = new Point(20, 20), Size = new Size(740, 20), ForeColor = Color.Gray };
            lblQueueInfo = new Label { Text = "Очередь: 0 заданий", Location = new Point(20, 50), Size = new Size(740, 20) };
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(20, 80),
                Size = new Size(740, 380),
                Font = new Font("Consolas", 9)
            };
            Controls.AddRange(new Control[] { lblStatus, lblQueueInfo, txtLog });

            // Buttons start disabled and UpdateUI enables them. The x offsets leave 10 px gaps,
            // e.g. Settings spans 20–120 and Start begins at 130.
            btnSettings = AddButton("Настройки", 20, 100, (s, e) => ShowSettings());
            btnStart = AddButton("Запустить", 130, 100, (s, e) => StartWorkflow());
            btnStop = AddButton("Остановить", 240, 100, (s, e) => StopWorkflow());
            btnRequestOrders = AddButton("Запросить задания", 350, 130, BtnRequestOrders_Click);
            btnNotifications = AddButton("Уведомления", 490, 130, (s, e) =>
            {
                // History is unavailable when the services failed to build; the badge is refreshed
                // afterwards in case viewing changed the unread count.
                _notificationPolling?.ShowHistory();
                RefreshNotificationsUi();
            });
        }

        private Button AddButton(string text, int x, int width, EventHandler onClick)
        {
            // The y position of 475 puts every button below the log box, which ends at 80 + 380 =
            // 460.
            var button = new Button { Text = text, Location = new Point(x, 475), Size = new Size(width, 30), Enabled = false };
            button.Click += onClick;
            Controls.Add(button);
            return button;
        }

        private bool ShowInitialSettings()
        {
            // The first-run dialog starts from a default configuration, which is saved only when
            // the dialog returns OK.
            using (var settingsForm = new SettingsForm(new EasyRaConfiguration(), isFirstRun: true))
            {
                if (settingsForm.ShowDialog() != DialogResult.OK)
                    return false;
                EasyRaConfigurationManager.SaveConfiguration(settingsForm.GetConfiguration());
                return true;
            }
        }

        /// <summary>
        /// Запускается снова после изменения настроек: все службы создаются заново
        /// </summary>
        private void InitializeComponents()
        {
            // When loading fails, the error is logged under the equipment id "UNKNOWN", because no
            // configured id is available yet. The app then exits without building any service.
            _config = EasyRaConfigurationManager.LoadConfiguration();
            if (_config == null)
            {
                new ErrorLogger("UNKNOWN", "logs", 90, "easyra").LogError("Ошибка загрузки конфигурации", EasyRaErrorCodes.CONFIG_LOAD_FAILED);
                MessageBox.Show(this, "Ошибка загрузки конфигурации", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }

            // The logger is recreated on every rebuild, so a changed equipment id or retention
            // period takes effect after settings are saved.
            _errorLogger = new ErrorLogger(_config.EquipmentId ?? "UNKNOWN", "logs", _config.LogRetentionDays, "easyra");

            try
            {
                // Относительный путь — от каталога программы
                var dbPath = string.IsNullOrEmpty(_config.DatabasePath) ? "data/easyra.db" : _config.DatabasePath;
                // The default "data/easyra.db" becomes <program directory>\data\easyra.db; a
                // rooted path is used unchanged.
                if (!Path.IsPathRooted(dbPath))
                    dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);

                _databaseManager = new EasyRaDatabaseManager(dbPath);
                // The schema is initialized before any repository is built on the same manager;
                // the accumulator shares the order repository with the queue.
                _databaseManager.InitializeDatabase();
                _orderRepository = new OrderRepository(_databaseManager);
                _analysisResultRepository = new AnalysisResultRepository(_databaseManager);
                _accumulator = new EasyRaResultAccumulator(new EasyRaResultBufferRepository(_databaseManager), _orderRepository);
            }
            catch (Exception ex)
            {
                // Returning here leaves _workflowService null, so UpdateUI keeps Start disabled
                // and Load skips auto-start until settings are saved again.
                var errorMsg = $"Ошибка инициализации базы данных: {ex.Message}";
                _errorLogger.LogError(errorMsg, ex, EasyRaErrorCodes.DATABASE_INIT_FAILED);
                MessageBox.Show(this, errorMsg, APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _serverClient = new ServerApiClient(_config);
            _orderQueue = new OrderQueueManager(_orderRepository);
            _serialLink = new EasyRaSerialLink(_config, new EasyRaAstmParser(), _accumulator, new RemoteAdapterClient(_config), _analysisResultRepository, _errorLogger);
            // These handlers may run on worker threads; LogToUi marshals them.
            _serialLink.StatusChanged += (s, message) => LogToUi(message);
            _workflowService = new EasyRaWorkflowService(_config, _serverClient, _orderQueue, _serialLink, _orderRepository, _errorLogger);
            _workflowService.StatusChanged += (s, message) => LogToUi(message);
            _workflowService.StatisticsChanged += WorkflowService_StatisticsChanged;
            // Workflow errors are logged with the error code from their context.
            _workflowService.ErrorOccurredWithContext += (s, args) =>
                LogToUi($"ОШИБКА [{args.Context.ErrorCode}]: {args.Exception.Message}");

            // Уведомления: тот же сервер и та же Basic-авторизация, что у заданий
            _clientNotificationRepository = new ClientNotificationRepository(_databaseManager, "easyra");
            // The polling service receives the form as owner, the shared tray icon, a version
            // provider, and callbacks for logging and for refreshing the badge. Its log delegates
            // use null checks on the current _errorLogger.
            _notificationPolling = new ClientNotificationPollingService(
                _config,
                _serverClient.CreateNotificationTransport(),
                _clientNotificationRepository,
                new DelegateClientNotificationLog(m => _errorLogger?.LogWarning(m), (m, ex, c) => _errorLogger?.LogError(m, ex, c)),
                this,
                _notifyIcon,
                () => ApplicationVersion,
                LogToUi,
                RefreshNotificationsUi);
            // Shows any unread count stored in the database before polling starts.
            RefreshNotificationsUi();
        }

        /// <summary>
        /// Автозапуск при загрузке, когда дескриптор окна уже есть и события можно передавать в UI
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Both checks matter: services may be missing after a database failure, and an
            // incomplete configuration must not auto-start.
            if (_workflowService != null && new EasyRaConfigValidator(_config).Validate().IsValid)
                StartWorkflow();
        }

        private void UpdateUI()
        {
            // Settings is always enabled. Start needs a valid config, built services, and no
            // running workflow. Stop and request need a running workflow.
            bool running = _workflowService?.IsRunning ?? false;
            bool configurationComplete = _config != null && new EasyRaConfigValidator(_config).Validate().IsValid;
            btnSettings.Enabled = true;
            btnStart.Enabled = configurationComplete && _workflowService != null && !running;
            btnStop.Enabled = running;
            btnRequestOrders.Enabled = running;
            btnNotifications.Enabled = _notificationPolling != null;
            lblStatus.ForeColor = running ? Color.Green : Color.Gray;
        }

        private void StartWorkflow()
        {
            // The serial link is started before the workflow that sends through it.
            _serialLink.Start();
            _workflowService.Start();
            _notificationPolling?.Start();
            UpdateUI();
            AddLog("Рабочий процесс запущен");
        }

        private void StopWorkflow()
        {
            // Stop runs in the reverse order of Start: the workflow stops before the serial link
            // it uses.
            _workflowService?.Stop();
            _serialLink?.Stop();
            _notificationPolling?.Stop();
            UpdateUI();
        }

        private async void BtnRequestOrders_Click(object sender, EventArgs e)
        {
            // Disabling the button prevents overlapping requests while the server call is awaited.
            // A missing data list is reported as 0 received.
            btnRequestOrders.Enabled = false;
            try
            {
                AddLog("Запрос заданий с сервера...");
                var response = await _workflowService.RequestOrdersAsync();
                AddLog(response.IsSuccess
                    ? $"Запрос заданий выполнен: получено {response.Data?.Count ?? 0}"
                    : $"Ошибка при запросе заданий ({response.StatusCode}): {response.Message}");
            }
            finally
            {
                // The button is re-enabled only if the workflow is still running, because it may
                // have been stopped during the await.
                btnRequestOrders.Enabled = _workflowService?.IsRunning ?? false;
            }
        }

        /// <summary>
        /// После сохранения службы пересоздаются и запускаются, если работали
        /// </summary>
        private void ShowSettings()
        {
            // This dialog gets the current configuration and the result repository, unlike the
            // first-run dialog.
            using (var settingsForm = new SettingsForm(_config, isFirstRun: false, _analysisResultRepository))
            {
                if (settingsForm.ShowDialog(this) != DialogResult.OK)
                    return;
                EasyRaConfigurationManager.SaveConfiguration(settingsForm.GetConfiguration());
            }

            // Captured before DisposeServices, which sets _workflowService to null.
            bool wasRunning = _workflowService?.IsRunning ?? false;
            DisposeServices();
            InitializeComponents();
            // The workflow restarts only when it was running before and the rebuild produced
            // services.
            if (wasRunning && _workflowService != null)
                StartWorkflow();
            UpdateUI();
        }

        private void DisposeServices()
        {
            // The database manager is disposed last, since the services above use repositories
            // built on it.
            _notificationPolling?.Dispose();
            _notificationPolling = null;
            _workflowService?.Dispose();
            _workflowService = null;
            _serialLink?.Dispose();
            _databaseManager?.Dispose();
        }

        private void WorkflowService_StatisticsChanged(object sender, OrderQueueStatistics stats)
        {
            // Statistics raised before the window handle exists are dropped. The label update is
            // posted to the UI thread.
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(() =>
                lblQueueInfo.Text = $"Очередь: Всего={stats.Total}, Новых={stats.New}, Отправлено={stats.Sent}, Подтверждено={stats.Acked}, Ошибок={stats.Error}"));
        }

        private void RefreshNotificationsUi()
        {
            if (InvokeRequired)
            {
                // The method posts itself to the UI thread and runs again there.
                BeginInvoke(new Action(RefreshNotificationsUi));
                return;
            }

            int unread = 0;
            try
            {
                // Any failure counts as zero unread. For example, 3 unread notifications show
                // "Уведомления (3)".
                unread = _clientNotificationRepository?.CountPendingVisualUnread() ?? 0;
            }
            catch
            {
                // уведомления недоступны при запуске/остановке
            }
            btnNotifications.Text = unread > 0 ? $"Уведомления ({unread})" : "Уведомления";
        }

        /// <summary>
        /// События служб приходят из потоков пула: строка лога и статус передаются в поток UI
        /// </summary>
        private void LogToUi(string message)
        {
            if (InvokeRequired)
            {
                // A message sent from another thread before the handle exists is dropped.
                if (IsHandleCreated) BeginInvoke(new Action<string>(LogToUi), message);
                return;
            }
            lblStatus.Text = "Статус: " + message;
            AddLog(message);
        }

        private void AddLog(string message)
        {
            // AppendText keeps the caret at the end, so the newest line stays visible.
            txtLog.AppendText($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n");
            var lines = txtLog.Lines;
            if (lines.Length > MaxLogLines)
            {
                // With 201 lines, Skip(1) keeps the last 200. Assigning Lines moves the caret to
                // the start, so the caret and scroll position are set back to the end.
                txtLog.Lines = lines.Skip(lines.Length - MaxLogLines).ToArray();
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.ScrollToCaret();
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Services are released first. The icon is hidden before it is disposed so that it
            // does not stay in the tray.
            DisposeServices();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
        }
    }
}
