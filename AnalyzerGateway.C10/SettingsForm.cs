/*
 * Builds a fixed-size WinForms dialog for editing a C10Configuration, fills its text boxes from
 * that object, and writes them back only when OK passes validation. The constructor runs
 * InitializeUI and then LoadSettings, so the text boxes exist before values are put into them. OK
 * validates every field at once, and a failure keeps the dialog open. The connection test builds
 * its own temporary configuration and never changes the edited one. Callers read the result
 * through GetConfiguration, which returns the same object the form edited in place.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Clients;
using AnalyzerGateway.C10.Constants;

namespace AnalyzerGateway.C10
{
    /// <summary>
    /// Форма настроек клиента C10
    /// </summary>
    public class SettingsForm : Form
    {
        private TextBox txtServerBaseUrl;
        private TextBox txtAnalyzerHost;
        private TextBox txtAnalyzerPort;
        private TextBox txtResultServerPort;
        private TextBox txtPollingInterval;
        private TextBox txtEquipmentId;
        private TextBox txtLogRetentionDays;
        private TextBox txtDatabasePath;
        private Button btnTestConnection;
        private Label lblConnectionStatus;
        private Button btnOK;
        private Button btnCancel;
        
        /// <summary>
        /// Holds the caller's own configuration object, or a fresh one when null was passed. OK
        /// writes straight into it, so the caller sees the changes without any copy step.
        /// </summary>
        private C10Configuration _config;
        /// <summary>
        /// Changes the title, shows an extra description label and hides the window's control box.
        /// It is fixed at construction.
        /// </summary>
        private bool _isFirstRun;

        public SettingsForm(C10Configuration config, bool isFirstRun = false)
        {
            _config = config ?? new C10Configuration();
            _isFirstRun = isFirstRun;
            InitializeUI();
            LoadSettings();
        }

        private void InitializeUI()
        {
            // The first-run title is set here, and the control box is hidden below. With the close
            // box gone, OK and Cancel are the only buttons left to end the dialog.
            if (_isFirstRun)
            {
                Text = "Настройка C10 клиента (первый запуск)";
            }
            else
            {
                Text = "Настройки C10 клиента";
            }
            Size = new Size(650, 500);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            
            // При первом запуске запрещаем закрытие через крестик
            if (_isFirstRun)
            {
                ControlBox = false;
            }

            // yPos is the running top edge of the next row. Each block adds lineHeight or a fixed
            // gap after placing its controls, so inserting a row pushes every later row down.
            int yPos = 20;
            int labelWidth = 180;
            int controlWidth = 400;
            int lineHeight = 35;

            // Описание для первого запуска
            if (_isFirstRun)
            {
                var lblDescription = new Label 
                { 
                    Text = "Для работы приложения необходимо настроить параметры подключения к серверной части и анализатору.",
                    Location = new Point(20, yPos), 
                    Size = new Size(controlWidth + 50, 40),
                    ForeColor = Color.DarkBlue
                };
                Controls.Add(lblDescription);
                // The description label is 40 px tall, and the extra 50 px shifts every later row
                // down. The form also ends up 50 px taller than on a normal start.
                yPos += 50;
            }
            
            // Адрес серверной части
            var lblServerBaseUrl = new Label 
            { 
                Text = "Адрес серверной части:", 
                Location = new Point(20, yPos), 
                Size = new Size(labelWidth, 20) 
            };
            txtServerBaseUrl = new TextBox 
            { 
                Location = new Point(210, yPos), 
                Size = new Size(controlWidth, 20)
            };
            Controls.Add(lblServerBaseUrl);
            Controls.Add(txtServerBaseUrl);
            yPos += lineHeight;

            // Порт сервера результатов
            var lblResultServerPort = new Label 
            { 
                Text = "Порт сервера результатов:", 
                Location = new Point(20, yPos), 
                Size = new Size(labelWidth, 20) 
            };
            txtResultServerPort = new TextBox 
            { 
                Location = new Point(210, yPos), 
                Size = new Size(100, 20)
            };
            Controls.Add(lblResultServerPort);
            Controls.Add(txtResultServerPort);
            yPos += lineHeight;

            // Адрес анализатора
            var lblAnalyzerHost = new Label 
            { 
                Text = "Адрес анализатора C10:", 
                Location = new Point(20, yPos), 
                Size = new Size(labelWidth, 20) 
            };
            txtAnalyzerHost = new TextBox 
            { 
                Location = new Point(210, yPos), 
                Size = new Size(controlWidth, 20)
            };
            Controls.Add(lblAnalyzerHost);
            Controls.Add(txtAnalyzerHost);
            yPos += lineHeight;

            // Порт анализатора
            var lblAnalyzerPort = new Label 
            { 
                Text = "Порт анализатора C10:", 
                Location = new Point(20, yPos), 
                Size = new Size(labelWidth, 20) 
            };
            txtAnalyzerPort = new TextBox 
            { 
                Location = new Point(210, yPos), 
                Size = new Size(100, 20)
            };
            Controls.Add(lblAnalyzerPort);
            Controls.Add(txtAnalyzerPort);
            yPos += lineHeight;

            // Интервал опроса
            var lblPollingInterval = new Label 
            { 
                Text = "Интервал опроса (сек):", 
                Location = new Point(20, yPos), 
                Size = new Size(labelWidth, 20) 
            };
            txtPollingInterval = new TextBox 
            { 
                Location = new Point(210, yPos), 
                Size = new Size(100, 20)
            };
            var lblPollingIntervalInfo = new Label
            {
                Text = $"(стандартное значение: {C10Constants.DEFAULT_POLLING_INTERVAL_SECONDS} сек)",
                Location = new Point(320, yPos),
                Size = new Size(300, 20),
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8f)
            };
            Controls.Add(lblPollingInterval);
            Controls.Add(txtPollingInterval);
            Controls.Add(lblPollingIntervalInfo);
            // Adds 5 px more than the other rows to leave room under the smaller grey hint label.
            yPos += lineHeight + 5;

            // Код оборудования
            var lblEquipmentId = new Label 
            { 
                Text = "Код оборудования:", 
                Location = new Point(20, yPos), 
                Size = new Size(labelWidth, 20) 
            };
            txtEquipmentId = new TextBox 
            { 
                Location = new Point(210, yPos), 
                Size = new Size(controlWidth, 20),
                MaxLength = C10Constants.MAX_EQUIPMENT_ID_LENGTH
            };
            Controls.Add(lblEquipmentId);
            Controls.Add(txtEquipmentId);
            yPos += lineHeight;

            // Хранение логов
            var lblLogRetentionDays = new Label 
            { 
                Text = "Хранение логов (дни):", 
                Location = new Point(20, yPos), 
                Size = new Size(labelWidth, 20) 
            };
            txtLogRetentionDays = new TextBox 
            { 
                Location = new Point(210, yPos), 
                Size = new Size(100, 20),
                MaxLength = 3
            };
            Controls.Add(lblLogRetentionDays);
            Controls.Add(txtLogRetentionDays);
            yPos += lineHeight;

            // Путь к БД
            var lblDatabasePath = new Label 
            { 
                Text = "Путь к БД:", 
                Location = new Point(20, yPos), 
                Size = new Size(labelWidth, 20) 
            };
            txtDatabasePath = new TextBox 
            { 
                Location = new Point(210, yPos), 
                Size = new Size(controlWidth, 20)
            };
            Controls.Add(lblDatabasePath);
            Controls.Add(txtDatabasePath);
            // Adds a 10 px gap to separate the input fields from the status area.
            yPos += lineHeight + 10;

            // Статус подключения
            lblConnectionStatus = new Label 
            { 
                Text = "Соединение не проверено", 
                Location = new Point(20, yPos), 
                Size = new Size(controlWidth + 50, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblConnectionStatus);
            yPos += lineHeight;

            // Кнопка проверки подключения
            btnTestConnection = new Button 
            { 
                Text = "Проверить соединение с сервером",
                Location = new Point(20, yPos), 
                Size = new Size(200, 30)
            };
            btnTestConnection.Click += BtnTestConnection_Click;
            Controls.Add(btnTestConnection);
            yPos += 50;

            // Кнопки OK и Cancel
            int buttonMargin = 20;
            int buttonHeight = 30;
            int formHeight = yPos + buttonHeight + buttonMargin;
            // The difference between the outer height and the client height is the title bar plus
            // borders. Adding it back makes the client area exactly formHeight tall. Trace without
            // first run: yPos ends at 400, formHeight = 400 + 30 + 20 = 450, and buttonY = 450 -
            // 20 - 30 = 400.
            int formChromeHeight = Height - ClientSize.Height;
            Size = new Size(Width, formHeight + formChromeHeight);
            // ClientSize is read again after the resize, so the buttons are placed from the real
            // client height rather than the planned one.
            int clientHeight = ClientSize.Height;
            int buttonY = clientHeight - buttonMargin - buttonHeight;

            btnOK = new Button 
            { 
                Text = "OK",
                Location = new Point(450, buttonY), 
                Size = new Size(80, buttonHeight),
                DialogResult = DialogResult.OK,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnOK.Click += BtnOK_Click;
            Controls.Add(btnOK);

            btnCancel = new Button 
            { 
                Text = "Отмена",
                Location = new Point(540, buttonY), 
                Size = new Size(80, buttonHeight),
                DialogResult = DialogResult.Cancel,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            Controls.Add(btnCancel);
        }

        private void LoadSettings()
        {
            // Each numeric field falls back to a default when the stored value is 0 or below. Each
            // text field falls back only when the value is null, so an empty string is shown as
            // empty.
            txtServerBaseUrl.Text = _config.ServerBaseUrl ?? "http://203.0.113.10:8081";
            txtAnalyzerHost.Text = _config.AnalyzerHost ?? "";
            txtAnalyzerPort.Text = _config.AnalyzerPort > 0 ? _config.AnalyzerPort.ToString() : C10Constants.DEFAULT_ANALYZER_PORT.ToString();
            txtResultServerPort.Text = _config.ResultServerPort > 0 ? _config.ResultServerPort.ToString() : 5067.ToString();
            txtPollingInterval.Text = _config.PollingIntervalSeconds > 0 ? _config.PollingIntervalSeconds.ToString() : C10Constants.DEFAULT_POLLING_INTERVAL_SECONDS.ToString();
            txtEquipmentId.Text = _config.EquipmentId ?? "";
            // A stored retention of 0 is shown here as 90. Validation in BtnOK_Click accepts 0.
            txtLogRetentionDays.Text = _config.LogRetentionDays > 0 ? _config.LogRetentionDays.ToString() : "90";
            txtDatabasePath.Text = _config.DatabasePath ?? "data/c10client.db";
        }

        /// <summary>
        /// Collects every invalid field before reporting, so one message lists all problems.
        /// Nothing is written to _config unless the list is empty.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            System.Collections.Generic.List<string> invalidFields = new System.Collections.Generic.List<string>();

            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
                invalidFields.Add("Адрес серверной части");

            if (string.IsNullOrWhiteSpace(txtAnalyzerHost.Text))
                invalidFields.Add("Адрес анализатора");

            // Ports must be 1 to 65535. Non-numeric text fails TryParse and lands in the same
            // message.
            if (!int.TryParse(txtAnalyzerPort.Text, out int port) || port <= 0 || port > 65535)
                invalidFields.Add("Порт анализатора (1-65535)");

            if (!int.TryParse(txtResultServerPort.Text, out int resultPort) || resultPort <= 0 || resultPort > 65535)
                invalidFields.Add("Порт сервера результатов (1-65535)");

            // The interval must be 5 to 300 seconds, both ends included. The parsed value is kept
            // and saved directly below.
            if (!int.TryParse(txtPollingInterval.Text, out int interval) || interval < 5 || interval > 300)
                invalidFields.Add("Интервал опроса (5-300 секунд)");

            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
                invalidFields.Add("Код оборудования");
            else if (txtEquipmentId.Text.Length < C10Constants.MIN_EQUIPMENT_ID_LENGTH || txtEquipmentId.Text.Length > C10Constants.MAX_EQUIPMENT_ID_LENGTH)
                invalidFields.Add($"Код оборудования ({C10Constants.MIN_EQUIPMENT_ID_LENGTH}-{C10Constants.MAX_EQUIPMENT_ID_LENGTH} символов)");

            // Retention allows 0 at the low end, unlike the other numeric fields.
            if (!int.TryParse(txtLogRetentionDays.Text, out int retentionDays) || retentionDays < 0 || retentionDays > 365)
                invalidFields.Add("Срок хранения логов (0-365 дней)");

            if (invalidFields.Count > 0)
            {
                MessageBox.Show("Необходимо исправить следующие поля:\n- " + string.Join("\n- ", invalidFields),
                              "Ошибка валидации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // _config is still unchanged at this point, so this refills every box from the
                // stored values. The user's edits in all fields, including the valid ones, are
                // replaced.
                LoadSettings(); // Восстанавливаем предыдущие значения
                // Cancels the OK result assigned by the button so the modal dialog stays open.
                DialogResult = DialogResult.None;
                return;
            }

            _config.ServerBaseUrl = txtServerBaseUrl.Text.Trim();
            _config.AnalyzerHost = txtAnalyzerHost.Text.Trim();
            // TryParse above already accepted this text, and TryParse also allows surrounding
            // white space. Parsing the trimmed text here therefore cannot fail.
            _config.AnalyzerPort = int.Parse(txtAnalyzerPort.Text.Trim());
            _config.ResultServerPort = int.Parse(txtResultServerPort.Text.Trim());
            _config.PollingIntervalSeconds = interval;
            _config.EquipmentId = txtEquipmentId.Text.Trim();
            _config.LogRetentionDays = retentionDays;
            // The database path is not validated, so an empty or blank box is saved as an empty
            // string.
            _config.DatabasePath = txtDatabasePath.Text.Trim();
            // DatabaseLogging всегда включен
            _config.EnableDatabaseLogging = true;
        }

        /// <summary>
        /// async void is needed to match the event handler signature. All failures are caught
        /// inside, so none escape to the message loop. Because the await resumes on the UI thread,
        /// the label can be updated directly afterwards.
        /// </summary>
        private async void BtnTestConnection_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) || string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                MessageBox.Show("Заполните адрес серверной части и код оборудования", "Ошибка", 
                              MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button is disabled for the whole test so that repeated clicks cannot start
            // overlapping requests. The finally block turns it back on.
            btnTestConnection.Enabled = false;
            lblConnectionStatus.Text = "Проверка соединения...";
            lblConnectionStatus.ForeColor = Color.DarkOrange;
            Cursor = Cursors.WaitCursor;

            try
            {
                // Only the URL, the equipment code and a 5000 ms timeout are filled in. Testing
                // therefore never touches _config and saves nothing, even if the test succeeds.
                var testConfig = new C10Configuration
                {
                    ServerBaseUrl = txtServerBaseUrl.Text.Trim(),
                    EquipmentId = txtEquipmentId.Text.Trim(),
                    TimeoutMs = 5000
                };

                using (var client = new ServerApiClient(testConfig))
                {
                    var response = await client.TestConnectionAsync();
                    // Success needs both the IsSuccess flag and a 2xx code. A 4xx code takes the
                    // next branch. Every other case falls to the last branch, including a response
                    // flagged as successful with a non-2xx code.
                    if (response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                    {
                        lblConnectionStatus.Text = "✓ Соединение с сервером установлено";
                        lblConnectionStatus.ForeColor = Color.Green;
                    }
                    else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    {
                        // The server's own message is preferred. For example, a 404 with an empty
                        // Message is shown as "✗ Ошибка 404".
                        string errorMessage = !string.IsNullOrEmpty(response.Message) 
                            ? response.Message 
                            : $"Ошибка {response.StatusCode}";
                        lblConnectionStatus.Text = $"✗ {errorMessage}";
                        lblConnectionStatus.ForeColor = Color.Red;
                    }
                    else
                    {
                        // For example, a 503 with no Message is shown as "✗ Ошибка сервера (код
                        // 503)".
                        string errorMessage = !string.IsNullOrEmpty(response.Message) 
                            ? response.Message 
                            : $"Ошибка сервера (код {response.StatusCode})";
                        lblConnectionStatus.Text = $"✗ {errorMessage}";
                        lblConnectionStatus.ForeColor = Color.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the client or from the request end up here and are
                // shown only in the status label, with no message box.
                lblConnectionStatus.Text = "✗ Ошибка: " + ex.Message;
                lblConnectionStatus.ForeColor = Color.Red;
            }
            finally
            {
                // Runs on success, failure and exception alike, so the button and cursor are
                // always restored.
                btnTestConnection.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Returns the same instance the form edited. After Cancel it holds the values it had on
        /// entry, because only a successful OK writes to it.
        /// </summary>
        public C10Configuration GetConfiguration()
        {
            return _config;
        }
    }
}
