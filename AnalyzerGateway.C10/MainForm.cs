/*
 * MainForm is the gateway's only window and the owner of every runtime service. On construction it
 * makes sure a configuration file exists, showing first-run settings if needed. It then loads the
 * file, opens the database and repositories, builds the server client, analyzer client, analyzer
 * server, order queue and workflow service, and subscribes to the workflow's events. Buttons start
 * and stop the workflow, request orders, edit settings or open a database viewer. Workflow events
 * may arrive on other threads and are marshalled to the UI thread before they touch labels, the
 * log box or tray balloons. Saving settings disposes the workflow and rebuilds all service fields
 * from the saved file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.C10.Clients;
using AnalyzerGateway.C10.Communication;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Core.Configuration;
using EasyAnalyzerGateway.Core.Logging;
using AnalyzerGateway.C10.Core.Data;
using AnalyzerGateway.C10.Data;
using AnalyzerGateway.C10.Services;

namespace AnalyzerGateway.C10
{
    public partial class MainForm : Form
    {
        private const string APPLICATION_NAME = "C10 Analyzer Gateway";
        /// <summary>
        /// AddLog trims txtLog back to this many lines after each append, so the box never grows
        /// past it.
        /// </summary>
        private const int MaxLogLines = 200; // Максимальное количество строк в логе
        
        /// <summary>
        /// Null when loading failed. InitializeComponents replaces it on every run, including the
        /// rerun after settings are saved.
        /// </summary>
        private C10Configuration _config;
        private ServerApiClient _serverClient;
        private C10AnalyzerClient _analyzerClient;
        private C10AnalyzerServer _analyzerServer;
        private OrderQueueManager _orderQueue;
        private C10WorkflowService _workflowService;
        private ErrorLogger _errorLogger;
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Set only by the tray "Exit" item. While false, a close started by the user hides the
        /// window instead of ending the application.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Shared by all three repositories. FormClosing disposes it only after the workflow has
        /// been stopped.
        /// </summary>
        private C10DatabaseManager _databaseManager;
        /// <summary>
        /// Stays null if database initialization throws before it is assigned;
        /// BtnViewDatabase_Click checks for that.
        /// </summary>
        private IOrderRepository _orderRepository;
        private IAnalysisResultRepository _analysisResultRepository;
        /// <summary>
        /// Passed to the workflow service even when database setup failed, so the service can
        /// receive null here.
        /// </summary>
        private C10ResultRepository? _resultRepository;

        // UI Controls
        private Label lblServerStatus;
        /// <summary>
        /// Hidden until a server status carrying a non-empty message arrives.
        /// </summary>
        private Label lblServerMessage;
        private Label lblAnalyzerStatus;
        private Label lblQueueInfo;
        private TextBox txtLog;
        private Button btnSettings;
        private Button btnStart;
        private Button btnStop;
        private Button btnViewDatabase;
        private Button btnRequestOrders;
        private ContextMenuStrip _trayMenu;

        /// <summary>
        /// The controls are built before the configuration check, so that later steps (UpdateUI,
        /// AddLog, dialogs owned by this form) find every label and button already in place.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InitializeUI();
            
            // Проверяем наличие конфигурации и показываем окно настроек при первом запуске
            if (!C10ConfigurationManager.ConfigFileExists())
            {
                // If the first-run dialog is cancelled, the constructor returns without creating
                // services or the tray icon; Program.Main then finds no config file and runs no form.
                if (!ShowInitialSettings())
                {
                    Application.Exit();
                    return;
                }
            }
            
            // Инициализируем компоненты после проверки конфигурации
            InitializeComponents();
            // A configuration that could not be loaded has been reported and Application.Exit
            // called; the disposed form is not run by Program.
            if (_config == null)
            {
                Dispose();
                return;
            }
            // The tray icon is created only after a successful initialization. Hiding on close
            // depends on it, and MainForm_FormClosing uses it without a null check.
            InitializeNotifyIcon();
            // Sets the initial enabled state of the buttons from configuration validity; no
            // workflow is running yet at this point.
            UpdateUI();
        }

        /// <summary>
        /// Closing is routed through MainForm_FormClosing, which hides the window to the tray when
        /// the user closes it, unless _isClosing is set.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = APPLICATION_NAME;
            this.Size = new System.Drawing.Size(800, 600);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Places the controls from top to bottom with a running y coordinate. The four status rows
        /// sit at y = 20, 50, 80 and 110. An extra 10 pixels puts the log box at 150, and 350 plus
        /// 10 puts the button row at 510.
        /// </summary>
        private void InitializeUI()
        {
            int y = 20;
            int spacing = 30;

            // Статус сервера
            lblServerStatus = new Label
            {
                Text = "Серверная часть: Не подключено",
                Location = new System.Drawing.Point(20, y),
                Size = new System.Drawing.Size(400, 20),
                ForeColor = System.Drawing.Color.Gray
            };
            this.Controls.Add(lblServerStatus);
            y += spacing;

            // Сообщения от сервера
            lblServerMessage = new Label
            {
                Text = "",
                Location = new System.Drawing.Point(20, y),
                Size = new System.Drawing.Size(600, 20),
                ForeColor = System.Drawing.Color.Orange,
                Visible = false
            };
            this.Controls.Add(lblServerMessage);
            y += spacing;

            // Статус анализатора
            lblAnalyzerStatus = new Label
            {
                Text = "Анализатор: Неизвестно",
                Location = new System.Drawing.Point(20, y),
                Size = new System.Drawing.Size(400, 20),
                ForeColor = System.Drawing.Color.Gray
            };
            this.Controls.Add(lblAnalyzerStatus);
            y += spacing;

            // Информация об очереди
            lblQueueInfo = new Label
            {
                Text = "Очередь: 0 заданий",
                Location = new System.Drawing.Point(20, y),
                Size = new System.Drawing.Size(400, 20)
            };
            this.Controls.Add(lblQueueInfo);
            // The extra 10 pixels separate the status block from the log box.
            y += spacing + 10;

            // Текстовое поле для логов
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new System.Drawing.Point(20, y),
                Size = new System.Drawing.Size(740, 350),
                Font = new System.Drawing.Font("Consolas", 9F)
            };
            this.Controls.Add(txtLog);
            // Advances past the 350-pixel log box plus a 10-pixel gap, so the buttons start at
            // 510.
            y += 360;

            // Кнопки управления
            btnSettings = new Button
            {
                Text = "Настройки",
                Location = new System.Drawing.Point(20, y),
                Size = new System.Drawing.Size(100, 30)
            };
            btnSettings.Click += BtnSettings_Click;
            this.Controls.Add(btnSettings);

            // Starts disabled; only UpdateUI enables it, after the configuration validates and
            // while the workflow is not running.
            btnStart = new Button
            {
                Text = "Запустить",
                Location = new System.Drawing.Point(130, y),
                Size = new System.Drawing.Size(100, 30),
                Enabled = false
            };
            btnStart.Click += BtnStart_Click;
            this.Controls.Add(btnStart);

            // Enabled by UpdateUI only while the workflow is running.
            btnStop = new Button
            {
                Text = "Остановить",
                Location = new System.Drawing.Point(240, y),
                Size = new System.Drawing.Size(100, 30),
                Enabled = false
            };
            btnStop.Click += BtnStop_Click;
            this.Controls.Add(btnStop);

            // Always enabled; its handler checks whether the repositories exist instead.
            btnViewDatabase = new Button
            {
                Text = "Просмотр БД",
                Location = new System.Drawing.Point(350, y),
                Size = new System.Drawing.Size(100, 30)
            };
            btnViewDatabase.Click += BtnViewDatabase_Click;
            this.Controls.Add(btnViewDatabase);

            // Enabled by UpdateUI only while the workflow is running. BtnRequestOrders_Click also
            // toggles it around each request.
            btnRequestOrders = new Button
            {
                Text = "Запросить задания",
                Location = new System.Drawing.Point(460, y),
                Size = new System.Drawing.Size(120, 30),
                Enabled = false
            };
            btnRequestOrders.Click += BtnRequestOrders_Click;
            this.Controls.Add(btnRequestOrders);
        }

        /// <summary>
        /// Показывает окно настроек при первом запуске. Возвращает true, если настройки сохранены, false - если отменены.
        /// </summary>
        private bool ShowInitialSettings()
        {
            // Создаем конфигурацию с дефолтными значениями
            var defaultConfig = new C10Configuration();
            
            // The dialog starts from a fresh default configuration with isFirstRun set. The using
            // declaration disposes it when the method returns.
            using var settingsForm = new SettingsForm(defaultConfig, isFirstRun: true);
            if (settingsForm.ShowDialog() == DialogResult.OK)
            {
                // Сохраняем конфигурацию
                var newConfig = settingsForm.GetConfiguration();
                // Saving before returning true matters. InitializeComponents then reads this file
                // back, and Program.Main checks that the file exists before running the form.
                C10ConfigurationManager.SaveConfiguration(newConfig);
                return true;
            }
            
            return false; // Пользователь отменил
        }

        /// <summary>
        /// This is also re-run after settings change, once the previous workflow has been disposed.
        /// </summary>
        private void InitializeComponents()
        {
            // Both a null return and an exception from LoadConfiguration end in the single null
            // branch below.
            try
            {
                _config = C10ConfigurationManager.LoadConfiguration();
            }
            catch (Exception)
            {
                // A file that cannot be read or parsed is reported below as a damaged configuration.
                _config = null;
            }
            
            if (_config == null)
            {
                // Если конфигурация не загружена, используем логгер с параметрами по умолчанию
                var errorLoggerForMissingConfig = new ErrorLogger("UNKNOWN", "logs", 90);
                errorLoggerForMissingConfig.LogError(
                    "Ошибка загрузки конфигурации",
                    new Exception("Конфигурация не найдена или повреждена"));
                MessageBox.Show(this, "Ошибка загрузки конфигурации", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // When this method runs from the constructor, the constructor sees the null
                // _config and disposes the form. When it runs after a settings change, the
                // application exits while the form is open.
                Application.Exit();
                return;
            }

            // Replaces any previous logger with one tagged with the configured equipment id and
            // retention; "UNKNOWN" is used if the id is null.
            _errorLogger = new ErrorLogger(_config.EquipmentId ?? "UNKNOWN", "logs", _config.LogRetentionDays);

            // Инициализация базы данных перед другими компонентами
            try
            {
                // Полагаемся на DatabasePath из config и делаем его абсолютным относительно базового каталога
                var dbPath = _config.DatabasePath;
                // An empty or null path falls back to a relative default, which the next step
                // anchors like any other relative path.
                if (string.IsNullOrEmpty(dbPath))
                {
                    dbPath = "data/c10client.db"; // значение по умолчанию, если не указано
                }

                // Relative paths are resolved against the executable's directory, not the working
                // directory. For example, base directory "C:\App\" with "data/c10client.db" gives
                // "C:\App\data/c10client.db". Rooted paths are used unchanged.
                if (!Path.IsPathRooted(dbPath))
                {
                    dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                }

                _databaseManager = new C10DatabaseManager(dbPath);
                // The schema is prepared before any repository is built on top of this manager.
                _databaseManager.InitializeDatabase();
                
                // Инициализация репозиториев
                _orderRepository = new OrderRepository(_databaseManager);
                _analysisResultRepository = new AnalysisResultRepository(_databaseManager); // для чтения AnalysisResult напрямую
                // Combines direct access to analysis results with the shared database manager;
                // this is the repository the workflow service receives.
                _resultRepository = new C10ResultRepository(_analysisResultRepository, _databaseManager);
            }
            catch (Exception ex)
            {
                // A database failure is logged and shown, but initialization goes on. The services
                // below are still built, with whatever repositories were assigned before the
                // exception.
                var errorMsg = $"Ошибка инициализации базы данных: {ex.Message}";
                _errorLogger.LogError(errorMsg, ex);
                System.Diagnostics.Debug.WriteLine($"Database initialization error: {ex.Message}");
                MessageBox.Show(this, errorMsg, APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // All three communication objects read their endpoints and settings from the same
            // _config instance.
            _serverClient = new ServerApiClient(_config);
            _analyzerClient = new C10AnalyzerClient(_config);
            _analyzerServer = new C10AnalyzerServer(_config);
            // The queue keeps orders through the order repository, which may be null if database
            // setup failed.
            _orderQueue = new OrderQueueManager(_orderRepository); // Инициализация с репозиторием
            // The workflow service ties the server client, the analyzer side, the queue and the
            // result repository together; the form talks to the gateway only through it.
            _workflowService = new C10WorkflowService(_config, _serverClient, _analyzerClient, _analyzerServer, _orderQueue, _resultRepository);

            // Подписка на события
            _workflowService.StatusChanged += WorkflowService_StatusChanged;
            _workflowService.StatisticsChanged += WorkflowService_StatisticsChanged;
            _workflowService.ErrorOccurred += WorkflowService_ErrorOccurred;
            _workflowService.ErrorOccurredWithContext += WorkflowService_ErrorOccurredWithContext;
            _workflowService.AnalyzerStatusChanged += WorkflowService_AnalyzerStatusChanged;
            _workflowService.ServerStatusChanged += WorkflowService_ServerStatusChanged;

            // Проверка конфигурации
            var validator = new C10ConfigValidator(_config);
            // Validation errors are only shown as a warning here. UpdateUI runs the validator
            // again to decide whether Start may be enabled.
            var validationResult = validator.Validate();
            if (!validationResult.IsValid)
            {
                MessageBox.Show(this,
                    "Ошибки в конфигурации:\n- " + string.Join("\n- ", validationResult.Errors),
                    APPLICATION_NAME + " - Ошибка конфигурации",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private void InitializeNotifyIcon()
        {
            _trayMenu = new ContextMenuStrip();
            // Restores a window that MainForm_FormClosing hid; setting Normal also undoes a
            // minimized state.
            _trayMenu.Items.Add("Показать", null, (s, e) => 
            { 
                this.Show(); 
                this.WindowState = FormWindowState.Normal; 
            });
            // Setting _isClosing before Application.Exit makes the FormClosing event that the exit
            // raises take the shutdown branch, not the hide branch.
            _trayMenu.Items.Add("Выход", null, (s, e) => 
            { 
                _isClosing = true; 
                Application.Exit(); 
            });

            // Made visible immediately, so the application stays reachable from the tray once the
            // window is hidden.
            _notifyIcon = new NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = APPLICATION_NAME,
                ContextMenuStrip = _trayMenu,
                Visible = true
            };

            // A double-click does the same as the "Show" menu item.
            _notifyIcon.DoubleClick += (s, e) =>
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
            };
        }

        /// <summary>
        /// Example: with a valid configuration and a stopped workflow, Start is enabled while Stop
        /// and Request are disabled. After a successful Start the states swap.
        /// </summary>
        private void UpdateUI()
        {
            // Проверка валидности конфигурации
            var validator = new C10ConfigValidator(_config);
            var validationResult = validator.Validate();
            bool isConfigValid = validationResult.IsValid;

            btnStart.Enabled = isConfigValid && _workflowService != null && !_workflowService.IsRunning;
            btnStop.Enabled = _workflowService != null && _workflowService.IsRunning;
            // Кнопка запроса заданий активна когда сервис запущен
            btnRequestOrders.Enabled = _workflowService != null && _workflowService.IsRunning;
        }

        /// <summary>
        /// Saves the edited configuration, disposes the running workflow and rebuilds every service
        /// from the saved file.
        /// </summary>
        private void BtnSettings_Click(object sender, EventArgs e)
        {
            // Opens with the current configuration and without the first-run flag; the dialog is
            // disposed on return.
            using var settingsForm = new SettingsForm(_config);
            if (settingsForm.ShowDialog() == DialogResult.OK)
            {
                var newConfig = settingsForm.GetConfiguration();
                C10ConfigurationManager.SaveConfiguration(newConfig);
                // InitializeComponents reloads the configuration from the file just saved, so this
                // assignment is overwritten right away.
                _config = newConfig;
                _workflowService?.Dispose(); // прежний процесс держит порт и работает со старыми настройками
                // InitializeComponents does not call Start, so the rebuilt workflow waits for the
                // user to press Start again.
                InitializeComponents();
                UpdateUI();
            }
        }

        private void BtnStart_Click(object sender, EventArgs e)
        {
            try
            {
                // If Start throws, UpdateUI is skipped, so the buttons keep their previous state;
                // the error is logged with code MFErr001 and shown.
                _workflowService.Start();
                // Refreshing after Start disables Start and enables Stop and Request according to
                // IsRunning.
                UpdateUI();
                AddLog("Рабочий процесс запущен");
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError("Ошибка запуска рабочего процесса: " + ex.Message, ex, errorCode: "MFErr001");
                MessageBox.Show(this, "Ошибка запуска: " + ex.Message, APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnStop_Click(object sender, EventArgs e)
        {
            try
            {
                // If Stop throws, the error is logged with code MFErr002 and shown, and the
                // buttons stay as they were.
                _workflowService.Stop();
                UpdateUI();
                AddLog("Рабочий процесс остановлен");
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError("Ошибка остановки рабочего процесса: " + ex.Message, ex, errorCode: "MFErr002");
                MessageBox.Show(this, "Ошибка остановки: " + ex.Message, APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// As an async void event handler, it catches all exceptions itself, so none escape onto
        /// the UI message loop.
        /// </summary>
        private async void BtnRequestOrders_Click(object sender, EventArgs e)
        {
            // The button can only be clicked while enabled, but this check also covers a workflow
            // that stopped in the meantime.
            if (_workflowService == null || !_workflowService.IsRunning)
            {
                MessageBox.Show(this, "Рабочий процесс не запущен. Запустите процесс перед запросом заданий.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Disabling the button while the request is pending stops overlapping requests.
                // The finally block turns it back on whatever the outcome.
                btnRequestOrders.Enabled = false;
                AddLog("Запрос заданий с сервера...");
                
                // The await resumes on the UI thread through the Windows Forms synchronization
                // context, so the AddLog calls after it are made on the UI thread.
                var response = await _workflowService.RequestOrdersAsync();
                
                // Success needs all three conditions: a response, IsSuccess and a 2xx status.
                // Example: IsSuccess with status 204 succeeds, while status 302 falls through to
                // the error branch.
                if (response != null && response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    AddLog("Запрос заданий выполнен");
                }
                else
                {
                    // Определяем текст ошибки с учетом кода ответа
                    string errorText;
                    
                    // A server message is preferred in every branch. Without one, status 0 gives
                    // "no response", 401 gives "Ошибка 401" and 503 gives "Ошибка сервера (код
                    // 503)".
                    if (response == null)
                    {
                        errorText = "Нет ответа от сервера";
                    }
                    else if (response.StatusCode == 0)
                    {
                        // StatusCode 0 - это ошибка соединения (сервер недоступен)
                        errorText = !string.IsNullOrWhiteSpace(response.Message) 
                            ? response.Message 
                            : "Нет ответа от сервера";
                    }
                    else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    {
                        // Для 400 ошибок (например, 401 Unauthorized) формат: "Ошибка 401: сообщение"
                        errorText = !string.IsNullOrWhiteSpace(response.Message)
                            ? response.Message
                            : $"Ошибка {response.StatusCode}";
                    }
                    else
                    {
                        // Для серверных ошибок (500+)
                        errorText = !string.IsNullOrWhiteSpace(response.Message)
                            ? response.Message
                            : $"Ошибка сервера (код {response?.StatusCode ?? 0})";
                    }
                    
                    // The numeric code is added to the log line only when it is positive. Example:
                    // "(401)" is shown, while a connection failure with status 0 is logged without
                    // a code.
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
                // An exception, unlike an unsuccessful response, is logged with code MFErr003,
                // written to the log box and shown in a dialog.
                _errorLogger?.LogError($"Ошибка при запросе заданий с сервера: {ex.Message}", ex, errorCode: "MFErr003");
                AddLog($"Ошибка при запросе заданий: {ex.Message}");
                MessageBox.Show(this, $"Ошибка при запросе заданий: {ex.Message}", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnRequestOrders.Enabled = true;
            }
        }

        /// <summary>
        /// The viewer needs both repositories; if either is missing, a warning is shown and nothing
        /// opens.
        /// </summary>
        private void BtnViewDatabase_Click(object sender, EventArgs e)
        {
            if (_analysisResultRepository == null)
            {
                MessageBox.Show(this, "База данных не инициализирована. Проверьте настройки.", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_orderRepository == null)
            {
                MessageBox.Show(this, "Репозиторий заданий не инициализирован. Проверьте настройки.", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The viewer opens modally, owned by this form, and is disposed when it closes.
            using var dbViewForm = new DatabaseViewForm(_analysisResultRepository, _orderRepository, _config);
            dbViewForm.ShowDialog(this);
        }

        private void WorkflowService_StatusChanged(object? sender, string message)
        {
            if (this.InvokeRequired)
            {
                // Invoke is synchronous: the raising thread waits while the UI thread runs the
                // same handler, in which InvokeRequired is false.
                this.Invoke(new Action(() => WorkflowService_StatusChanged(sender, message)));
                return;
            }

            AddLog(message);
        }

        private void WorkflowService_StatisticsChanged(object? sender, OrderQueueStatistics stats)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => WorkflowService_StatisticsChanged(sender, stats)));
                return;
            }

            // Shows the five counters sent by the workflow in one label, overwriting the initial
            // "0 заданий" text.
            lblQueueInfo.Text = $"Очередь: Всего={stats.Total}, Новых={stats.New}, Отправлено={stats.Sent}, Подтверждено={stats.Acked}, Ошибок={stats.Error}";
        }

        private void WorkflowService_AnalyzerStatusChanged(object? sender, C10WorkflowService.AnalyzerConnectionStatus status)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => WorkflowService_AnalyzerStatusChanged(sender, status)));
                return;
            }

            UpdateAnalyzerStatusDisplay(status);
        }

        private void WorkflowService_ServerStatusChanged(object? sender, C10WorkflowService.ServerStatusInfo statusInfo)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => WorkflowService_ServerStatusChanged(sender, statusInfo)));
                return;
            }

            UpdateServerStatusDisplay(statusInfo);
        }

        private void UpdateServerStatusDisplay(C10WorkflowService.ServerStatusInfo statusInfo)
        {
            if (lblServerStatus == null) return;

            System.Drawing.Color color;
            string statusText;

            // Only Online and Offline have their own colors; any other value shows gray "Unknown".
            switch (statusInfo.Status)
            {
                case C10WorkflowService.ServerConnectionStatus.Online:
                    color = System.Drawing.Color.Green;
                    statusText = "Сервер: Онлайн";
                    break;
                case C10WorkflowService.ServerConnectionStatus.Offline:
                    color = System.Drawing.Color.Red;
                    statusText = "Сервер: Оффлайн";
                    break;
                default:
                    color = System.Drawing.Color.Gray;
                    statusText = "Сервер: Неизвестно";
                    break;
            }

            lblServerStatus.Text = statusText;
            lblServerStatus.ForeColor = color;

            // Показываем сообщение от сервера, если оно есть
            if (!string.IsNullOrEmpty(statusInfo.Message))
            {
                // A non-empty message is shown both in the label and as a 5-second warning
                // balloon, each time a status with a message arrives.
                if (lblServerMessage != null)
                {
                    lblServerMessage.Text = statusInfo.Message;
                    lblServerMessage.Visible = true;
                }

                // Также показываем сообщение в уведомлении
                if (_notifyIcon != null)
                {
                    _notifyIcon.ShowBalloonTip(5000, "Сообщение от сервера", statusInfo.Message, ToolTipIcon.Warning);
                }
            }
            else
            {
                // An empty message clears and hides the label, so an old server message does not
                // stay on screen.
                if (lblServerMessage != null)
                {
                    lblServerMessage.Text = "";
                    lblServerMessage.Visible = false;
                }
            }
        }

        private void UpdateAnalyzerStatusDisplay(C10WorkflowService.AnalyzerConnectionStatus status)
        {
            if (lblAnalyzerStatus == null) return;

            System.Drawing.Color color;
            string statusText;
            
            // Unknown and any unlisted value share the gray branch.
            switch (status)
            {
                case C10WorkflowService.AnalyzerConnectionStatus.Online:
                    color = System.Drawing.Color.LimeGreen; // Зеленый цвет
                    statusText = "Анализатор: Подключено";
                    break;
                case C10WorkflowService.AnalyzerConnectionStatus.Offline:
                    color = System.Drawing.Color.Red; // Красный цвет
                    statusText = "Анализатор: Не подключено";
                    break;
                case C10WorkflowService.AnalyzerConnectionStatus.Unknown:
                default:
                    color = System.Drawing.Color.Gray; // Серый для неизвестного
                    statusText = "Анализатор: Неизвестно";
                    break;
            }

            lblAnalyzerStatus.Text = statusText;
            lblAnalyzerStatus.ForeColor = color;
        }

        /// <summary>
        /// The body is empty, so this event has no visible effect. Display and logging are done by
        /// WorkflowService_ErrorOccurredWithContext.
        /// </summary>
        private void WorkflowService_ErrorOccurred(object? sender, Exception ex)
        {
        }

        /// <summary>
        /// Decides whether an error is only announced in the tray or shown in a blocking dialog. It
        /// checks the exception type, then a TaskCanceledException wrapping a timeout, then the
        /// error-code prefixes, then recurses into the inner exception with the same code. Example:
        /// an InvalidOperationException wrapping a SocketException, with no code, returns true
        /// through the recursion.
        /// </summary>
        private bool IsConnectionError(Exception ex, string? errorCode)
        {
            // Also ends the recursion once the inner-exception chain runs out.
            if (ex == null) return false;
            
            // Проверяем тип исключения - HttpRequestException это ошибка соединения
            if (ex is System.Net.Http.HttpRequestException || 
                ex is TimeoutException || 
                ex is System.Net.Sockets.SocketException ||
                ex is System.Net.WebException ||
                ex is UnauthorizedAccessException)
            {
                return true;
            }
            
            // Для TaskCanceledException проверяем InnerException (может быть TimeoutException)
            if (ex is TaskCanceledException tce && tce.InnerException is TimeoutException)
            {
                return true;
            }
            
            // Проверяем error codes, которые указывают на проблемы соединения
            if (!string.IsNullOrEmpty(errorCode))
            {
                // SACErr*: ошибки соединения с сервером
                if (errorCode.StartsWith("SACErr"))
                {
                    return true;
                }
                
                // CACErr*: ошибки соединения с анализатором
                if (errorCode.StartsWith("CACErr"))
                {
                    return true;
                }
                
                // CASErr001: ошибка соединения с анализатором
                if (errorCode == "CASErr001")
                {
                    return true;
                }
                
                // CWSErr002: ошибка соединения с сервером
                if (errorCode == "CWSErr002")
                {
                    return true;
                }
            }
            
            // Проверяем InnerException рекурсивно
            if (ex.InnerException != null)
            {
                // Recursion goes one level per inner exception, so its depth equals the length of
                // the exception chain.
                return IsConnectionError(ex.InnerException, errorCode);
            }
            
            return false;
        }

        /// <summary>
        /// Picks the tray text. At most one level is unwrapped, and only when the inner exception
        /// has one of the listed types. The checks run in a fixed order: authorization, then
        /// timeout, then server, then analyzer. Example: a TimeoutException with code "SACErr005"
        /// gives "Таймаут соединения", because the timeout test comes before the code test.
        /// </summary>
        private string GetConnectionErrorBalloonText(Exception ex, string? errorCode)
        {
            var innerEx = ex;
            if (ex != null && ex.InnerException != null && 
                (ex.InnerException is System.Net.Http.HttpRequestException || 
                 ex.InnerException is TimeoutException || 
                 ex.InnerException is System.Net.Sockets.SocketException ||
                 ex.InnerException is System.Net.WebException ||
                 ex.InnerException is UnauthorizedAccessException))
            {
                innerEx = ex.InnerException;
            }
            
            if (innerEx is UnauthorizedAccessException)
                return "Ошибка авторизации на сервере";
            
            if (innerEx is TimeoutException || (innerEx is TaskCanceledException tce && tce.InnerException is TimeoutException))
                return "Таймаут соединения";
            // && binds tighter than ||, so this reads: HttpRequestException, or a non-empty code
            // starting with "SACErr", or the code "CWSErr002".
            if (innerEx is System.Net.Http.HttpRequestException || 
                !string.IsNullOrEmpty(errorCode) && errorCode.StartsWith("SACErr") ||
                errorCode == "CWSErr002")
                return "Ошибка соединения с сервером";
            if (innerEx is System.Net.Sockets.SocketException || 
                !string.IsNullOrEmpty(errorCode) && (errorCode.StartsWith("CACErr") || errorCode == "CASErr001"))
                return "Ошибка соединения с анализатором";
            
            // Reached, for example, by a WebException without a matching code, or by an error that
            // IsConnectionError found deeper than one level.
            return "Ошибка соединения";
        }

        /// <summary>
        /// Central error display. It runs on the UI thread, tags the message with the error code,
        /// chooses a balloon or a dialog, logs with server and analyzer context, and appends a line
        /// to the log box.
        /// </summary>
        private void WorkflowService_ErrorOccurredWithContext(object? sender, (Exception ex, C10WorkflowService.ErrorContext? context) args)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => WorkflowService_ErrorOccurredWithContext(sender, args)));
                return;
            }

            var (ex, context) = args;
            string displayMessage = ex.Message;
            
            // Add error code to message if available
            if (!string.IsNullOrEmpty(context?.ErrorCode))
            {
                // Prevents a double tag. Example: code "CWSErr002" with message "timeout" becomes
                // "[CWSErr002] timeout", but a message that already contains "[CWSErr002]" stays
                // as it is.
                if (!displayMessage.Contains("[" + context.ErrorCode + "]"))
                {
                    displayMessage = $"[{context.ErrorCode}] {displayMessage}";
                }
            }
            
            // Проверяем, является ли ошибка ошибкой соединения
            bool isConnectionError = IsConnectionError(ex, context?.ErrorCode);
            
            // Connection errors get a non-blocking balloon. The dialog used for other errors is
            // modal, so through Invoke it also holds the raising thread until it is dismissed.
            if (isConnectionError)
            {
                // Определяем текст для уведомления
                string balloonText = GetConnectionErrorBalloonText(ex, context?.ErrorCode);
                
                // Показываем только уведомление в systray
                _notifyIcon?.ShowBalloonTip(5000, APPLICATION_NAME, balloonText, ToolTipIcon.Warning);
            }
            else
            {
                // Для других ошибок показываем MessageBox
                MessageBox.Show(this, $"Ошибка: {displayMessage}", APPLICATION_NAME + " - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
            string logMessage = $"Ошибка: {ex.Message}";
            // Note: error code is logged separately with context, no need to duplicate in message
            
            // Log with context - extract server info from config
            string? serverHost = null;
            int? serverPort = null;
            // A malformed URL is ignored here, leaving host and port null rather than breaking
            // error handling.
            try
            {
                // Parse server base URL
                if (!string.IsNullOrEmpty(_config.ServerBaseUrl))
                {
                    var uri = new Uri(_config.ServerBaseUrl);
                    serverHost = uri.Host;
                    serverPort = uri.Port > 0 ? uri.Port : (uri.Scheme == "https" ? 443 : 80);
                }
            }
            catch { }

            // Extract analyzer info from config (listener IP/port)
            string? analyzerIpAddress = _config.AnalyzerHost;
            int? analyzerPort = null;
            // A port of zero or below is logged as null instead of as a number.
            if (_config.AnalyzerPort > 0)
            {
                analyzerPort = _config.AnalyzerPort;
            }

            _errorLogger?.LogError(
                logMessage, 
                ex, 
                errorCode: context?.ErrorCode,
                uuid: context?.Uuid,
                uritId: context?.UritId,
                serverHost: serverHost,
                serverPort: serverPort,
                analyzerHost: analyzerIpAddress,
                analyzerPort: analyzerPort,
                hl7Message: context?.Hl7Message);
            
            // For non-connection errors, this line is added only after the dialog has been
            // dismissed.
            AddLog($"ОШИБКА: {ex.Message}");
        }

        /// <summary>
        /// Must run on the UI thread; every caller here is either a UI event or an already
        /// marshalled handler. Entries carry the local time. Example: once there are 201 lines,
        /// startIndex is 1 and the newest 200 lines are kept.
        /// </summary>
        private void AddLog(string message)
        {
            if (txtLog != null)
            {
                var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n";
                txtLog.AppendText(logEntry);
                
                // Ограничение количества строк в логе (последние MaxLogLines строк)
                var lines = txtLog.Lines;
                if (lines.Length > MaxLogLines)
                {
                    // Оставляем только последние MaxLogLines строк
                    var startIndex = lines.Length - MaxLogLines;
                    var newLines = new string[MaxLogLines];
                    Array.Copy(lines, startIndex, newLines, 0, MaxLogLines);
                    // Assigning Lines rewrites the whole text and moves the caret, which is why
                    // the caret is set and scrolled afterwards.
                    txtLog.Lines = newLines;
                }
                
                // Автопрокрутка вниз
                txtLog.SelectionStart = txtLog.Text.Length;
                // Moves the view to the end after trimming, so the newest entry is visible.
                txtLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// Closing the window by the user without _isClosing cancels the close and hides the form to
        /// the tray. On a real exit (also log off or shutdown), the workflow is stopped before the
        /// database is disposed, so the workflow does not use a closed connection.
        /// </summary>
        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Only a close started by the user is turned into hiding. Application.Exit, Windows
            // shutdown or log off, and a close from the task manager all take the else branch.
            if (!_isClosing && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                // A 2-second balloon tells the user that the application is still running in the
                // tray.
                _notifyIcon.ShowBalloonTip(2000, APPLICATION_NAME, "Приложение продолжает работать в фоновом режиме", ToolTipIcon.Info);
            }
            else
            {
                _workflowService?.Stop();
                _notifyIcon?.Dispose();
                _databaseManager?.Dispose();
            }
        }
    }
}
