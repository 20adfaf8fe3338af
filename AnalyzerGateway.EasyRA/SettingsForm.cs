/*
 * Builds and runs the Easy RA settings dialog. It lays out the controls in code, fills them from
 * an EasyRaConfiguration, filters and checks the input, and writes the values back into that same
 * configuration object only when every check passes. The constructor runs InitializeUI and then
 * LoadSettings, so every control exists before a value is written into it. BtnOK_Click collects
 * all problems into one message; on success it updates _config, sets DialogResult.OK and closes,
 * and the caller then reads the result through GetConfiguration. Two test buttons check the TCP
 * adapter and the REST server using the values currently typed, without saving anything. In
 * first-run mode the close box is hidden, Esc is not bound to Cancel, and the exit button calls
 * Application.Exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AnalyzerGateway.EasyRA.Configuration;
using AnalyzerGateway.EasyRA.Clients;
using AnalyzerGateway.EasyRA.Constants;
using AnalyzerGateway.EasyRA.Models;
using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.EasyRA
{
    /// <summary>
    /// Форма настроек Easy RA (первый запуск и позже доступна из «Tools» и трея).
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// InitializeUI creates these input and status controls, and LoadSettings fills them.
        /// BtnOK_Click and the test handlers read them back as text, so each numeric field is
        /// parsed again every time it is used.
        /// </summary>
        private TextBox txtAdapterHost;
        private TextBox txtAdapterPort;
        private TextBox txtServerBaseUrl;
        private TextBox txtPollingInterval;
        private TextBox txtResultIdleTimeoutMinutes;
        private ComboBox cmbComPort;
        private ComboBox cmbBaudRate;
        private TextBox txtEquipmentId;
        private TextBox txtLogRetentionDays;
        private CheckBox chkNotificationsEnabled;
        private TextBox txtNotificationsPollingInterval;
        private Button btnTestConnection;
        private Button btnTestServerConnection;
        private Label lblConnectionStatus;
        private Label lblServerConnectionStatus;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// The configuration being edited. When the caller passes one, this is the caller's own
        /// instance: BtnOK_Click writes accepted values straight into it, and GetConfiguration
        /// returns the same reference.
        /// </summary>
        private EasyRaConfiguration _config;
        /// <summary>
        /// Set once in the constructor, before InitializeUI runs. It changes the title, hides the
        /// control box, adds the welcome label, relabels both buttons and turns Cancel into an
        /// application exit.
        /// </summary>
        private bool _isFirstRun = false;
        private IAnalysisResultRepository _analysisResultRepository;

        /// <summary>
        /// A null config is replaced by a fresh EasyRaConfiguration, so the fields then show the
        /// defaults that LoadSettings substitutes for unset values.
        /// </summary>
        public SettingsForm(EasyRaConfiguration config, bool isFirstRun = false, IAnalysisResultRepository analysisResultRepository = null)
        {
            _config = config ?? new EasyRaConfiguration();
            _isFirstRun = isFirstRun;
            _analysisResultRepository = analysisResultRepository;
            // Layout must come first: LoadSettings assigns into the controls that InitializeUI
            // creates, and would reach null controls if the two calls were swapped.
            InitializeUI();
            LoadSettings();
        }

        /// <summary>
        /// Builds every control in code at absolute pixel positions, then sizes the form to fit the
        /// last row and right-aligns OK and Cancel.
        /// </summary>
        private void InitializeUI()
        {
            this.Text = _isFirstRun ? "Настройка Easy RA (первый запуск)" : "Настройки Easy RA";
            this.Size = new Size(600, 520);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            if (_isFirstRun)
            {
                this.ControlBox = false; // Скрываем кнопки закрытия при первом запуске
            }

            // Controls are stacked by a running y offset, and each ordinary row adds rowHeight
            // (35). A row inserted anywhere pushes everything below it down, including OK and
            // Cancel, whose final y decides the form height. Without the welcome label, the
            // adapter host row sits at 20, the port at 55 and the server URL at 90.
            int y = 20;
            int labelWidth = 160;
            int valueX = 190;
            int valueWidth = 350;
            int rowHeight = 35;

            if (_isFirstRun)
            {
                var welcomeLabel = new Label
                {
                    Text = "Настройте параметры подключения к Easy RA и серверу lis_adapter.",
                    Location = new Point(20, y),
                    Size = new Size(540, 40),
                    ForeColor = Color.DarkBlue
                };
                this.Controls.Add(welcomeLabel);
                // The welcome text is 40 px tall and 50 px are skipped, so on first run every
                // later row and both buttons sit 50 px lower.
                y += 50;
            }

            // Параметры адаптера Easy RA (TCP)
            var lblAdapterHost = new Label
            {
                Text = "Адрес адаптера (TCP):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtAdapterHost = new TextBox
            {
                Location = new Point(valueX, y),
                Size = new Size(valueWidth, 20)
            };
            this.Controls.Add(lblAdapterHost);
            this.Controls.Add(txtAdapterHost);
            y += rowHeight;

            var lblAdapterPort = new Label
            {
                Text = "Порт адаптера (HL7):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtAdapterPort = new TextBox
            {
                Location = new Point(190, y),
                Size = new Size(80, 20)
            };
            this.Controls.Add(lblAdapterPort);
            this.Controls.Add(txtAdapterPort);
            y += rowHeight;

            // URL сервера
            var lblServerUrl = new Label
            {
                Text = "URL сервера (REST):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtServerBaseUrl = new TextBox
            {
                Location = new Point(valueX, y),
                Size = new Size(valueWidth, 20)
            };
            this.Controls.Add(lblServerUrl);
            this.Controls.Add(txtServerBaseUrl);
            y += rowHeight;

            // Интервал опроса
            var lblPollingInterval = new Label
            {
                Text = "Интервал опроса (сек):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtPollingInterval = new TextBox
            {
                Location = new Point(190, y),
                Size = new Size(80, 20)
            };
            this.Controls.Add(lblPollingInterval);
            this.Controls.Add(txtPollingInterval);
            y += rowHeight;

            // Время тишины для определения окончательных результатов
            var lblResultIdleTimeout = new Label
            {
                Text = "Тишина перед отправкой (мин):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // MaxLength 2 only caps typing at two digits; the real range comes from the MIN/MAX
            // constants and is checked in BtnOK_Click.
            txtResultIdleTimeoutMinutes = new TextBox
            {
                Location = new Point(190, y),
                Size = new Size(80, 20),
                MaxLength = 2
            };
            var lblResultIdleTimeoutHint = new Label
            {
                Text = string.Format("({0}-{1}, если заказ не закрыт)", EasyRaConstants.MIN_RESULT_IDLE_TIMEOUT_MINUTES, EasyRaConstants.MAX_RESULT_IDLE_TIMEOUT_MINUTES),
                Location = new Point(280, y),
                Size = new Size(280, 20),
                ForeColor = Color.Gray,
                Font = new Font(this.Font.FontFamily, 8f)
            };
            this.Controls.Add(lblResultIdleTimeout);
            this.Controls.Add(txtResultIdleTimeoutMinutes);
            this.Controls.Add(lblResultIdleTimeoutHint);
            y += rowHeight;

            // COM-порт для анализатора
            var lblComPort = new Label
            {
                Text = "COM-порт:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // DropDownList allows only listed ports to be chosen. LoadSettings inserts a saved
            // port that is not present now, so it can still be selected.
            cmbComPort = new ComboBox
            {
                Location = new Point(valueX, y),
                Size = new Size(150, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Fills the port list as soon as the combo exists; LoadSettings calls this again
            // before it restores the saved port.
            LoadAvailableComPorts();
            this.Controls.Add(lblComPort);
            this.Controls.Add(cmbComPort);
            y += rowHeight;

            // Baud Rate
            var lblBaudRate = new Label
            {
                Text = "Скорость (Baud):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // DropDown style lets the user type a rate that is not in the list, and BtnOK_Click
            // accepts any positive integer.
            cmbBaudRate = new ComboBox
            {
                Location = new Point(valueX, y),
                Size = new Size(100, 25),
                DropDownStyle = ComboBoxStyle.DropDown
            };
            cmbBaudRate.Items.AddRange(new object[] { 9600, 19200, 38400, 57600, 115200 });
            this.Controls.Add(lblBaudRate);
            this.Controls.Add(cmbBaudRate);
            y += rowHeight;

            // Equipment ID
            var lblEquipmentId = new Label
            {
                Text = "Код оборудования:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtEquipmentId = new TextBox
            {
                Location = new Point(valueX, y),
                Size = new Size(valueWidth, 20),
                MaxLength = EasyRaEquipmentIdLimits.MaxLength
            };
            // The TextChanged filter strips disallowed characters as they are typed, pasted or
            // assigned. BtnOK_Click still rechecks length and characters, because text assigned in
            // code is not cut by MaxLength.
            txtEquipmentId.TextChanged += TxtEquipmentId_TextChanged;
            this.Controls.Add(lblEquipmentId);
            this.Controls.Add(txtEquipmentId);
            
            var lblEquipmentIdHint = new Label
            {
                Text = "(5-128 символов: A-Z, a-z, 0-9, -, _)",
                Location = new Point(valueX, y + 22),
                Size = new Size(valueWidth, 20),
                ForeColor = Color.Gray,
                Font = new Font(this.Font.FontFamily, 8f)
            };
            this.Controls.Add(lblEquipmentIdHint);
            // The hint label sits 22 px under the equipment field, inside this row, so the row
            // takes 15 px extra (50 in total).
            y += rowHeight + 15;

            // Log Retention Days
            var lblLogRetention = new Label
            {
                Text = "Хранение логов (дни):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            // MaxLength 3 still lets up to 999 be typed; the 0–365 range is enforced only on save.
            txtLogRetentionDays = new TextBox
            {
                Location = new Point(190, y),
                Size = new Size(80, 20),
                MaxLength = 3
            };
            this.Controls.Add(lblLogRetention);
            this.Controls.Add(txtLogRetentionDays);
            y += rowHeight;

            // Уведомления от сервера
            chkNotificationsEnabled = new CheckBox
            {
                Text = "Получать уведомления от сервера (REST)",
                Location = new Point(20, y), // Начальное положение для группы
                Size = new Size(520, 22),
                AutoSize = false // Отключаем автоматический размер, чтобы контролировать расположение
            };
            // The checkbox state only decides whether BtnOK_Click validates the notification
            // interval; the interval box stays editable whether or not the box is ticked.
            this.Controls.Add(chkNotificationsEnabled);
            y += 28;

            var lblNotifInterval = new Label
            {
                Text = "Интервал опроса уведомл. (сек):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtNotificationsPollingInterval = new TextBox
            {
                Location = new Point(190, y),
                Size = new Size(80, 20),
                MaxLength = 4
            };
            var lblNotifIntervalHint = new Label
            {
                Text = string.Format("({0}-{1})", EasyRaConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS, EasyRaConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS),
                Location = new Point(280, y),
                Size = new Size(200, 20),
                ForeColor = Color.Gray,
                Font = new Font(this.Font.FontFamily, 8f)
            };
            this.Controls.Add(lblNotifInterval);
            this.Controls.Add(txtNotificationsPollingInterval);
            this.Controls.Add(lblNotifIntervalHint);
            y += rowHeight;

            // Кнопки проверки
            btnTestConnection = new Button
            {
                Text = "Проверить адаптер (TCP)",
                Location = new Point(190, y),
                Size = new Size(160, 24)
            };
            btnTestConnection.Click += BtnTestConnection_Click;
            this.Controls.Add(btnTestConnection);

            y += 35;

            // The status labels only report the last test run; neither LoadSettings nor saving
            // resets them.
            lblConnectionStatus = new Label
            {
                Text = "Адаптер: не проверено",
                Location = new Point(20, y),
                Size = new Size(560, 20),
                ForeColor = Color.Gray
            };
            this.Controls.Add(lblConnectionStatus);
            y += 30;

            btnTestServerConnection = new Button
            {
                Text = "Проверить соединение с сервером (REST)",
                Location = new Point(190, y),
                Size = new Size(260, 24)
            };
            btnTestServerConnection.Click += BtnTestServerConnection_Click;
            this.Controls.Add(btnTestServerConnection);

            y += 35;

            lblServerConnectionStatus = new Label
            {
                Text = "Сервер: не проверено",
                Location = new Point(20, y),
                Size = new Size(560, 20),
                ForeColor = Color.Gray
            };
            this.Controls.Add(lblServerConnectionStatus);

            // Layout trace without the welcome label: log retention at 315, checkbox at 350,
            // notification interval at 378, adapter test at 413, its status at 448, server test at
            // 478 and its status at 513, so OK and Cancel land at y 548.
            y += 35;

            // Кнопки OK/Отмена — по концу ClientSize (иначе форма 520 px и кнопки невидимы)
            btnOK = new Button
            {
                Text = _isFirstRun ? "Сохранить и продолжить" : "Сохранить",
                Location = new Point(400, y),
                Size = new Size(90, 30)
            };
            // The x of 400 set here, and 500 for Cancel, are replaced by the right alignment at
            // the end of this method.
            btnOK.Click += BtnOK_Click;
            this.Controls.Add(btnOK);

            // On first run Cancel carries DialogResult.None, so clicking it does not close the
            // dialog by itself; the handler below ends the application instead.
            btnCancel = new Button
            {
                Text = _isFirstRun ? "Выход" : "Отмена",
                Location = new Point(500, y),
                Size = new Size(90, 30),
                DialogResult = _isFirstRun ? DialogResult.None : DialogResult.Cancel
            };
            if (_isFirstRun)
            {
                // Ends the whole application instead of returning a result to whoever opened the
                // dialog.
                btnCancel.Click += (s, e) => Application.Exit();
            }
            this.Controls.Add(btnCancel);

            // Enter triggers BtnOK_Click from the fields. Esc is bound to Cancel only outside
            // first run.
            AcceptButton = btnOK;
            if (!_isFirstRun)
            {
                CancelButton = btnCancel;
            }

            // The fixed 600×520 outer size is too short for the stacked rows, so the client area
            // is grown to reach 24 px below Cancel. With buttons at y 548 and 30 px tall, that
            // gives 578 + 24 = 602 px, or 652 px on first run.
            int minClientHeight = btnCancel.Bottom + 24;
            if (ClientSize.Height < minClientHeight)
            {
                ClientSize = new Size(ClientSize.Width, minClientHeight);
            }

            // Buttons are right-aligned against the final client width. For a client width of 584,
            // Cancel starts at 584 − 20 − 90 = 474 and OK at 474 − 10 − 90 = 374.
            const int rightPadding = 20;
            const int gapBetweenButtons = 10;
            btnCancel.Left = ClientSize.Width - rightPadding - btnCancel.Width;
            btnOK.Left = btnCancel.Left - gapBetweenButtons - btnOK.Width;
        }

        /// <summary>
        /// Copies the configuration into the controls, substituting defaults for unset values. It
        /// runs once from the constructor and again after a rejected save, where it replaces every
        /// field with the stored value, including fields the user had entered correctly.
        /// </summary>
        private void LoadSettings()
        {
            // A null host or URL is replaced by a fixed default, while an empty string is shown as
            // is. A port or polling interval of zero or less shows the matching default constant.
            txtAdapterHost.Text = _config.AdapterHost ?? "203.0.113.10";
            txtAdapterPort.Text = (_config.AdapterPort > 0 ? _config.AdapterPort : EasyRaConstants.DEFAULT_ADAPTER_PORT).ToString();
            txtServerBaseUrl.Text = _config.ServerBaseUrl ?? "http://203.0.113.10:2233";
            txtPollingInterval.Text = (_config.PollingIntervalSeconds > 0 ? _config.PollingIntervalSeconds : EasyRaConstants.DEFAULT_POLLING_INTERVAL_SECONDS).ToString();
            txtResultIdleTimeoutMinutes.Text = _config.GetResultIdleTimeoutMinutes().ToString();

            // Rescans the ports before matching the saved name, so the list reflects the ports
            // present at this moment.
            LoadAvailableComPorts();
            if (!string.IsNullOrEmpty(_config.ComPort))
            {
                // The match is case-insensitive, so a saved "com3" selects a listed "COM3". A
                // saved port that is not listed is inserted at the top and selected, so it is kept
                // rather than replaced by the first port found.
                int comIndex = -1;
                for (int i = 0; i < cmbComPort.Items.Count; i++)
                {
                    if (string.Equals(cmbComPort.Items[i].ToString(), _config.ComPort, StringComparison.OrdinalIgnoreCase))
                    {
                        comIndex = i;
                        break;
                    }
                }
                if (comIndex >= 0)
                    cmbComPort.SelectedIndex = comIndex;
                else
                {
                    cmbComPort.Items.Insert(0, _config.ComPort);
                    cmbComPort.SelectedIndex = 0;
                }
            }
            else if (cmbComPort.Items.Count > 0)
            {
                cmbComPort.SelectedIndex = 0;
            }

            // The baud rate falls back to 19200 when the stored value is zero or less.
            cmbBaudRate.Text = (_config.BaudRate > 0 ? _config.BaudRate : 19200).ToString();
            txtEquipmentId.Text = _config.EquipmentId ?? string.Empty; // Пустое значение по умолчанию - обязательное поле
            // Retention days are shown exactly as stored; a value outside 0–365 would be rejected
            // on the next save.
            txtLogRetentionDays.Text = _config.LogRetentionDays.ToString();

            if (chkNotificationsEnabled != null)
                chkNotificationsEnabled.Checked = _config.NotificationsEnabled;
            // An out-of-range stored interval, for example one below
            // MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS, is shown as
            // DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS.
            int np = _config.NotificationsPollingIntervalSeconds;
            if (np < EasyRaConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS || np > EasyRaConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS)
                np = EasyRaConstants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;
            if (txtNotificationsPollingInterval != null)
                txtNotificationsPollingInterval.Text = np.ToString();
        }

        /// <summary>
        /// Checks every field first and collects all messages, so the user sees every problem at
        /// once. Values are written to _config only when the list is empty, so a rejected save
        /// leaves the configuration untouched.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            var problems = new List<string>();

            // 253 characters is the longest DNS host name; an IP address passes the same test.
            if (string.IsNullOrWhiteSpace(txtAdapterHost.Text))
                problems.Add("Адрес адаптера не указан");
            else if (txtAdapterHost.Text.Length > 253)
                problems.Add("Адрес адаптера слишком длинный");

            // The port must parse after trimming and lie in 1–65535. The out variable serves only
            // this check; the value is parsed again when it is stored.
            if (string.IsNullOrWhiteSpace(txtAdapterPort.Text) || !int.TryParse(txtAdapterPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
                problems.Add("Порт адаптера: число от 1 до 65535");

            // Both a selected index and non-blank text are required. With no COM ports present and
            // none saved, the list is empty and saving is blocked.
            if (cmbComPort.SelectedIndex < 0 || string.IsNullOrWhiteSpace(cmbComPort.Text))
                problems.Add("COM-порт не выбран");

            // Any positive integer is accepted as a rate, not only the listed ones.
            if (string.IsNullOrWhiteSpace(cmbBaudRate.Text) || !int.TryParse(cmbBaudRate.Text.Trim(), out int baud) || baud <= 0)
                problems.Add("Скорость передачи данных не указана");

            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
                problems.Add("Код оборудования");
            else
            {
                // Length is checked on the trimmed text before the characters, so a code outside
                // MinLength–MaxLength gets only the length message, never the character message as
                // well.
                string equipmentId = txtEquipmentId.Text.Trim();
                if (equipmentId.Length < EasyRaEquipmentIdLimits.MinLength || equipmentId.Length > EasyRaEquipmentIdLimits.MaxLength)
                {
                    problems.Add(string.Format("Код оборудования (должен быть от {0} до {1} символов)",
                        EasyRaEquipmentIdLimits.MinLength,
                        EasyRaEquipmentIdLimits.MaxLength));
                }
                else if (!IsValidEquipmentId(equipmentId))
                {
                    problems.Add("Код оборудования (разрешены только A-Z, a-z, 0-9, -, _)");
                }
            }
            
            // Retention must parse after trimming and lie in 0–365 inclusive.
            if (string.IsNullOrWhiteSpace(txtLogRetentionDays.Text) || !int.TryParse(txtLogRetentionDays.Text.Trim(), out int logRetention) || logRetention < 0 || logRetention > 365)
                problems.Add("Хранение логов: число от 0 до 365");

            // The server URL is optional. When it is blank, neither the URL nor the polling
            // interval is checked. Because the scheme test is StartsWith("http"), both http and
            // https pass.
            if (!string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
            {
                if (!Uri.TryCreate(txtServerBaseUrl.Text.Trim(), UriKind.Absolute, out Uri uri) || 
                    !uri.Scheme.StartsWith("http"))
                    problems.Add("URL сервера должен быть валидным HTTP/HTTPS адресом");
                else if (!int.TryParse(txtPollingInterval.Text.Trim(), out int polling) || polling < EasyRaConstants.MIN_POLLING_INTERVAL_SECONDS || polling > EasyRaConstants.MAX_POLLING_INTERVAL_SECONDS)
                    problems.Add("Интервал опроса: число от 5 до 300 секунд");
            }

            // The idle timeout is checked whether or not a URL is given. If the box were missing,
            // the null-conditional chain would hand null to TryParse, which simply fails the
            // parse.
            if (!int.TryParse(txtResultIdleTimeoutMinutes?.Text?.Trim(), out int idleMin) ||
                idleMin < EasyRaConstants.MIN_RESULT_IDLE_TIMEOUT_MINUTES ||
                idleMin > EasyRaConstants.MAX_RESULT_IDLE_TIMEOUT_MINUTES)
                problems.Add(string.Format("Тишина перед отправкой: от {0} до {1} минут", EasyRaConstants.MIN_RESULT_IDLE_TIMEOUT_MINUTES, EasyRaConstants.MAX_RESULT_IDLE_TIMEOUT_MINUTES));

            // Notifications need a server URL. The interval is checked only when a URL is present,
            // so a blank URL reports just the URL problem.
            if (chkNotificationsEnabled != null && chkNotificationsEnabled.Checked)
            {
                if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
                    problems.Add("Для уведомлений укажите URL сервера (REST)");
                else if (!int.TryParse(txtNotificationsPollingInterval?.Text, out int npc) ||
                    npc < EasyRaConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS ||
                    npc > EasyRaConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS)
                    problems.Add(string.Format("Интервал опроса уведомлений: от {0} до {1} секунд",
                        EasyRaConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS,
                        EasyRaConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS));
            }

            // Any problem shows the joined list and then reloads every field from _config, so the
            // user starts again from the stored values.
            if (problems.Count > 0)
            {
                MessageBox.Show("Исправьте поля:\n- " + string.Join("\n- ", problems),
                    "Ошибка валидации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LoadSettings(); // Возвращаем значения из конфигурации
                return;
            }
            
            // Все поля валидны - обновляем конфигурацию
            _config.AdapterHost = txtAdapterHost.Text.Trim();
            // int.Parse cannot throw here, because the checks above accepted only text that
            // parses; the same holds for the baud rate and retention days below.
            _config.AdapterPort = int.Parse(txtAdapterPort.Text.Trim());
            _config.ServerBaseUrl = string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) ? null : txtServerBaseUrl.Text.Trim();
            // Re-derived rather than parsed directly. An invalid interval can reach this point
            // only with a blank URL, and then the default is stored: for example, a blank URL with
            // an interval of "abc" stores DEFAULT_POLLING_INTERVAL_SECONDS.
            _config.PollingIntervalSeconds = !string.IsNullOrWhiteSpace(txtPollingInterval.Text) && 
                int.TryParse(txtPollingInterval.Text.Trim(), out int pollingInterval) && 
                pollingInterval >= EasyRaConstants.MIN_POLLING_INTERVAL_SECONDS && pollingInterval <= EasyRaConstants.MAX_POLLING_INTERVAL_SECONDS ? pollingInterval : EasyRaConstants.DEFAULT_POLLING_INTERVAL_SECONDS;
            // Already range-checked above, so the default branch is only a fallback here.
            _config.ResultIdleTimeoutMinutes = !string.IsNullOrWhiteSpace(txtResultIdleTimeoutMinutes?.Text) &&
                int.TryParse(txtResultIdleTimeoutMinutes.Text.Trim(), out int idleM) &&
                idleM >= EasyRaConstants.MIN_RESULT_IDLE_TIMEOUT_MINUTES &&
                idleM <= EasyRaConstants.MAX_RESULT_IDLE_TIMEOUT_MINUTES ? idleM : EasyRaConstants.DEFAULT_RESULT_IDLE_TIMEOUT_MINUTES;
            // Validation already required a selection, so the trimmed combo text is stored.
            _config.ComPort = cmbComPort.SelectedIndex >= 0 ? cmbComPort.Text.Trim() : null;
            _config.BaudRate = int.Parse(cmbBaudRate.Text.Trim());
            _config.EquipmentId = txtEquipmentId.Text.Trim();
            _config.LogRetentionDays = int.Parse(txtLogRetentionDays.Text.Trim());

            // With notifications off, the interval text was never validated, so a non-numeric or
            // out-of-range value is saved as the default instead of being rejected.
            _config.NotificationsEnabled = chkNotificationsEnabled != null ? chkNotificationsEnabled.Checked : false;
            _config.NotificationsPollingIntervalSeconds = txtNotificationsPollingInterval != null &&
                !string.IsNullOrWhiteSpace(txtNotificationsPollingInterval.Text) &&
                int.TryParse(txtNotificationsPollingInterval.Text.Trim(), out int notificationsPolling) &&
                notificationsPolling >= EasyRaConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS &&
                notificationsPolling <= EasyRaConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS
                    ? notificationsPolling
                    : EasyRaConstants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;

            // Setting DialogResult before Close lets a ShowDialog caller see OK and then call
            // GetConfiguration.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns the edited instance. After a cancel it still holds the values it had when the
        /// form was built, since only a successful save writes to it.
        /// </summary>
        public AnalyzerGateway.EasyRA.Configuration.EasyRaConfiguration GetConfiguration()
        {
            return _config;
        }

        /// <summary>
        /// Обработка изменения текста в поле кода оборудования
        /// Разрешает только латинские буквы (A-Z, a-z), цифры (0-9), дефис (-), подчеркивание (_)
        /// </summary>
        private void TxtEquipmentId_TextChanged(object sender, EventArgs e)
        {
            // Only txtEquipmentId is hooked to this handler; the null check stops it from failing
            // for any other sender.
            var textBox = sender as TextBox;
            if (textBox == null) return;
            
            // Сохраняем позицию курсора
            int selectionStart = textBox.SelectionStart;
            string originalText = textBox.Text;
            string filteredText = string.Empty;
            
            // Фильтруем только разрешенные символы
            foreach (char c in originalText)
            {
                if (IsValidEquipmentIdChar(c))
                {
                    filteredText += c;
                }
            }
            
            // Если текст изменился, обновляем его
            if (filteredText != originalText)
            {
                // Assigning Text raises TextChanged again, but the second pass finds nothing to
                // remove, so the handler does not loop. The caret is clamped to the new length:
                // typing "#" at the end of "ABC" gives "ABC#" with the caret at 4, which is
                // filtered to "ABC" with the caret at min(4, 3) = 3.
                textBox.Text = filteredText;
                
                // Восстанавливаем позицию курсора (не выходя за границы)
                textBox.SelectionStart = Math.Min(selectionStart, filteredText.Length);
            }
            
            // Валидация: подсвечиваем поле если оно пустое или короткое
            if (string.IsNullOrEmpty(filteredText))
            {
                // The colour is only a hint while typing; whether the value can be saved is
                // decided by BtnOK_Click.
                textBox.BackColor = Color.White; // Пустое поле - обычный фон
            }
            else if (filteredText.Length < EasyRaEquipmentIdLimits.MinLength ||
                     filteredText.Length > EasyRaEquipmentIdLimits.MaxLength)
            {
                // A non-empty code whose length is outside MinLength–MaxLength turns yellow; any
                // length inside the range turns green, because the characters are already
                // filtered.
                textBox.BackColor = Color.LightYellow; // Подсветка если длина вне диапазона
            }
            else
            {
                textBox.BackColor = Color.LightGreen; // Валид длина
            }
        }

        /// <summary>
        /// Проверяет, является ли символ допустимым для кода оборудования
        /// Разрешены только латинские буквы (A-Z, a-z), цифры (0-9), дефис (-), подчеркивание (_)
        /// </summary>
        private bool IsValidEquipmentIdChar(char c)
        {
            // Compares raw character codes, so only ASCII letters, digits, hyphen and underscore
            // pass. Cyrillic letters, accented letters and non-ASCII digits are rejected, even
            // though char.IsLetterOrDigit would accept them.
            return (c >= 'A' && c <= 'Z') || // Заглавные латинские буквы
                   (c >= 'a' && c <= 'z') || // Строчные латинские буквы
                   (c >= '0' && c <= '9') || // Цифры
                   c == '-' ||               // Дефис
                   c == '_';                 // Подчеркивание
        }

        /// <summary>
        /// Валидирует код оборудования (проверяет все символы и длину)
        /// </summary>
        private bool IsValidEquipmentId(string id)
        {
            // Null or empty fails at once. The length test repeats the one in BtnOK_Click so that
            // this method gives a complete answer on its own.
            if (string.IsNullOrEmpty(id) ||
                id.Length < EasyRaEquipmentIdLimits.MinLength ||
                id.Length > EasyRaEquipmentIdLimits.MaxLength)
                return false;
            
            foreach (char c in id)
            {
                if (!IsValidEquipmentIdChar(c))
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Загружает список доступных COM-портов в выпадающий список
        /// </summary>
        private void LoadAvailableComPorts()
        {
            // Returns quietly if the combo has not been created yet.
            if (cmbComPort == null) return;
            
            // Сохраняем текущее выбранное значение (если есть)
            string currentSelection = cmbComPort.SelectedIndex >= 0 ? cmbComPort.Text : null;
            
            // Очищаем список
            cmbComPort.Items.Clear();
            
            // Получаем список доступных COM-портов
            var availablePorts = EasyAnalyzerGateway.Core.Communication.PortInfo.GetAvailablePorts()
                .Where(p => p.PortName.ToUpper().StartsWith("COM"))
                .OrderBy(p => p.PortName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            
            // Добавляем найденные порты в список
            foreach (var port in availablePorts)
            {
                cmbComPort.Items.Add(port.PortName);
            }
            
            // Если был выбран порт ранее и он все еще доступен, выбираем его
            if (!string.IsNullOrEmpty(currentSelection) && cmbComPort.Items.Contains(currentSelection))
            {
                cmbComPort.SelectedItem = currentSelection;
            }
            else if (cmbComPort.Items.Count > 0)
            {
                // Если ничего не выбрано, выбираем первый порт из списка
                cmbComPort.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Обработчик кнопки "Проверить адаптер" - проверяет соединение с адаптером Easy RA через TCP
        /// </summary>
        private async void BtnTestConnection_Click(object sender, EventArgs e)
        {
            // Валидация входных данных
            if (string.IsNullOrWhiteSpace(txtAdapterHost.Text) || string.IsNullOrWhiteSpace(txtAdapterPort.Text))
            {
                MessageBox.Show("Введите адрес и порт адаптера", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Uses the same port rule as BtnOK_Click. The test works on the typed values and saves
            // nothing.
            if (!int.TryParse(txtAdapterPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
            {
                MessageBox.Show("Порт должен быть числом от 1 до 65535", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Блокируем кнопку и показываем прогресс
            btnTestConnection.Enabled = false;
            lblConnectionStatus.Text = "Проверка соединения...";
            lblConnectionStatus.ForeColor = Color.DarkOrange;
            this.Cursor = Cursors.WaitCursor;

            // The button stays disabled until the finally block, so a second click cannot start an
            // overlapping test while one is being awaited.
            try
            {
                using (var tcpClient = new System.Net.Sockets.TcpClient())
                {
                    // Устанавливаем таймаут подключения (5 секунд)
                    var connectTask = tcpClient.ConnectAsync(txtAdapterHost.Text.Trim(), port);
                    // Task.WhenAny races the connect against a 5000 ms delay. WhenAny itself does
                    // not throw, so a refused connection or an unknown host surfaces only when
                    // connectTask is awaited below.
                    var timeoutTask = System.Threading.Tasks.Task.Delay(5000);
                    
                    var completedTask = await System.Threading.Tasks.Task.WhenAny(connectTask, timeoutTask);
                    
                    if (completedTask == connectTask)
                    {
                        // Awaiting rethrows any connection error, and the catch turns it into the
                        // red error text.
                        await connectTask; // Проверяем результат подключения
                        lblConnectionStatus.Text = $"✓ Соединение с {txtAdapterHost.Text}:{port} установлено";
                        lblConnectionStatus.ForeColor = Color.Green;
                    }
                    else
                    {
                        // On timeout the connect task is not awaited; leaving the using block
                        // disposes the client.
                        lblConnectionStatus.Text = "✗ Таймаут подключения (5 сек)";
                        lblConnectionStatus.ForeColor = Color.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                lblConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblConnectionStatus.ForeColor = Color.Red;
            }
            finally
            {
                // Runs on success, timeout and error alike, so the button and cursor are always
                // restored.
                btnTestConnection.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Обработчик кнопки "Проверить соединение с сервером" - проверяет доступность REST API сервера
        /// </summary>
        private async void BtnTestServerConnection_Click(object sender, EventArgs e)
        {
            // Валидация входных данных
            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) || string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                // The equipment code is required because the temporary client is built with it.
                // Only its presence is checked here, not the length and character rules applied on
                // save.
                MessageBox.Show("Заполните URL сервера и код оборудования для проверки REST API", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!Uri.TryCreate(txtServerBaseUrl.Text.Trim(), UriKind.Absolute, out Uri uri) || 
                !uri.Scheme.StartsWith("http"))
            {
                MessageBox.Show("URL сервера должен быть валидным HTTP/HTTPS адресом", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Блокируем кнопку и показываем прогресс
            btnTestServerConnection.Enabled = false;
            lblServerConnectionStatus.Text = "Проверка соединения с сервером...";
            lblServerConnectionStatus.ForeColor = Color.DarkOrange;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                // Создаем временный клиент для проверки соединения
                var testConfig = new EasyRaConfiguration
                {
                    ServerBaseUrl = txtServerBaseUrl.Text.Trim(),
                    EquipmentId = txtEquipmentId.Text.Trim(),
                    TimeoutMs = 5000 // 5 секунд таймаут
                };

                // The temporary configuration carries only the URL, the equipment code and a 5000
                // ms timeout. _config is not touched, so testing never changes what gets saved.
                using (var client = new ServerApiClient(testConfig))
                {
                    var response = await client.TestConnectionAsync();
                    
                    // Success needs both IsSuccess and a 2xx code; a 2xx response with IsSuccess
                    // false falls through to the last branch. A 4xx response shows the server's
                    // message or, when that is empty, text such as "Ошибка 404".
                    if (response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                    {
                        lblServerConnectionStatus.Text = "✓ Соединение с сервером установлено";
                        lblServerConnectionStatus.ForeColor = Color.Green;
                    }
                    else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    {
                        string errorMessage = !string.IsNullOrEmpty(response.Message) ? response.Message : $"Ошибка {response.StatusCode}";
                        lblServerConnectionStatus.Text = $"✗ {errorMessage}";
                        lblServerConnectionStatus.ForeColor = Color.Red;
                    }
                    else
                    {
                        // Every other case, for example a 503 with no message, reads "Ошибка
                        // сервера (код 503)".
                        string errorMessage = !string.IsNullOrEmpty(response.Message) ? response.Message : $"Ошибка сервера (код {response.StatusCode})";
                        lblServerConnectionStatus.Text = $"✗ {errorMessage}";
                        lblServerConnectionStatus.ForeColor = Color.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown while creating the client or during the call are shown with
                // their message in red.
                lblServerConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblServerConnectionStatus.ForeColor = Color.Red;
            }
            finally
            {
                btnTestServerConnection.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }
    }
}
