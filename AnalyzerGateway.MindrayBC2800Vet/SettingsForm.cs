/*
 * Shows a modal WinForms dialog for editing an adapter configuration object. The constructor
 * builds the controls in code, and LoadSettings then copies the configuration into them. The OK
 * handler checks every field, gathers all problems into one message, and only on success writes
 * the values back into the same object that GetConfiguration returns. A separate button sends a
 * test HL7 message over raw TCP to the adapter's HL7 port, races the connect and the ACK read
 * against fixed timeouts, shows the outcome in a status label and, when a repository was supplied,
 * stores the exchange. First-run mode changes the title and buttons so the dialog can be left only
 * by saving or by exiting the application.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Windows.Forms;
using AnalyzerGateway.MindrayBC2800Vet.Configuration;
using AnalyzerGateway.MindrayBC2800Vet.Notifications;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.MindrayBC2800Vet
{
    /// <summary>
    /// Окно настроек адаптера для анализатора Mindray BC-2800Vet.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// The input controls are created in InitializeUI rather than in a designer file, so these
        /// fields stay null until the constructor has called it.
        /// </summary>
        private TextBox txtAdapterHost;
        private TextBox txtAdapterPort;
        private TextBox txtAdapterHttpPort;
        private TextBox txtEquipmentId;
        private TextBox txtLogRetentionDays;
        private CheckBox chkNotificationsEnabled;
        private TextBox txtNotificationServerBaseUrl;
        private TextBox txtNotificationsPollingInterval;
        private Button btnTestConnection;
        private Label lblConnectionStatus;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// The configuration being edited. BtnOK_Click overwrites its properties in place only
        /// after all checks pass, so a cancelled dialog leaves it unchanged.
        /// </summary>
        private MindrayBC2800VetAdapterConfiguration _config;
        /// <summary>
        /// Set once in the constructor. InitializeUI reads it to choose the title, hide the control
        /// box, add the welcome text and pick the captions and behaviour of both buttons.
        /// </summary>
        private bool _isFirstRun;
        /// <summary>
        /// Optional. When it is null, TestConnectionAsync still runs the test but does not store
        /// the sent message or the ACK.
        /// </summary>
        private IAnalysisResultRepository _analysisResultRepository;

        /// <summary>
        /// InitializeUI must run before LoadSettings, because LoadSettings writes into the text
        /// boxes that InitializeUI creates. A null config is replaced by a fresh default instance,
        /// so no other method needs to null-check _config.
        /// </summary>
        public SettingsForm(MindrayBC2800VetAdapterConfiguration config, bool isFirstRun = false, IAnalysisResultRepository analysisResultRepository = null)
        {
            _config = config ?? new MindrayBC2800VetAdapterConfiguration();
            _isFirstRun = isFirstRun;
            _analysisResultRepository = analysisResultRepository;
            InitializeUI();
            LoadSettings();
        }

        private void InitializeUI()
        {
            if (_isFirstRun)
                this.Text = "Настройка адаптера (первый запуск)";
            else
                this.Text = "Настройки адаптера";
            Size = new System.Drawing.Size(600, 540);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            
            // Hiding the control box removes the window's close button in first-run mode, so the
            // only ways out are the save button or the Exit button.
            if (_isFirstRun)
                ControlBox = false;

            // Controls are laid out top to bottom by advancing y. Rows with a hint line underneath
            // add 15 extra pixels so the next row clears the hint; labels sit at x = 20 and inputs
            // at x = 150.
            int y = 20;
            int labelWidth = 120;
            int textBoxWidth = 420;
            int spacing = 35;

            if (_isFirstRun)
            {
                Label lblWelcome = new Label
                {
                    Text = "Для работы приложения необходимо настроить параметры подключения к адаптеру.",
                    Location = new System.Drawing.Point(20, y),
                    Size = new System.Drawing.Size(textBoxWidth + labelWidth + 10, 40),
                    ForeColor = System.Drawing.Color.DarkBlue
                };
                Controls.Add(lblWelcome);
                // The welcome text is 40 px high, so the first field row starts 50 px lower, at y
                // = 70 instead of 20.
                y += 50;
            }

            Label lblAdapterHost = new Label { Text = "Адрес адаптера:", Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(labelWidth, 20) };
            txtAdapterHost = new TextBox { Location = new System.Drawing.Point(150, y), Size = new System.Drawing.Size(textBoxWidth, 20) };
            Controls.Add(lblAdapterHost);
            Controls.Add(txtAdapterHost);
            y += spacing;

            Label lblAdapterPort = new Label { Text = "Порт HL7 (результаты):", Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(labelWidth, 20) };
            txtAdapterPort = new TextBox { Location = new System.Drawing.Point(150, y), Size = new System.Drawing.Size(100, 20) };
            Controls.Add(lblAdapterPort);
            Controls.Add(txtAdapterPort);
            // The test button sits beside the port box and is raised by 2 px so its 24 px height
            // lines up with the 20 px text box.
            btnTestConnection = new Button { Text = "Проверить соединение", Location = new System.Drawing.Point(260, y - 2), Size = new System.Drawing.Size(160, 24) };
            btnTestConnection.Click += BtnTestConnection_Click;
            Controls.Add(btnTestConnection);
            y += spacing;

            Label lblAdapterHttpPort = new Label { Text = "Порт HTTP API:", Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(labelWidth, 20) };
            txtAdapterHttpPort = new TextBox { Location = new System.Drawing.Point(150, y), Size = new System.Drawing.Size(100, 20) };
            Label lblHttpPortHint = new Label { Text = "(HTTP REST адаптера, не порт HL7; см. server.port / nginx)", Location = new System.Drawing.Point(260, y), Size = new System.Drawing.Size(280, 20), ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font(this.Font.FontFamily, 8) };
            Controls.Add(lblAdapterHttpPort);
            Controls.Add(txtAdapterHttpPort);
            Controls.Add(lblHttpPortHint);
            y += spacing;

            Label lblEquipmentId = new Label { Text = "Код оборудования:", Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(labelWidth, 20) };
            // MaxLength caps typed and pasted input at the same upper limit that the checks in
            // BtnOK_Click and BtnTestConnection_Click use.
            txtEquipmentId = new TextBox { Location = new System.Drawing.Point(150, y), Size = new System.Drawing.Size(textBoxWidth, 20), MaxLength = MindrayBC2800VetEquipmentIdLimits.MaxLength };
            // Filtering runs on every change, so characters that are not allowed never stay in the
            // box.
            txtEquipmentId.TextChanged += TxtEquipmentId_TextChanged;
            Controls.Add(lblEquipmentId);
            Controls.Add(txtEquipmentId);
            Label lblEquipmentIdHint = new Label { Text = "(5-128 символов: A-Z, a-z, 0-9, -, _)", Location = new System.Drawing.Point(150, y + 22), Size = new System.Drawing.Size(300, 20), ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font(this.Font.FontFamily, 8) };
            Controls.Add(lblEquipmentIdHint);
            y += spacing + 15;

            Label lblLogRetentionDays = new Label { Text = "Хранение логов (дни):", Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(labelWidth, 20) };
            // Three characters are enough for the largest accepted value, 365; values from 366 to
            // 999 still fit and are rejected in BtnOK_Click.
            txtLogRetentionDays = new TextBox { Location = new System.Drawing.Point(150, y), Size = new System.Drawing.Size(100, 20), MaxLength = 3 };
            Controls.Add(lblLogRetentionDays);
            Controls.Add(txtLogRetentionDays);
            Label lblLogRetentionDaysHint = new Label { Text = "(от 0 до 365 дней; 0 = без автоочистки, по умолчанию 90)", Location = new System.Drawing.Point(150, y + 22), Size = new System.Drawing.Size(350, 20), ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font(this.Font.FontFamily, 8) };
            Controls.Add(lblLogRetentionDaysHint);
            y += spacing + 15;

            chkNotificationsEnabled = new CheckBox
            {
                Text = "Получать уведомления от сервера",
                Location = new System.Drawing.Point(20, y),
                Size = new System.Drawing.Size(textBoxWidth + labelWidth + 10, 22),
                AutoSize = false
            };
            Controls.Add(chkNotificationsEnabled);
            // The checkbox row uses a smaller step (35 - 7 = 28 px) so the URL field sits close to
            // the checkbox that governs it.
            y += spacing - 7;

            Label lblNotificationServerBaseUrl = new Label { Text = "URL HTTP API:", Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(labelWidth, 20) };
            txtNotificationServerBaseUrl = new TextBox { Location = new System.Drawing.Point(150, y), Size = new System.Drawing.Size(textBoxWidth, 20) };
            Label lblNotificationServerBaseUrlHint = new Label { Text = "(опционально; пусто — из адреса и порта HTTP API выше)", Location = new System.Drawing.Point(150, y + 22), Size = new System.Drawing.Size(400, 20), ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font(this.Font.FontFamily, 8) };
            Controls.Add(lblNotificationServerBaseUrl);
            Controls.Add(txtNotificationServerBaseUrl);
            Controls.Add(lblNotificationServerBaseUrlHint);
            y += spacing + 15;

            Label lblPolling = new Label { Text = "Опрос уведомл. (сек):", Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(labelWidth, 20) };
            // Entry is capped at four characters, so a value of 10000 or more cannot be typed,
            // whatever the range constants allow.
            txtNotificationsPollingInterval = new TextBox { Location = new System.Drawing.Point(150, y), Size = new System.Drawing.Size(100, 20), MaxLength = 4 };
            // The hint is built from the same constants that LoadSettings and BtnOK_Click use, so
            // the range shown always matches the range checked.
            Label lblPollingHint = new Label { Text = string.Format("({0}-{1})", MindrayBC2800VetNotificationConstants.MinNotificationsPollingIntervalSeconds, MindrayBC2800VetNotificationConstants.MaxNotificationsPollingIntervalSeconds), Location = new System.Drawing.Point(260, y), Size = new System.Drawing.Size(160, 20), ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font(this.Font.FontFamily, 8) };
            Controls.Add(lblPolling);
            Controls.Add(txtNotificationsPollingInterval);
            Controls.Add(lblPollingHint);
            y += spacing;

            lblConnectionStatus = new Label { Text = "Соединение не проверено", Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(textBoxWidth + labelWidth + 10, 20), ForeColor = System.Drawing.Color.Gray };
            Controls.Add(lblConnectionStatus);
            y += spacing;

            // The base width is 100 px. In first-run mode it is widened to fit the longer OK
            // caption, and both buttons then use that width.
            int buttonWidth = 100;
            if (_isFirstRun)
            {
                // Для кнопки "Сохранить и продолжить" рассчитываем более широкую ширину
                System.Drawing.Size textSize = TextRenderer.MeasureText("Сохранить и продолжить", this.Font);
                // Measured text width plus 20 px of padding; Math.Max means this can only widen
                // the button, never shrink it below 100 px.
                buttonWidth = Math.Max(buttonWidth, textSize.Width + 20);
            }
            
            int buttonSpacing = 10;
            // Both buttons are right-aligned to the right edge of the wide text boxes, 150 + 420 =
            // 570. With the default 100 px width, Cancel spans 470–570 and OK spans 360–460,
            // leaving 10 px between them.
            int rightEdge = 150 + textBoxWidth;
            int cancelX = rightEdge - buttonWidth;
            int okX = cancelX - buttonWidth - buttonSpacing;
            
            btnOK = new Button
            {
                Text = _isFirstRun ? "Сохранить и продолжить" : "Сохранить",
                Location = new System.Drawing.Point(okX, y),
                Size = new System.Drawing.Size(buttonWidth, 30)
            };
            btnOK.Click += BtnOK_Click;
            Controls.Add(btnOK);

            if (_isFirstRun)
            {
                btnCancel = new Button
                {
                    Text = "Выход",
                    Location = new System.Drawing.Point(cancelX, y),
                    Size = new System.Drawing.Size(buttonWidth, 30)
                };
                // In first-run mode the second button ends the application through
                // Application.Exit instead of returning a DialogResult to the caller.
                btnCancel.Click += (s, e) => Application.Exit();
            }
            else
            {
                // Setting DialogResult on the button lets a click close the modal dialog with
                // Cancel without any handler, and _config stays untouched.
                btnCancel = new Button
                {
                    Text = "Отмена",
                    Location = new System.Drawing.Point(cancelX, y),
                    Size = new System.Drawing.Size(buttonWidth, 30),
                    DialogResult = DialogResult.Cancel
                };
            }
            Controls.Add(btnCancel);

            // Enter triggers BtnOK_Click and so the full set of checks. Escape maps to Cancel only
            // outside first-run mode, so it cannot dismiss the first-run dialog.
            AcceptButton = btnOK;
            if (!_isFirstRun)
                CancelButton = btnCancel;
        }

        /// <summary>
        /// Copies the configuration into the controls. A port of 0 or less is shown as an empty box
        /// instead of "0", which matches BtnOK_Click storing an empty HTTP port as 0.
        /// </summary>
        private void LoadSettings()
        {
            txtAdapterHost.Text = _config.AdapterHost ?? string.Empty;
            txtAdapterPort.Text = _config.AdapterPort > 0 ? _config.AdapterPort.ToString() : string.Empty;
            txtAdapterHttpPort.Text = _config.AdapterHttpPort > 0 ? _config.AdapterHttpPort.ToString() : string.Empty;
            txtEquipmentId.Text = _config.EquipmentId ?? string.Empty;
            txtLogRetentionDays.Text = _config.LogRetentionDays.ToString();
            chkNotificationsEnabled.Checked = _config.NotificationsEnabled;
            // A blank or whitespace URL is shown as empty, and any other URL is shown trimmed.
            txtNotificationServerBaseUrl.Text = string.IsNullOrWhiteSpace(_config.NotificationServerBaseUrl) ? string.Empty : _config.NotificationServerBaseUrl.Trim();
            int notifSec = _config.NotificationsPollingIntervalSeconds;
            // An out-of-range stored polling interval is replaced in the box by the default; for
            // example, a stored 0 shows the default value. The configuration itself changes only
            // if the user then saves.
            if (notifSec < MindrayBC2800VetNotificationConstants.MinNotificationsPollingIntervalSeconds || notifSec > MindrayBC2800VetNotificationConstants.MaxNotificationsPollingIntervalSeconds) notifSec = MindrayBC2800VetAdapterConfiguration.DefaultNotificationsPollingIntervalSeconds;
            txtNotificationsPollingInterval.Text = notifSec.ToString();
        }

        /// <summary>
        /// Checks every field and collects all messages instead of stopping at the first, then
        /// writes to _config only when the list is empty. The int.Parse calls further down cannot
        /// throw, because each of those values has already passed the matching TryParse check here.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            var errors = new List<string>();

            // The host checks run in order (blank, too long, then format), so each host adds at
            // most one message. The length test uses the untrimmed text, and 253 characters is the
            // longest textual DNS name.
            if (string.IsNullOrWhiteSpace(txtAdapterHost.Text))
            {
                errors.Add("Адрес адаптера не указан");
            }
            else if (txtAdapterHost.Text.Length > 253)
            {
                errors.Add("Адрес адаптера слишком длинный (максимум 253 символа)");
            }
            else if (!IsValidHostOrIp(txtAdapterHost.Text.Trim()))
            {
                errors.Add("Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)");
            }

            // Ports must be in 1–65535; for example, "0", "70000" and "80a" all fail.
            if (string.IsNullOrWhiteSpace(txtAdapterPort.Text))
                errors.Add("Порт адаптера");
            else if (!int.TryParse(txtAdapterPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
                errors.Add("Порт адаптера (должно быть число от 1 до 65535)");

            // An empty box, a negative or non-numeric value, and a value above 365 each get their
            // own message. A value of 0 is accepted.
            if (string.IsNullOrWhiteSpace(txtLogRetentionDays.Text))
                errors.Add("Срок хранения логов");
            else if (!int.TryParse(txtLogRetentionDays.Text.Trim(), out int logRetentionDays) || logRetentionDays < 0)
                errors.Add("Срок хранения логов (должно быть число от 0 до 365, 0 = без автоочистки)");
            else if (logRetentionDays > 365)
                errors.Add("Срок хранения логов не может превышать 365 дней");

            // With notifications on, either a full absolute URL with a host is required or a valid
            // HTTP port is required. When the URL is given, the HTTP port is optional, as with
            // notifications off.
            bool hasNotificationsUrl = !string.IsNullOrWhiteSpace(txtNotificationServerBaseUrl.Text);
            if (chkNotificationsEnabled.Checked)
            {
                if (!hasNotificationsUrl)
                {
                    if (string.IsNullOrWhiteSpace(txtAdapterHttpPort.Text))
                        errors.Add("Порт HTTP API (или укажите полный URL HTTP API)");
                    else if (!int.TryParse(txtAdapterHttpPort.Text.Trim(), out int httpPort) || httpPort <= 0 || httpPort > 65535)
                        errors.Add("Порт HTTP API (должно быть число от 1 до 65535)");
                }
                else
                {
                    // UriKind.Absolute rejects relative text such as "api/notify", and the host
                    // check also rejects absolute URIs that have no host part.
                    if (!Uri.TryCreate(txtNotificationServerBaseUrl.Text.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
                        errors.Add("URL HTTP API имеет неверный формат");
                }
            }
            // Covers the two remaining cases, notifications off or a URL given, where the HTTP
            // port is optional. A value that is entered is still range-checked so that parsing it
            // on save cannot fail. This condition is the exact negation of the required-port
            // branch above, so the port message is never added twice.
            if (!chkNotificationsEnabled.Checked || hasNotificationsUrl)
            {
                if (!string.IsNullOrWhiteSpace(txtAdapterHttpPort.Text)
                    && (!int.TryParse(txtAdapterHttpPort.Text.Trim(), out int httpPortOpt) || httpPortOpt <= 0 || httpPortOpt > 65535))
                    errors.Add("Порт HTTP API (должно быть число от 1 до 65535)");
            }

            // The polling box has no separate empty check. Empty or non-numeric text fails
            // TryParse and gets the range message.
            if (!int.TryParse(txtNotificationsPollingInterval.Text.Trim(), out int notifPolling) || notifPolling < MindrayBC2800VetNotificationConstants.MinNotificationsPollingIntervalSeconds || notifPolling > MindrayBC2800VetNotificationConstants.MaxNotificationsPollingIntervalSeconds)
                errors.Add($"Опрос уведомлений (от {MindrayBC2800VetNotificationConstants.MinNotificationsPollingIntervalSeconds} до {MindrayBC2800VetNotificationConstants.MaxNotificationsPollingIntervalSeconds} секунд)");

            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
                errors.Add("Код оборудования");
            else
            {
                var eqId = txtEquipmentId.Text.Trim();
                // Length is measured after trimming. IsValidEquipmentId repeats this length test,
                // so in the branch below only the character rule can still fail.
                if (eqId.Length < MindrayBC2800VetEquipmentIdLimits.MinLength || eqId.Length > MindrayBC2800VetEquipmentIdLimits.MaxLength)
                    errors.Add($"Код оборудования (должен быть от {MindrayBC2800VetEquipmentIdLimits.MinLength} до {MindrayBC2800VetEquipmentIdLimits.MaxLength} символов)");
                else if (!IsValidEquipmentId(eqId))
                    errors.Add("Код оборудования (разрешены только A-Z, a-z, 0-9, -, _)");
            }

            if (errors.Count > 0)
            {
                // All collected messages are shown together, each on its own line after a dash.
                MessageBox.Show(
                    $"Необходимо исправить следующие поля:\n- {string.Join("\n- ", errors)}",
                    "Ошибка валидации",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                LoadSettings();
                return;
            }

            _config.AdapterHost = txtAdapterHost.Text.Trim();
            _config.AdapterPort = int.Parse(txtAdapterPort.Text.Trim());
            // An empty HTTP port is stored as 0, which LoadSettings shows again as an empty box.
            _config.AdapterHttpPort = string.IsNullOrWhiteSpace(txtAdapterHttpPort.Text) ? 0 : int.Parse(txtAdapterHttpPort.Text.Trim());
            _config.EquipmentId = txtEquipmentId.Text.Trim();
            _config.LogRetentionDays = int.Parse(txtLogRetentionDays.Text.Trim());
            _config.NotificationsEnabled = chkNotificationsEnabled.Checked;
            // A blank URL is stored as null, not as an empty string.
            _config.NotificationServerBaseUrl = string.IsNullOrWhiteSpace(txtNotificationServerBaseUrl.Text)
                ? null
                : txtNotificationServerBaseUrl.Text.Trim();
            _config.NotificationsPollingIntervalSeconds = int.Parse(txtNotificationsPollingInterval.Text.Trim());

            // The caller of the modal dialog reads this OK result; Close then ends the dialog.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns the object passed to the constructor, or the default instance created when null
        /// was passed. It holds the edited values only if BtnOK_Click succeeded.
        /// </summary>
        public MindrayBC2800VetAdapterConfiguration GetConfiguration()
        {
            return _config;
        }

        /// <summary>
        /// An async void event handler. It checks only what the test needs (host present, HL7 port
        /// in range, a well-formed equipment code); each failure shows a message, focuses the
        /// offending box and returns before any network activity.
        /// </summary>
        private async void BtnTestConnection_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtAdapterHost.Text))
            {
                MessageBox.Show("Введите адрес адаптера", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAdapterHost.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtAdapterPort.Text))
            {
                MessageBox.Show("Введите порт адаптера", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAdapterPort.Focus();
                return;
            }

            if (!int.TryParse(txtAdapterPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
            {
                MessageBox.Show("Порт должен быть числом от 1 до 65535", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAdapterPort.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                MessageBox.Show("Для проверки соединения необходимо указать код оборудования", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtEquipmentId.Focus();
                return;
            }

            var equipmentId = txtEquipmentId.Text.Trim();
            // The equipment code is required here because it goes into the test HL7 message and
            // into the stored record.
            if (equipmentId.Length < MindrayBC2800VetEquipmentIdLimits.MinLength || equipmentId.Length > MindrayBC2800VetEquipmentIdLimits.MaxLength || !IsValidEquipmentId(equipmentId))
            {
                MessageBox.Show($"Код оборудования должен быть от {MindrayBC2800VetEquipmentIdLimits.MinLength} до {MindrayBC2800VetEquipmentIdLimits.MaxLength} символов (A-Z, a-z, 0-9, -, _)", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtEquipmentId.Focus();
                return;
            }

            // The button, host box and port box are disabled during the test so the tested values
            // cannot change and a second test cannot start. The finally block re-enables them
            // whatever the outcome.
            btnTestConnection.Enabled = false;
            txtAdapterHost.Enabled = false;
            txtAdapterPort.Enabled = false;
            lblConnectionStatus.Text = "Проверка соединения...";
            lblConnectionStatus.ForeColor = System.Drawing.Color.DarkOrange;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                var host = txtAdapterHost.Text.Trim();
                var result = await TestConnectionAsync(host, port, equipmentId);

                // Only an AA acknowledgement counts as success. AE and AR show the adapter's
                // message as an error, and any other status, including the Unknown results
                // TestConnectionAsync returns for timeouts and socket errors, falls into the last
                // branch.
                if (result.Success && result.Status == EasyAnalyzerGateway.Core.Models.AckStatus.AA)
                {
                    lblConnectionStatus.Text = $"✓ Соединение с {host}:{port} установлено, HL7 сообщение принято адаптером";
                    lblConnectionStatus.ForeColor = System.Drawing.Color.Green;
                }
                else if (result.Status == EasyAnalyzerGateway.Core.Models.AckStatus.AE || result.Status == EasyAnalyzerGateway.Core.Models.AckStatus.AR)
                {
                    lblConnectionStatus.Text = $"✗ Адаптер вернул ошибку: {result.Message}";
                    lblConnectionStatus.ForeColor = System.Drawing.Color.Red;
                }
                else
                {
                    lblConnectionStatus.Text = $"✗ {result.Message}";
                    lblConnectionStatus.ForeColor = System.Drawing.Color.Red;
                }
            }
            catch (Exception ex)
            {
                // A fallback for any exception that TestConnectionAsync does not turn into a
                // result; it keeps the exception from leaving the async void handler.
                lblConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblConnectionStatus.ForeColor = System.Drawing.Color.Red;
            }
            finally
            {
                btnTestConnection.Enabled = true;
                txtAdapterHost.Enabled = true;
                txtAdapterPort.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Opens a new TCP connection for each test, writes the test message bytes once, and reads
        /// a single chunk of up to 4096 bytes as the acknowledgement. Every failure path returns a
        /// SendResult with Success false and Status Unknown instead of throwing, so callers only
        /// need to inspect the result.
        /// </summary>
        private async System.Threading.Tasks.Task<EasyAnalyzerGateway.Core.Models.SendResult> TestConnectionAsync(string host, int port, string equipmentId)
        {
            System.Net.Sockets.TcpClient tcpClient = null;
            System.Net.Sockets.NetworkStream stream = null;

            try
            {
                byte[] testMessage = Hl7MessageBuilder.BuildTestHl7Message(equipmentId);
                // The same bytes are decoded to text only so they can be stored with the test
                // record.
                var testMessageText = System.Text.Encoding.UTF8.GetString(testMessage);

                tcpClient = new System.Net.Sockets.TcpClient();
                tcpClient.SendTimeout = 5000;
                tcpClient.ReceiveTimeout = 5000;

                var connectTask = tcpClient.ConnectAsync(host, port);
                var timeoutTask = System.Threading.Tasks.Task.Delay(5000);
                // The connect is raced against a 5-second delay. If the delay finishes first, the
                // method returns at once and the finally block closes the client.
                var completedTask = await System.Threading.Tasks.Task.WhenAny(connectTask, timeoutTask);

                if (completedTask != connectTask)
                {
                    return new EasyAnalyzerGateway.Core.Models.SendResult
                    {
                        Success = false,
                        Status = EasyAnalyzerGateway.Core.Models.AckStatus.Unknown,
                        Message = $"Не удалось подключиться к {host}:{port} (таймаут 5 сек)",
                        RawAck = null,
                        AckControlId = null
                    };
                }

                // Awaiting the already completed task rethrows any exception it holds; for
                // example, a refused connection becomes a SocketException, handled by the catch
                // below.
                await connectTask;

                if (!tcpClient.Connected)
                {
                    return new EasyAnalyzerGateway.Core.Models.SendResult
                    {
                        Success = false,
                        Status = EasyAnalyzerGateway.Core.Models.AckStatus.Unknown,
                        Message = $"Не удалось установить соединение с {host}:{port}",
                        RawAck = null,
                        AckControlId = null
                    };
                }

                stream = tcpClient.GetStream();
                await stream.WriteAsync(testMessage, 0, testMessage.Length);
                await stream.FlushAsync();

                byte[] ackBuffer = new byte[4096];
                var readTask = stream.ReadAsync(ackBuffer, 0, ackBuffer.Length);
                var readTimeoutTask = System.Threading.Tasks.Task.Delay(10000);
                // The wait for the ACK allows 10 seconds, twice the connect timeout.
                var completedReadTask = await System.Threading.Tasks.Task.WhenAny(readTask, readTimeoutTask);

                if (completedReadTask != readTask)
                {
                    return new EasyAnalyzerGateway.Core.Models.SendResult
                    {
                        Success = false,
                        Status = EasyAnalyzerGateway.Core.Models.AckStatus.Unknown,
                        Message = $"Адаптер {host}:{port} не отвечает (таймаут 10 сек). Возможно, адаптер недоступен или перегружен.",
                        RawAck = null,
                        AckControlId = null
                    };
                }

                int bytesRead = await readTask;

                // A read of 0 bytes means the remote side closed the connection without sending
                // anything, which is reported as sent but no ACK.
                if (bytesRead > 0)
                {
                    string ackResponse = System.Text.Encoding.UTF8.GetString(ackBuffer, 0, bytesRead);
                    // The parsed SendResult is returned unchanged, so its Status decides which
                    // branch BtnTestConnection_Click displays.
                    var ackResult = RemoteAdapterClient.ParseAckResponse(ackResponse);

                    if (_analysisResultRepository != null)
                    {
                        try
                        {
                            // The test record carries no specimen or sample data, only the
                            // equipment code and the raw sent and received texts.
                            var testResult = new EasyAnalyzerGateway.Core.Models.AnalysisResult
                            {
                                SpecimenId = null,
                                SampleType = null
                            };

                            await _analysisResultRepository.SaveAnalysisResultAsync(
                                testResult, 
                                ackResult, 
                                equipmentId, 
                                null, 
                                testMessageText, 
                                ackResponse);
                        }
                        catch (Exception dbEx)
                        {
                            // A storage failure is only written to debug output, so it cannot
                            // change the reported test outcome.
                            System.Diagnostics.Debug.WriteLine($"Failed to save test message to database: {dbEx.Message}");
                        }
                    }

                    return ackResult;
                }
                else
                {
                    // RawAck is an empty string in this result, while the record saved below
                    // passes null as the ACK text.
                    var noAckResult = new EasyAnalyzerGateway.Core.Models.SendResult
                    {
                        Success = false,
                        Status = EasyAnalyzerGateway.Core.Models.AckStatus.Unknown,
                        Message = "HL7 сообщение отправлено, но ACK не получен от адаптера",
                        RawAck = "",
                        AckControlId = null
                    };

                    if (_analysisResultRepository != null)
                    {
                        try
                        {
                            var testResult = new EasyAnalyzerGateway.Core.Models.AnalysisResult
                            {
                                SpecimenId = null,
                                SampleType = null
                            };

                            await _analysisResultRepository.SaveAnalysisResultAsync(
                                testResult, 
                                noAckResult, 
                                equipmentId, 
                                null, 
                                testMessageText, 
                                null);
                        }
                        catch (Exception dbEx)
                        {
                            System.Diagnostics.Debug.WriteLine($"Failed to save test message to database: {dbEx.Message}");
                        }
                    }

                    return noAckResult;
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Socket errors get a "network error" prefix; any other exception is reported
                // under the generic prefix in the next catch.
                return new EasyAnalyzerGateway.Core.Models.SendResult
                {
                    Success = false,
                    Status = EasyAnalyzerGateway.Core.Models.AckStatus.Unknown,
                    Message = $"Сетевая ошибка: {ex.Message}",
                    RawAck = null,
                    AckControlId = null
                };
            }
            catch (Exception ex)
            {
                return new EasyAnalyzerGateway.Core.Models.SendResult
                {
                    Success = false,
                    Status = EasyAnalyzerGateway.Core.Models.AckStatus.Unknown,
                    Message = $"Ошибка: {ex.Message}",
                    RawAck = null,
                    AckControlId = null
                };
            }
            finally
            {
                // The finally block runs on every return above, including both timeout returns, so
                // the stream and the client are closed in each case.
                stream?.Close();
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Strips every character that is not allowed as the user types or pastes, keeps the caret
        /// close to where it was, and colours the box by length.
        /// </summary>
        private void TxtEquipmentId_TextChanged(object sender, EventArgs e)
        {
            var textBox = sender as System.Windows.Forms.TextBox;
            if (textBox == null) return;

            int selectionStart = textBox.SelectionStart;
            string originalText = textBox.Text;
            string filteredText = string.Empty;

            foreach (char c in originalText)
            {
                if (IsValidEquipmentIdChar(c))
                {
                    filteredText += c;
                }
            }

            // Assigning Text raises TextChanged again. That nested call finds nothing left to
            // remove, so it only recolours the box, and the recursion stops after one level.
            if (filteredText != originalText)
            {
                textBox.Text = filteredText;
                // The caret keeps its old index, clamped to the new length. Example: pasting "AB
                // C" with the caret at the end (index 4) leaves "ABC" with the caret at 3.
                textBox.SelectionStart = Math.Min(selectionStart, filteredText.Length);
            }

            // White means empty, light green means within the length limits, and light yellow
            // means outside them.
            if (string.IsNullOrEmpty(filteredText))
            {
                textBox.BackColor = System.Drawing.Color.White;
            }
            else if (filteredText.Length >= MindrayBC2800VetEquipmentIdLimits.MinLength && filteredText.Length <= MindrayBC2800VetEquipmentIdLimits.MaxLength)
            {
                textBox.BackColor = System.Drawing.Color.LightGreen;
            }
            else
            {
                textBox.BackColor = System.Drawing.Color.LightYellow;
            }
        }

        /// <summary>
        /// Plain char range comparisons accept only ASCII letters and digits, so Cyrillic or
        /// accented letters are rejected.
        /// </summary>
        private bool IsValidEquipmentIdChar(char c)
        {
            return (c >= 'A' && c <= 'Z') || 
                   (c >= 'a' && c <= 'z') || 
                   (c >= '0' && c <= '9') || 
                   c == '-' || 
                   c == '_';
        }

        /// <summary>
        /// Shared by the OK handler and the test button. Null or empty input returns false before
        /// the length and character checks.
        /// </summary>
        private bool IsValidEquipmentId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length < MindrayBC2800VetEquipmentIdLimits.MinLength || id.Length > MindrayBC2800VetEquipmentIdLimits.MaxLength)
                return false;

            foreach (char c in id)
            {
                if (!IsValidEquipmentIdChar(c))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Called with trimmed text. Strings made only of digits and dots are treated as IPv4 and
        /// never fall back to the hostname rules, so "192.168.1" is rejected rather than accepted
        /// as a name. Any other string passes if it uses only ASCII letters, digits, dots and
        /// hyphens and neither starts nor ends with a dot or hyphen.
        /// </summary>
        private bool IsValidHostOrIp(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;

            if (LooksLikeIP(host))
            {
                return IsValidIPv4(host);
            }

            if (host.StartsWith(".") || host.StartsWith("-") || host.EndsWith(".") || host.EndsWith("-"))
                return false;

            foreach (char c in host)
            {
                if (!((c >= 'a' && c <= 'z') ||
                      (c >= 'A' && c <= 'Z') ||
                      (c >= '0' && c <= '9') ||
                      c == '.' ||
                      c == '-'))
                {
                    return false;
                }
            }

            return true;
        }

        private bool LooksLikeIP(string str)
        {
            if (string.IsNullOrEmpty(str)) return false;
            foreach (char c in str)
            {
                if (!((c >= '0' && c <= '9') || c == '.')) return false;
            }
            return true;
        }

        private bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return false;

            var parts = ip.Split('.');
            if (parts.Length != 4) return false;

            foreach (var part in parts)
            {
                if (!int.TryParse(part, out int num)) return false;
                if (num < 0 || num > 255) return false;
                // A lone "0" passes, but a part with a leading zero such as "01" or "00" does not.
                if (part.Length > 1 && part[0] == '0') return false;
            }

            return true;
        }
    }
}
