/*
 * Shows a dialog that edits a copy of the NX500i configuration, with one label and one text box
 * for each row of the Fields table. The constructor builds the controls from that table by
 * reflection. The OK handler walks the same table to write the texts back into the copy and then
 * runs Nx500iConfigValidator. Only a valid copy sets DialogResult.OK, and the caller then reads it
 * through GetConfiguration.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using AnalyzerGateway.NX500i.Configuration;

namespace AnalyzerGateway.NX500i
{
    /// <summary>
    /// Форма настроек NX500i: поля, которые проверяет Nx500iConfigValidator
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Each row holds a property name and its label; the name also becomes the text box's Name,
        /// which is how BtnOK_Click finds the box again.
        /// </summary>
        private static readonly string[][] Fields =
        {
            new[] { nameof(Nx500iConfiguration.ServerBaseUrl), "Адрес серверной части:" },
            new[] { nameof(Nx500iConfiguration.ResultServerPort), "Порт сервера результатов:" },
            new[] { nameof(Nx500iConfiguration.Nx500iListenPort), "Порт для приёма NX500i:" },
            new[] { nameof(Nx500iConfiguration.PollingIntervalSeconds), "Интервал опроса (сек, 0 = отключён):" },
            new[] { nameof(Nx500iConfiguration.NotificationsPollingIntervalSeconds), "Интервал опроса уведомлений (сек):" },
            new[] { nameof(Nx500iConfiguration.EquipmentId), "Код оборудования:" }
        };

        private readonly Nx500iConfiguration _config;

        public SettingsForm(Nx500iConfiguration config, bool isInitialSetup)
        {
            // Правка идёт в копии: отмена не меняет действующую конфигурацию
            var serializer = new JavaScriptSerializer();
            _config = serializer.Deserialize<Nx500iConfiguration>(serializer.Serialize(config ?? new Nx500iConfiguration()));

            Text = isInitialSetup ? "Настройка NX500i (первый запуск)" : "Настройки NX500i";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // The height grows with the rows: 6 rows give 6 * 35 + 70 = 280 pixels.
            ClientSize = new Size(560, Fields.Length * 35 + 70);

            for (int i = 0; i < Fields.Length; i++)
            {
                var value = typeof(Nx500iConfiguration).GetProperty(Fields[i][0]).GetValue(_config);
                Controls.Add(new Label { Text = Fields[i][1], Location = new Point(20, 23 + i * 35), Size = new Size(240, 20) });
                // Convert.ToString turns a null value into an empty string, so an unset text
                // property shows as an empty box.
                Controls.Add(new TextBox { Name = Fields[i][0], Text = Convert.ToString(value), Location = new Point(260, 20 + i * 35), Size = new Size(280, 20) });
            }

            var btnOK = new Button { Text = "OK", Location = new Point(370, ClientSize.Height - 45), Size = new Size(80, 30) };
            btnOK.Click += BtnOK_Click;
            // Cancel closes the dialog through its DialogResult without running validation.
            var btnCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(460, ClientSize.Height - 45), Size = new Size(80, 30) };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            foreach (var property in Fields.Select(f => typeof(Nx500iConfiguration).GetProperty(f[0])))
            {
                var text = Controls[property.Name].Text.Trim();
                // Нечисловое значение становится -1, и валидатор сообщает о поле
                property.SetValue(_config, property.PropertyType == typeof(int) ? (object)(int.TryParse(text, out var number) ? number : -1) : text);
            }

            var validationResult = new Nx500iConfigValidator(_config).Validate();
            if (!validationResult.IsValid)
            {
                MessageBox.Show(this, "Необходимо исправить:\n- " + string.Join("\n- ", validationResult.Errors),
                    "Ошибка валидации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning without setting DialogResult keeps the dialog open with the user's
                // edits, but the copy already holds the parsed values.
                return;
            }

            DialogResult = DialogResult.OK;
        }

        public Nx500iConfiguration GetConfiguration()
        {
            // This is the same edited copy whatever the dialog result, so after Cancel it may hold
            // values from a failed OK attempt.
            return _config;
        }
    }
}
