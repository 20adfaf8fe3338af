using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.MindrayBC2800Vet;
using AnalyzerGateway.MindrayBC2800Vet.Communication;
using AnalyzerGateway.MindrayBC2800Vet.Configuration;
using AnalyzerGateway.Tests.C10;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using Xunit;

namespace AnalyzerGateway.Tests.MindrayBC2800Vet
{
    /// <summary>
    /// MainForm reads adapter_config.json beside the test assembly, so every test that uses it lives in this class
    /// (xunit runs one class's tests one after another).
    /// </summary>
    [Collection("WinForms")]
    public class MindrayBC2800VetTests : IDisposable
    {
        private const string Header = "AS00000011011520251030"; // 'A', ID S0000001, mode 1, 01/15/2025 10:30
        private const string Cbc = "0712165034006800231145484";  // RBC HGB MCHC MCV MCH RDW HCT
        private static readonly string Skip21 = new string(' ', 21);

        private static readonly Dictionary<string, string> Samples = new Dictionary<string, string>
        {
            ["Diff"] = Header + "0123002500080090203065732" + Cbc + "0250085160021" + "    012       " + "00",
            ["Reduced"] = Header + "0123" + Skip21 + Cbc + "0250085160021" + new string(' ', 14) + "03",
            ["Goat"] = Header + "0123" + Skip21 + "0712165034006800231" + "1450484" + new string(' ', 27) + "06",
            ["Goat0"] = Header + "0123" + Skip21 + "0712165034006800231" + "1450484" + new string(' ', 26) + "0" + "06", // "00" at Dog's offset
        };

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agw-mindray-" + Guid.NewGuid().ToString("N"));
        private readonly TcpListener _adapter = new TcpListener(IPAddress.Loopback, 0);
        private readonly ConcurrentQueue<string> _received = new ConcurrentQueue<string>();
        private readonly UiQueue _ui = new UiQueue();

