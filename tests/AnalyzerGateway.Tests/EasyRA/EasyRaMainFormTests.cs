using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AnalyzerGateway.EasyRA;
using AnalyzerGateway.EasyRA.Configuration;
using Xunit;

namespace AnalyzerGateway.Tests.EasyRA
{
    [Collection("WinForms")]
    public class EasyRaMainFormTests
    {
        /// <summary>
        /// Reads private fields by name, so renaming a designer field breaks these tests.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        private static void Pump(System.Func<bool> condition)
        {
            // Runs the message loop until the condition holds or 15 s pass, then asserts it.
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 15000)
                Application.DoEvents();
            Assert.True(condition());
        }

        [Fact] // first run: «Выход» in the settings saves nothing and Program.Main runs no main form
        public void FirstRunExitLeaves()
        {
            // Deleting the config forces the first-run dialog.
            File.Delete(EasyRaConfigurationManager.GetConfigFilePath());
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                    if (dialog != null)
                        Field<Button>(dialog, "btnCancel").PerformClick();
                };
                timer.Start();
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            }
            Application.DoEvents(); // takes the quit that Application.Exit posted
            Assert.Empty(Application.OpenForms.OfType<MainForm>());
            Assert.False(EasyRaConfigurationManager.ConfigFileExists());
        }

        [Fact]
        public void FirstRunSavesTheSettingsThenTheFormRunsOrdersAndNotifications()
        {
            var configPath = EasyRaConfigurationManager.GetConfigFilePath();
            File.Delete(configPath);
            using (var rig = new EasyRaRig("[{\"uuid\":\"u-9\",\"uritId\":9,\"researchRequest\":[\"ALB\"]}]",
                       "[{\"id\":\"n-1\",\"title\":\"Сервер\",\"message\":\"Плановые работы\"}]"))
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    var settings = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                    if (settings == null) return;
                    timer.Stop();
                    Field<TextBox>(settings, "txtAdapterHost").Text = "127.0.0.1";
                    Field<TextBox>(settings, "txtServerBaseUrl").Text = rig.ServerUrl;
                    Field<TextBox>(settings, "txtPollingInterval").Text = "5";
                    Field<TextBox>(settings, "txtEquipmentId").Text = "EQ-00001";
                    var ports = Field<ComboBox>(settings, "cmbComPort");
                    ports.SelectedIndex = ports.Items.Add("COM7"); // no COM7 in the working directory (the rig's is in rig.Dir): not listed, and the link fails to open it
                    // The database goes into the rig's directory.
                    settings.GetConfiguration().DatabasePath = Path.Combine(rig.Dir, "main.db");
                    Field<Button>(settings, "btnOK").PerformClick();
                };
                timer.Start();
                try
                {
                    using (var form = new MainForm())
                    {
                        timer.Stop();
                        Assert.Equal(rig.ServerUrl, EasyRaConfigurationManager.LoadConfiguration().ServerBaseUrl);
                        form.Show();
                        // [RAErr021] comes from the COM7 link that fails to open. The rig's one
                        // notification sets the button count.
                        Pump(() => Field<TextBox>(form, "txtLog").Text.Contains("[RAErr021]") && Field<Button>(form, "btnNotifications").Text == "Уведомления (1)");
                        // the next timer poll (5 s) reports the queue
                        Pump(() => Field<Label>(form, "lblQueueInfo").Text.Contains("Всего=1, Новых=0, Отправлено=0, Подтверждено=0, Ошибок=1"));

                        Field<Button>(form, "btnStop").PerformClick();
                        Assert.False(Field<Button>(form, "btnStop").Enabled);
                        Assert.True(Field<Button>(form, "btnStart").Enabled);
                        form.Close();
                        Assert.True(form.IsDisposed); // closing ends the program, no hiding to the tray
                    }
                }
                finally
                {
                    // Removes the saved config so the next test starts on the first-run path.
                    File.Delete(configPath);
                }
            }
        }
    }
}
