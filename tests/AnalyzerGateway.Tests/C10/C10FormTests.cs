/*
 * Drives the C10 gateway's WinForms windows in-process. Each test builds MainForm, SettingsForm or
 * DatabaseViewForm, finds controls by type and text through a recursive walk of the control tree,
 * and clicks buttons with PerformClick. Modal settings dialogs are filled from a WinForms Timer,
 * whose ticks are dispatched by the dialog's own message loop while ShowDialog blocks the test.
 * Asynchronous UI updates are awaited with WaitUntil, which pumps messages. The stored
 * configuration file is shared state, so tests delete it before or after use. One test checks HL7
 * name escaping without any window.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AnalyzerGateway.C10;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Data;
using AnalyzerGateway.C10.Hl7;
using AnalyzerGateway.C10.Models;
using Xunit;
using static AnalyzerGateway.Tests.C10.C10Gateway;

namespace AnalyzerGateway.Tests.C10
{
    /// <summary>
    /// xunit runs tests in one collection one after another, which these tests need because they
    /// share the configuration file and Application.OpenForms.
    /// </summary>
    [Collection("WinForms")]
    public class C10FormTests
    {
        /// <summary>
        /// The search is depth-first, with a parent yielded before its children and siblings in
        /// Controls order, so index-based picks such as boxes[0] or grids[2] depend on the order in
        /// which the form adds its controls.
        /// </summary>
        private static IEnumerable<T> All<T>(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => c is T t ? new[] { t }.Concat(All<T>(c)) : All<T>(c));

        /// <summary>
        /// First throws InvalidOperationException when no button has exactly this text, so a
        /// renamed button fails the test right here.
        /// </summary>
        private static Button ButtonOf(Control form, string text) => All<Button>(form).First(b => b.Text == text);

        [Fact] // first run: dialog, OK saves c10_config.json; Start/Stop; server status and log; close hides
        public void MainForm_FirstRunSavesSettingsStartsAndHidesOnClose()
        {
            using (var gateway = new C10Gateway())
            {
                // With no stored configuration, MainForm takes the first-run path and opens the
                // settings dialog from its constructor.
                C10ConfigurationManager.DeleteConfiguration();
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                // Ticks that arrive before the dialog is open find nothing and return, so the
                // timer keeps ticking until the modal loop is running.
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                    if (dialog == null)
                        return;
                    timer.Stop();
                    // Only boxes 0, 2, 3, 5 and 7 are typed into, so the polling interval of 30
                    // and log days of 90 asserted below are values the dialog already holds.
                    var boxes = All<TextBox>(dialog).ToArray(); // server URL, result port, analyzer host, analyzer port, polling, equipment, log days, DB path
                    // The test runs no server at this address, which is why the status label is
                    // expected to show the offline text after Start.
                    boxes[0].Text = "http://127.0.0.2:1";
                    boxes[2].Text = "127.0.0.2";
                    // The gateway fixture picked this port with FreePort, so Start can bind its
                    // result listener on it.
                    boxes[3].Text = gateway.Config.AnalyzerPort.ToString();
                    boxes[5].Text = EquipmentId;
                    boxes[7].Text = Path.Combine(gateway.Dir, "c10client.db");
                    ButtonOf(dialog, "OK").PerformClick();
                };
                timer.Start();
                // The constructor returns only after the tick has clicked OK, so the configuration
                // is already saved when it is loaded on the next line.
                var form = new MainForm();
                try
                {
                    var saved = C10ConfigurationManager.LoadConfiguration();
                    // Comparing tuples reports all four values in one failure message.
                    Assert.Equal((EquipmentId, gateway.Config.AnalyzerPort, 30, 90), (saved.EquipmentId, saved.AnalyzerPort, saved.PollingIntervalSeconds, saved.LogRetentionDays));
                    Assert.True(saved.TimeoutMs > 0 && saved.AnalyzerTimeoutMs > 0 && saved.AnalyzerReadTimeoutMs > 0);
                    Assert.True(File.Exists(saved.DatabasePath));

                    form.Show();
                    ButtonOf(form, "Запустить").PerformClick();
                    // Either prefix is accepted because the label text can be replaced by a status
                    // update before it is read.
                    var serverLabel = All<Label>(form).First(l => l.Text.StartsWith("Серверная часть") || l.Text.StartsWith("Сервер:"));
                    // pump lets Application.DoEvents deliver the status update to the label, and
                    // the loop fails the test after 10 s.
                    WaitUntil(() => serverLabel.Text == "Сервер: Оффлайн", pump: true);
                    // Single also asserts that the form has exactly one TextBox, the log.
                    Assert.Contains("Рабочий процесс запущен", All<TextBox>(form).Single().Text);
                    Assert.False(ButtonOf(form, "Запустить").Enabled);
                    ButtonOf(form, "Остановить").PerformClick();
                    Assert.True(ButtonOf(form, "Запустить").Enabled);

                    form.Close();
                    // Close on a user request leaves the form alive but hidden, so it must be
                    // neither visible nor disposed.
                    Assert.False(form.Visible || form.IsDisposed);
                }
                finally
                {
                    // Dispose is needed because Close only hid the form.
                    form.Dispose();
                    C10ConfigurationManager.DeleteConfiguration();
                }
            }
        }

        [Fact] // first run cancelled: nothing saved, Program.Main runs no main form
        public void FirstRunCancelLeaves()
        {
            // Without a stored configuration, Main opens the first-run dialog.
            C10ConfigurationManager.DeleteConfiguration();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // The timer is not stopped: each tick cancels whatever dialog is open, and the
                    // using block disposes the timer afterwards.
                    var dialog = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                    if (dialog != null)
                        ButtonOf(dialog, "Отмена").PerformClick();
                };
                timer.Start();
                // Main runs synchronously on this thread and is invoked with no arguments. It
                // returns once the cancelled dialog makes it quit.
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            }
            Application.DoEvents(); // takes the quit that Application.Exit posted
            Assert.Empty(Application.OpenForms.OfType<MainForm>());
            Assert.False(C10ConfigurationManager.ConfigFileExists());
        }

        [Fact] // a settings save rebuilds the services: Start then polls the newly saved server
        public void SettingsSaveRebuildsTheServices()
        {
            using (var gateway = new C10Gateway())
            using (var server = new Peer())
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Saving a configuration before MainForm is built skips the first-run dialog, and
                // the database path inside Dir is removed when the fixture is disposed.
                gateway.Config.DatabasePath = Path.Combine(gateway.Dir, "c10.db");
                C10ConfigurationManager.SaveConfiguration(gateway.Config);
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
                    if (dialog == null)
                        return;
                    timer.Stop();
                    // The first TextBox is the server URL. Pointing it at the Peer shows whether
                    // later polls use the newly saved value.
                    All<TextBox>(dialog).First().Text = $"http://127.0.0.2:{server.Port}";
                    ButtonOf(dialog, "OK").PerformClick();
                };
                var form = new MainForm();
                try
                {
                    form.Show();
                    // The timer starts before the settings button is clicked, so its ticks run
                    // inside the settings dialog's modal loop and click OK there.
                    timer.Start();
                    ButtonOf(form, "Настройки").PerformClick();
                    // The request is read only up to the blank line that ends the HTTP headers.
                    var request = server.ServeOnce("\r\n\r\n", _ => Http(200, "{\"result\":[]}"));
                    ButtonOf(form, "Запустить").PerformClick();
                    // The fixture's polling interval is 300 s, so a request arriving within the 10
                    // s wait means Start polls at once instead of waiting for the interval.
                    WaitUntil(() => request.IsCompleted, pump: true);
                    // The space after the path is where the HTTP version starts, so the URL
                    // carries no query string.
                    Assert.StartsWith("GET /api/research/pending/ ", request.Result);
                    ButtonOf(form, "Остановить").PerformClick();
                }
                finally
                {
                    form.Dispose();
                    C10ConfigurationManager.DeleteConfiguration();
                }
            }
        }

        [Fact] // a log off or shutdown closes the window (workflow stopped, port freed) instead of hiding it
        public void SessionEnd_ClosesAndStopsTheWorkflow()
        {
            using (var gateway = new C10Gateway())
            {
                gateway.Config.DatabasePath = Path.Combine(gateway.Dir, "c10.db");
                C10ConfigurationManager.SaveConfiguration(gateway.Config);
                var form = new MainForm();
                try
                {
                    form.Show();
                    ButtonOf(form, "Запустить").PerformClick();
                    // Cancel starts false, so the assertion below shows that the form itself left
                    // the close uncancelled for a shutdown.
                    var closing = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                    // OnFormClosing is protected, so reflection raises the closing handlers
                    // directly with the shutdown reason, without a real session end.
                    typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { closing });
                    Assert.False(closing.Cancel);
                    // Start throws SocketException while another listener holds the port, so a
                    // successful Start shows that the workflow freed it.
                    var released = new TcpListener(IPAddress.Any, gateway.Config.AnalyzerPort);
                    released.Start();
                    released.Stop();
                }
                finally
                {
                    form.Dispose();
                    C10ConfigurationManager.DeleteConfiguration();
                }
            }
        }

        [Fact] // separators and line breaks in the pet's and owner's names are escaped, so PID keeps its fields
        public void OrderMessage_EscapesSeparatorsInNames()
        {
            var order = new RequestPost { UritId = 4660, Uuid = "U-1", NameOfAnimal = "Tom & Jerry|Jr", NameOfOwner = "Ivanov^I.\r\nI." };
            var message = System.Text.Encoding.UTF8.GetString(C10Hl7MessageBuilder.BuildOmlO33(order));
            // Segments are separated by CR and fields by '|', so any unescaped separator in a name
            // would shift every later index.
            var pid = message.Split('\r').Single(segment => segment.StartsWith("PID|")).Split('|');
            // Worked through: "Tom & Jerry|Jr" becomes Tom \T\ Jerry\F\Jr, and in the owner field
            // ^ becomes \S\ while CR LF becomes \X0D\\X0A\, following HL7 escape sequences. The
            // split yields 40 parts: the segment name plus 39 fields.
            Assert.Equal((40, "Tom \\T\\ Jerry\\F\\Jr^^^^^^L", "Ivanov\\S\\I.\\X0D\\\\X0A\\I."), (pid.Length, pid[5], pid[23]));
        }

        [Fact] // "Просмотр БД" lists the results with the selected one's items, and the orders
        public void DatabaseView_ShowsResultsItemsAndOrders()
        {
            using (var gateway = new C10Gateway())
            {
                var oul = new OulR22Result { Uuid = "U-1", UritId = 4660, MessageControlId = "M1", Results = new Dictionary<string, string> { ["ALB"] = "3.2", ["GLU"] = "98" } };
                // The result is saved through the repository, so its two items ALB and GLU are
                // stored alongside it.
                new C10ResultRepository(gateway.Results, gateway.Database).SaveC10ResultAsync(oul, EquipmentId, new byte[] { 77 }, null).Wait();
                gateway.Orders.SaveOrderAsync(new RequestPost { UritId = 4660, Uuid = "U-1", ResearchRequest = new List<string> { "ALB" } }).Wait();

                // The current context is kept so the finally block can restore it for later tests
                // on this thread.
                var context = SynchronizationContext.Current;
                using (var form = new DatabaseViewForm(gateway.Results, gateway.Orders, gateway.Config))
                try
                {
                    // Continuations the form posts go to UiQueue, and WaitUntil calls its Run on
                    // every pass, so loads completed off the UI thread reach the grids.
                    SynchronizationContext.SetSynchronizationContext(new UiQueue());
                    form.Show();
                    var grids = All<DataGridView>(form).ToArray(); // results, items, orders
                    // The orders grid is waited on while the second tab is selected, before
                    // returning to the results tab.
                    All<TabControl>(form).Single().SelectedIndex = 1;
                    WaitUntil(() => grids[2].Rows.Count == 1, pump: true);
                    All<TabControl>(form).Single().SelectedIndex = 0;
                    // The items grid shows the two items of the selected first result. GLU in the
                    // second row shows they are listed as saved, ALB first.
                    WaitUntil(() => grids[0].Rows.Count == 1 && grids[1].Rows.Count == 2, pump: true);
                    Assert.Equal("U-1", grids[0].Rows[0].Cells[1].Value);
                    Assert.Equal("GLU", grids[1].Rows[1].Cells[0].Value);
                }
                finally
                {
                    // The restore runs even when an assertion fails.
                    SynchronizationContext.SetSynchronizationContext(context);
                }
            }
        }
    }
}