        public void Dispose()
        {
            _adapter.Stop();
            MindrayBC2800VetConfigurationManager.DeleteConfiguration();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>The adapter: answers every MLLP message with MSA|AA|its MSH-10; connections without data are checks.</summary>
        private int StartAdapter()
        {
            _adapter.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var client = _adapter.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var message = new StringBuilder();
                            int b;
                            while (!message.ToString().EndsWith("\x1c\r") && (b = stream.ReadByte()) >= 0)
                                message.Append((char)b);
                            if (message.Length == 0) continue;
                            _received.Enqueue(message.ToString());
                            var ack = Encoding.ASCII.GetBytes($"\vMSH|^~\\&|hl7hc|Adapter|||20250101||ACK|A1|P|2.5.1\rMSA|AA|{message.ToString().Split('|')[9]}\r\x1c\r");
                            stream.Write(ack, 0, ack.Length);
                        }
                    }
                    catch (Exception) when (!_adapter.Server.IsBound) { return; }
                    catch (IOException) { }
                }
            });
            return ((IPEndPoint)_adapter.LocalEndpoint).Port;
        }

        private MainForm StartGateway(int adapterPort, bool confirmation, string notificationUrl = null)
        {
            MindrayBC2800VetConfigurationManager.SaveConfiguration(new MindrayBC2800VetAdapterConfiguration
            {
                AdapterHost = "127.0.0.1", AdapterPort = adapterPort, EquipmentId = "EQ-00001", ComPort = "COM7", TimeoutMs = 5000,
                DatabasePath = Path.Combine(_dir, "mindray.db"), ConfirmationEnabled = confirmation,
                NotificationsEnabled = notificationUrl != null, NotificationServerBaseUrl = notificationUrl, NotificationsPollingIntervalSeconds = 1
            });
            var form = new MainForm();
            SynchronizationContext.SetSynchronizationContext(_ui);
            return form;
        }

        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>What MainForm does once its port is open (host-bound here): an immediate adapter check.</summary>
        private void CheckAdapter(MainForm form, bool online)
        {
            Field<AdapterMonitor>(form, "_adapterMonitor").CheckAvailability();
            WaitFor(() => form.Controls.OfType<Label>().Any(l => l.Text == (online ? "Адаптер (online)" : "Адаптер (offline)")));
        }

        /// <summary>The bytes reach the handler MainForm attaches to its SerialPortManager.DataReceived, in two chunks.</summary>
        private static void Receive(MainForm form, byte[] frame)
        {
            var handler = typeof(MainForm).GetMethod("PortManager_DataReceived", BindingFlags.NonPublic | BindingFlags.Instance);
            handler.Invoke(form, new object[] { null, frame.Take(frame.Length - 1).ToArray() });
            handler.Invoke(form, new object[] { null, frame.Skip(frame.Length - 1).ToArray() });
        }

        private static byte[] Frame(bool confirmation, string body) => confirmation
            ? new[] { MindrayBC2800VetSerial.Enq }.Concat(Encoding.ASCII.GetBytes(body)).Concat(new[] { MindrayBC2800VetSerial.Eot, MindrayBC2800VetSerial.Etx }).ToArray()
            : new[] { MindrayBC2800VetSerial.Stx }.Concat(Encoding.ASCII.GetBytes(body)).Concat(new[] { MindrayBC2800VetSerial.Eof }).ToArray();

        private AnalysisResultDto Saved(string dbFile = "mindray.db")
        {
            var repository = new AnalysisResultRepository(new DatabaseManager(Path.Combine(_dir, dbFile)));
            WaitFor(() => repository.GetTotalCountAsync().Result > 0);
            var saved = repository.GetAnalysisResultsAsync(1, 1).Result.Single();
            saved.Items = repository.GetAnalysisResultItemsAsync(saved.Id).Result;
            return saved;
        }

        private void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Application.DoEvents();
                _ui.Run();
                Thread.Sleep(20);
            }
        }

        [Theory]
        [InlineData("Diff", true, "OBX|2|NM|LYM#||2.5|", "Dog", 19)]
        [InlineData("Reduced", false, "OBX|2|NM|RBC||7.12|", "Pig", 12)]
        [InlineData("Goat", true, "OBX|7|NM|RDW||14.50|", "Goat", 8)]
        [InlineData("Goat0", false, "OBX|7|NM|RDW||14.50|", "Goat", 8)]
        public void FramedSampleReachesTheAdapterAsHl7AndIsSavedWithAA(string layout, bool confirmation, string obx, string species, int items)
        {
            using (var form = StartGateway(StartAdapter(), confirmation))
            {
                CheckAdapter(form, online: true);
                Receive(form, Frame(confirmation, Samples[layout]));
                var saved = Saved();
                var hl7 = Assert.Single(_received);
                Assert.StartsWith("\vMSH|^~\\&|EQ-00001|", hl7);
                Assert.Contains("\rOBR|1|S0000001||||20250115103000|", hl7);
                Assert.Contains("\r" + obx, hl7);
                Assert.Contains("MSA|AA|S0000001_20250115103000", saved.AckResponse);
                Assert.NotNull(saved.SentDateTime);
                Assert.Equal("Mode=1;Species=" + species, saved.SampleType);
                Assert.Equal(items, saved.Items.Count);
                Assert.Equal(Samples[layout], saved.RawData);
            }
        }

        [Fact]
        public void SampleArrivingAfterTheAdapterIsLostIsSavedAsNotSent()
        {
            using (var form = StartGateway(StartAdapter(), false))
            {
                CheckAdapter(form, online: true);
                _adapter.Stop();
                CheckAdapter(form, online: false);
                Assert.Equal("Адаптер ЕНОТ недоступен", Field<NotifyIcon>(form, "_notifyIcon").BalloonTipTitle);
                Assert.Equal(Color.Red.ToArgb(), Field<NotifyIcon>(form, "_notifyIcon").Icon.ToBitmap().GetPixel(8, 8).ToArgb()); // icon_offline.ico
                Receive(form, Frame(false, Samples["Diff"]));
                var saved = Saved();
                Assert.Null(saved.SentDateTime);
                Assert.Null(saved.AckResponse);
                Assert.Contains("\rOBX|1|NM|WBC||12.3|", saved.Hl7Message);
                Assert.Empty(_received);
            }
        }

        [Fact]
        public void NoticeFromTheServerIsStoredOnceAndCountedOnTheButton()
        {
            var requests = new ConcurrentQueue<string>();
            const string notices = "{\"status\":\"success\",\"result\":[{\"id\":\"n-1\",\"title\":\"Обновление\",\"message\":\"Вышла версия 2.2\"}]}";
            using (var server = new Peer())
            using (var form = StartGateway(StartAdapter(), false, "http://127.0.0.2:" + server.Port))
            {
                server.ServeAll("\r\n\r\n", request => { requests.Enqueue(request); return C10Gateway.Http(200, notices); });
                WaitFor(() => requests.Count >= 3); // the service polls every second
                Assert.StartsWith("GET /api/notifications/pending/?appVersion=2.1.3 HTTP/1.1", requests.First());
                Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("EQ-00001:EQ-00001")), requests.First());
                WaitFor(() => Field<Button>(form, "btnNotifications").Text == "Уведомления (1)");
                Assert.Equal("Вышла версия 2.2", Assert.Single(Field<ClientNotificationRepository>(form, "_clientNotificationRepository").GetVisualHistory()).Message);
            }
        }

        [Fact]
        public void DatabaseViewListsTheSavedResultWithItsItems()
        {
            string[] row = null, item = null;
            var count = 0;
            var clock = Stopwatch.StartNew();
            using (var form = StartGateway(StartAdapter(), false))
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                CheckAdapter(form, online: true);
                Receive(form, Frame(false, Samples["Diff"]));
                Saved();
                timer.Tick += (s, e) =>
                {
                    _ui.Run();
                    var view = Application.OpenForms.OfType<DatabaseViewForm>().SingleOrDefault();
                    if (view == null) return;
                    ListView results = Field<ListView>(view, "_listResults"), items = Field<ListView>(view, "_listItems");
                    if (results.Items.Count == 1 && !results.Items[0].Selected) results.Items[0].Selected = true;
                    if (items.Items.Count == 0 && clock.Elapsed < TimeSpan.FromSeconds(20)) return;
                    row = results.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray();
                    item = items.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray();
                    count = items.Items.Count;
                    view.Close();
                };
                timer.Start();
                // Mono's WindowsFormsSynchronizationContext posts to the thread of the first one made: the view's
                // awaits stay on this test's UiQueue
                WindowsFormsSynchronizationContext.AutoInstall = false;
                var data = (ToolStripMenuItem)form.MainMenuStrip.Items[0];
                data.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Просмотр базы данных").PerformClick();
                WindowsFormsSynchronizationContext.AutoInstall = true;
            }
            Assert.Equal(new[] { "S0000001", "Mode=1;Species=Dog", "AA" }, new[] { row[1], row[2], row[5] });
            Assert.Equal(new[] { "1", "WBC", "12.3" }, item);
            Assert.Equal(19, count);
        }

        [Fact]
        public void ClosingHidesTheWindowAndExitEndsTheProgram()
        {
            using (var form = StartGateway(StartAdapter(), false))
            {
                var tray = Field<NotifyIcon>(form, "_notifyIcon");
                form.Show();
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                Assert.True(tray.Visible);
                tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Выход").PerformClick();
                Assert.True(form.IsDisposed);
                Assert.False(tray.Visible);
                Application.DoEvents(); // takes the quit message Application.Exit posts, which would end the next modal dialog at once
            }
        }

        [Fact] // a settings file that does not load is reported, and Program.Main runs no main form
        public void SettingsFileThatDoesNotLoadIsReportedAndTheProgramLeaves()
        {
            File.WriteAllText(MindrayBC2800VetConfigurationManager.GetConfigFilePath(), "");
            var reported = false;
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => reported |= f.Text == "Ошибка")?.Close();
                timer.Start();
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            }
            Application.DoEvents(); // takes the quit that Application.Exit posted
            Assert.True(reported);
            Assert.Empty(Application.OpenForms.OfType<MainForm>());
        }

        [Fact]
        public void ExtractorAcknowledgesEnqAndEachBodyOnlyInConfirmationMode()
        {
            var sent = new List<byte>();
            var extractor = new MindrayBC2800VetFrameExtractor(sent.Add);
            extractor.Append(new byte[] { 0x05, 0x15, 0x00, (byte)'A', (byte)'B', 0x04, 0x03, 0x05 });
            Assert.Equal(new[] { "AB" }, extractor.ExtractCompletedFrames());
            Assert.Equal(new byte[] { 0x06, 0x06, 0x06 }, sent); // ENQ, the body, the next ENQ

            sent.Clear();
            extractor.Clear();
            extractor.ConfirmationEnabled = false;
            extractor.Append(new byte[] { (byte)'x', 0x02, (byte)'C', 0x1A, 0x02, (byte)'D' });
            Assert.Equal(new[] { "C" }, extractor.ExtractCompletedFrames());
            Assert.Empty(sent);
        }

        [Fact]
        public void SettingsConnectionCheckSendsTestHl7AndStoresTheExchange()
        {
            var database = new DatabaseManager(Path.Combine(_dir, "settings.db"));
            database.InitializeDatabase();
            var config = new MindrayBC2800VetAdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = StartAdapter(), EquipmentId = "EQ-00001" };
            using (var form = new SettingsForm(config, false, new AnalysisResultRepository(database)))
            {
                form.Show();
                SynchronizationContext.SetSynchronizationContext(_ui);
                form.Controls.OfType<Button>().Single(b => b.Text == "Проверить соединение").PerformClick();
                WaitFor(() => form.Controls.OfType<Label>().Any(l => l.Text.StartsWith("✓ Соединение с 127.0.0.1:")));
            }
            var saved = Saved("settings.db");
            Assert.Contains("MSA|AA|TEST_", saved.AckResponse);
            Assert.StartsWith("\vMSH|^~\\&|EQ-00001|", saved.Hl7Message);
            Assert.Equal(saved.Hl7Message, Assert.Single(_received));
            Assert.NotNull(saved.SentDateTime);
        }

        [Fact] // with the notification URL given, a non-numeric HTTP port is a validation error, not a crash
        public void SettingsWithUrlRejectNonNumericHttpPort()
        {
            var config = new MindrayBC2800VetAdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = 5067, EquipmentId = "EQ-00001", NotificationsEnabled = true };
            var warned = false;
            using (var form = new SettingsForm(config))
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => warned |= f.Text == "Ошибка валидации")?.Close();
                timer.Start();
                form.Show();
                Field<TextBox>(form, "txtNotificationServerBaseUrl").Text = "http://127.0.0.1:8080";
                Field<TextBox>(form, "txtAdapterHttpPort").Text = "abc";
                form.Controls.OfType<Button>().Single(b => b.Text == "Сохранить").PerformClick();
                Assert.True(warned);
                Assert.NotEqual(DialogResult.OK, form.DialogResult);
            }
        }

        [Theory]
        [InlineData("AdapterHost", "", "Адрес адаптера не указан")]
        [InlineData("AdapterHost", "10.0.0.01", "Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)")]
        [InlineData("AdapterPort", 65536, "Порт адаптера должен быть от 1 до 65535")]
        [InlineData("EquipmentId", "EQ-1", "Код оборудования должен быть от 5 до 128 символов")]
        [InlineData("EquipmentId", "EQ 00001", "Код оборудования содержит недопустимые символы (разрешены только A-Z, a-z, 0-9, -, _)")]
        [InlineData("LogRetentionDays", -1, "Срок хранения логов не может быть отрицательным")]
        [InlineData("LogRetentionDays", 366, "Срок хранения логов не может превышать 365 дней (0 = без автоочистки)")]
        [InlineData("ComPort", "/dev/ttyS0", "COM-порт должен начинаться с 'COM' (например, COM3)")]
        [InlineData("BaudRate", 38400, "Скорость передачи данных должна быть одной из: 1200, 2400, 4800, 9600, 19200")]
        public void ValidatorReportsTheBrokenField(string property, object value, string error)
        {
            MindrayBC2800VetAdapterConfiguration Valid() => new MindrayBC2800VetAdapterConfiguration
                { AdapterHost = "lab-adapter.local", AdapterPort = 5067, EquipmentId = "EQ-00001", LogRetentionDays = 0, ComPort = "com3" };
            Assert.True(new MindrayBC2800VetConfigValidator(Valid()).Validate().IsValid);
            var config = Valid();
            typeof(MindrayBC2800VetAdapterConfiguration).GetProperty(property).SetValue(config, value);
            Assert.Equal(new[] { error }, new MindrayBC2800VetConfigValidator(config).Validate().Errors);
        }

        [Fact]
        public void LegacyBaseUrlBecomesAdapterHostAndPort()
        {
            File.WriteAllText(MindrayBC2800VetConfigurationManager.GetConfigFilePath(),
                "{\"BaseUrl\":\"http://127.0.0.2:5067/api\",\"EquipmentId\":\"EQ-00001\",\"NotificationServerBaseUrl\":\"http://127.0.0.2:5067/\"}");
            var config = MindrayBC2800VetConfigurationManager.LoadConfiguration();
            Assert.Equal("127.0.0.2", config.AdapterHost);
            Assert.Equal(5067, config.AdapterPort);
            Assert.Null(config.NotificationServerBaseUrl); // it named the HL7 port, so it is derived again
            config.AdapterHttpPort = 8080;
            MindrayBC2800VetConfigurationManager.SaveConfiguration(config);
            Assert.Equal(8080, MindrayBC2800VetConfigurationManager.LoadConfiguration().AdapterHttpPort);
        }
    }
}
