using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.NX500i;
using AnalyzerGateway.NX500i.Configuration;
using AnalyzerGateway.NX500i.Protocol;
using AnalyzerGateway.Tests.C10;
using Xunit;
using static AnalyzerGateway.Tests.C10.C10Gateway;

namespace AnalyzerGateway.Tests.NX500i
{
    /// <summary>
    /// The gateway as MainForm builds and starts it from nx500i_config.json (temp database); the test plays the server
    /// (HTTP and MLLP peers on 127.0.0.2) and the analyzer (frames to the port the form listens on, sent off the test
    /// thread while it pumps the form's messages: the workflow's events wait for the form).
    /// </summary>
    [Collection("WinForms")]
    public class Nx500iGatewayTests : IDisposable
    {
        private const string Order = "[{\"uuid\":\"u-5001\",\"uritId\":\"5001\",\"nameOfAnimal\":\"Шарик\",\"researchRequest\":[\"GLU\",\"BUN\",\"CRE\"]}]";
        private const string Result = "R,0,14-12-2026,9:24,5001,Sharik,,,,,,,GLU,=,5.6 mmol/L,,3.9,6.1,,,BUN,=,9.2 mmol/L,,2.5,8.9,H,";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agw-nx500i-" + Guid.NewGuid().ToString("N"));
        private readonly Peer _http = new Peer(), _mllp = new Peer();
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>(), _hl7 = new ConcurrentQueue<string>();
        private readonly Nx500iConfiguration _config;
        private MainForm _form;
        private string _orders = Http(200, Envelope(Order)), _notices = Http(200, Envelope("[]")), _ack = "AA";

        public Nx500iGatewayTests()
        {
            _http.ServeAll("\r\n\r\n", request =>
            {
                var answer = request.Contains("/api/notifications/") ? _notices : _orders;
                _requests.Enqueue(request);
                return answer;
            });
            _mllp.ServeAll("\x1c\r", hl7 =>
            {
                _hl7.Enqueue(hl7);
                return Mllp($"MSH|^~\\&|hl7hc|Adapter|||20261214||ACK|1|P|2.5.1\rMSA|{_ack}|1\r");
            });
            _config = new Nx500iConfiguration
            {
                ServerBaseUrl = "http://127.0.0.2:" + _http.Port, ResultServerPort = _mllp.Port, Nx500iListenPort = FreePort(),
                NotificationsPollingIntervalSeconds = 3600, EquipmentId = "NX-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                TimeoutMs = 5000, DatabasePath = Path.Combine(_dir, "nx500i.db")
            };
        }

        public void Dispose()
        {
            if (_form != null)
            {
                // as the tray's "Выход": the form stops the workflow and releases the tray icon and database
                typeof(MainForm).GetField("_isClosing", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_form, true);
                _form.Close();
            }
            Nx500iConfigurationManager.DeleteConfiguration();
            _http.Dispose();
            _mllp.Dispose();
            File.Delete(ErrorLogPath);
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact] // the form starts the gateway on load (listener, start poll); Stop closes the analyzer port, Start opens it again
        public void FormStartsItselfStopClosesTheAnalyzerPortAndStartOpensIt()
        {
            Start();
            WaitUntil(() => Log.Contains("Добавлено задание: u-5001"), pump: true);
            Assert.Contains("Рабочий процесс запущен автоматически", Log);
            ConnectAnalyzer();
            Button("Остановить").PerformClick();
            Assert.Equal("Анализатор: Неизвестно", AnalyzerLabel);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", _config.Nx500iListenPort));
            Button("Запустить").PerformClick();
            ConnectAnalyzer();
        }

        [Fact] // a close by Windows shutdown is not cancelled and the gateway stops (a close by the user only hides)
        public void WindowsShutdownClosesTheFormAndStopsTheGateway()
        {
            Start();
            var closing = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { closing });
            Assert.False(closing.Cancel);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", _config.Nx500iListenPort));
        }

        [Fact] // an order the server lists after the start poll is fetched on the I query, stored, queued and listed
        public void IndexQueryPollsTheServerAndListsTheNewOrderInLatinLetters()
        {
            _orders = Http(200, Envelope("[]"));
            Start();
            WaitUntil(() => _requests.Any(r => r.StartsWith("GET /api/research/pending/ ")), pump: true);
            _orders = Http(200, Envelope(Order));

            Assert.Equal("I,1 ,5001         ,5001         ,Sharik       ,0 ,9,999", Analyzer("I,             ,20")[0]);
            Assert.Equal(2, _requests.Count(r => r.StartsWith("GET /api/research/pending/ ") && r.Contains(Auth)));
            Assert.Equal("u-5001 new GLU,BUN,CRE", Sql("SELECT uuid || ' ' || status || ' ' || (SELECT group_concat(test_code) FROM nx500i_order_tests) FROM nx500i_orders"));
        }

        [Fact] // the W query gets the order's tests and the order turns "analyzing"
        public void SampleQueryListsTheOrderTestsAndMarksItAnalyzing()
        {
            Start();
            WaitUntil(() => Log.Contains("Добавлено задание: u-5001"), pump: true);
            Assert.Equal("W,5001         ,5001         ,Sharik       ,3 ,GLU     ,BUN     ,CRE     ",
                Analyzer("W,5001         ,5001         ,Sharik       ")[0]);
            WaitUntil(() => Sql("SELECT status FROM nx500i_orders") == "analyzing", pump: true);
        }

        [Theory] // R frame -> ORU^R01 to the result port -> saved with its items and MSH-10 -> order closed only on AA
        [InlineData("AA", "sent to server", "Результаты отправлены: uritId=5001")]
        [InlineData("AE", "results received", "ОШИБКА: ACK статус: AE")]
        public void ResultGoesToTheServerAsOruIsSavedAndClosesTheOrderOnlyOnAccept(string ack, string status, string logLine)
        {
            _ack = ack;
            Start();
            WaitUntil(() => Log.Contains("Добавлено задание: u-5001"), pump: true);
            Analyzer(Result);
            WaitUntil(() => Log.Contains(logLine) && Sql("SELECT status FROM nx500i_orders") == status, pump: true);

            var oru = Assert.Single(_hl7);
            Assert.Contains("|ORU^R01|5001_20261214092400|", oru);
            Assert.Contains("\rOBX|1|NM|GLU^mmol/L||5.6|mmol/L|3.9-6.1||||F\rOBX|2|NM|BUN^mmol/L||9.2|mmol/L|2.5-8.9|H|||F\r", oru);
            Assert.Equal("5001 GLU=5.6,BUN=9.2", Sql("SELECT specimen_id || ' ' || (SELECT group_concat(analyte_code || '=' || analyte_value) FROM analysis_result_items) FROM analysis_results"));
            Assert.Equal(oru.Split('|')[9], Sql("SELECT message_control_id FROM nx500i_result_metadata"));
        }

        [Fact] // a notice shows on the button until the history is read; polled again it is not stored twice
        public void NoticeShowsOnTheButtonUntilTheHistoryIsReadAndIsStoredOnce()
        {
            const string notices = "{\"id\":\"n-1\",\"title\":\"Обновление\",\"message\":\"Вышла версия 1.1\"},{\"id\":9,\"title\":\"служебное\",\"isVisual\":false}";
            _notices = Http(200, Envelope("[" + notices + "]"));
            Start();
            WaitUntil(() => Button("Уведомления").Text == "Уведомления (1)", pump: true);
            var version = typeof(MainForm).Assembly.GetName().Version.ToString(3);
            Assert.Contains(_requests, r => r.StartsWith($"GET /api/notifications/pending/?appVersion={version} ") && r.Contains(Auth));

            string history = null;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Уведомления");
                    history = dialog?.Controls[0].Text;
                    dialog?.Close();
                };
                timer.Start();
                Button("Уведомления").PerformClick();
            }
            Assert.Equal("●   Обновление\r\nВышла версия 1.1", history);
            Assert.Equal("Уведомления", Button("Уведомления").Text);

            _notices = Http(200, Envelope("[{\"id\":\"n-2\",\"title\":\"Работы\",\"message\":\"Сервер недоступен ночью\"}," + notices + "]"));
            Button("Остановить").PerformClick();
            Button("Запустить").PerformClick(); // polls the notices again at once
            WaitUntil(() => Button("Уведомления").Text != "Уведомления", pump: true);
            Assert.Equal("Уведомления (1)", Button("Уведомления").Text);
            Assert.Contains("[Уведомления] новых уведомлений: 1", Log);
        }

        [Fact] // a notice server that fails is written to the error log
        public void NoticeServerFailureGoesToTheErrorLog()
        {
            _notices = Http(500, "{\"status\":\"error\",\"message\":\"база недоступна\",\"result\":null}");
            Start();
            WaitUntil(() => ErrorLog.Contains("[WARNING] [Уведомления] не удалось получить уведомления с сервера: HTTP 500: база недоступна"), pump: true);
        }

        [Fact] // a refusal of the server: the I query gets an empty worklist and the failed fetch is shown
        public void ServerRefusalGivesAnEmptyWorklistAndIsShown()
        {
            _orders = Http(401, "{\"status\":\"error\",\"message\":\"Неверные учётные данные\"}");
            Start();
            Assert.Equal("I,0 ,             ", Analyzer("I,             ,20")[0]);
            WaitUntil(() => Log.Contains("Сбой при получении заданий с сервера (127.0.0.2): Неверные учётные данные"), pump: true);
        }

        [Fact] // an unknown command is logged (BASErr001); a W query for a sample without order gets the empty reply
        public void UnknownCommandIsLoggedAndSampleWithoutOrderGetsEmptyReply()
        {
            Start();
            Assert.Equal("W,9999         ,9999         ,NOBODY       ,0 ", Analyzer("X,1", "W,9999         ,9999         ,NOBODY       ")[1]);
            WaitUntil(() => ErrorLog.Contains("[BASErr001] Ошибка: Unsupported Fujifilm command: X"), pump: true);
        }

        [Fact] // a second analyzer connection is answered on its own while the first has sent half a frame
        public void PartialFrameOfOneConnectionDoesNotMixIntoAnother()
        {
            Start();
            using (var first = new TcpClient("127.0.0.1", _config.Nx500iListenPort))
            {
                first.GetStream().Write(new byte[] { 0x02, (byte)'I', (byte)',', (byte)'1' }, 0, 4);
                WaitUntil(() => Log.Contains("Получено (4 байт)"), pump: true);
                Assert.Equal("W,9999         ,9999         ,NOBODY       ,0 ", Analyzer("W,9999         ,9999         ,NOBODY       ")[0]);
            }
        }

        [Fact] // a frame's BCC (here 02, as STX) comes in the next chunk, before the next frame: that frame is answered
        public void BccInTheNextChunkIsTakenAsTheFrameBcc()
        {
            Start();
            var frame = Nx500iFrameWriter.BuildFrame("SR"); // S (test start) is only logged; BCC 'R' ^ 'S' ^ ETX = 02
            using (var client = new TcpClient("127.0.0.1", _config.Nx500iListenPort))
            {
                client.GetStream().Write(frame, 0, frame.Length - 1);
                WaitUntil(() => Log.Contains("Получено (4 байт)"), pump: true);
                var next = new[] { frame[frame.Length - 1] }.Concat(Nx500iFrameWriter.BuildFrame("I,             ,20")).ToArray();
                client.GetStream().Write(next, 0, next.Length);
                WaitUntil(() => Log.Contains("Отправлено I") || Log.Contains("Unsupported"), pump: true);
                Assert.Contains("Отправлено I", Log);
            }
        }

        [Fact] // a result frame that does not parse is saved raw and logged (BHPErr001); nothing goes to the server
        public void ResultThatDoesNotParseIsSavedRaw()
        {
            Start();
            Analyzer("R,0,bad");
            WaitUntil(() => Sql("SELECT raw_data FROM analysis_results WHERE specimen_id LIKE 'PARSE_ERROR_%'")?.Contains("\u0002R,0,bad\u0003") == true, pump: true);
            Assert.Contains("[BHPErr001]", ErrorLog);
            Assert.Empty(_hl7);
        }

        [Fact] // a configuration file that cannot be loaded is reported and Program.Main runs no main form
        public void UnloadableConfigurationIsReportedAndNoFormRuns()
        {
            File.WriteAllText(Nx500iConfigurationManager.GetConfigFilePath(), "");
            string shown = null;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.EndsWith("Ошибка"));
                    shown ??= box?.Text;
                    box?.Close();
                };
                timer.Start();
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            }
            Application.DoEvents(); // takes the quit that Application.Exit posted
            Assert.Equal("Fujifilm DRI-CHEM NX500i - Ошибка", shown);
            Assert.Empty(Application.OpenForms.OfType<MainForm>());
        }

        private string Auth => "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_config.EquipmentId + ":" + _config.EquipmentId));

        private string Log => _form.Controls.OfType<TextBox>().Single().Text;

        private string AnalyzerLabel => _form.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Анализатор")).Text;

        private string ErrorLogPath => Path.Combine("logs", $"pridetra_{_config.EquipmentId}_{DateTime.Now:yyyyMMdd}.log");

        private string ErrorLog => File.Exists(ErrorLogPath) ? File.ReadAllText(ErrorLogPath) : "";

        private static string Envelope(string result) => "{\"status\":\"success\",\"message\":\"\",\"result\":" + result + "}";

        private void Start()
        {
            Nx500iConfigurationManager.SaveConfiguration(_config);
            _form = new MainForm();
            _form.Show();
        }

        private Button Button(string text) => _form.Controls.OfType<Button>().First(b => b.Text.StartsWith(text));

        private void ConnectAnalyzer()
        {
            using (new TcpClient("127.0.0.1", _config.Nx500iListenPort))
                WaitUntil(() => AnalyzerLabel == "Анализатор: Подключено", pump: true);
        }

        private string Sql(string query)
        {
            using (var connection = new SQLiteConnection("Data Source=" + _config.DatabasePath))
            using (var command = new SQLiteCommand(query, connection.OpenAndReturn()))
                return command.ExecuteScalar()?.ToString();
        }

        /// <summary>One analyzer connection: each payload goes as a frame (the program's frame writer); I and W get the
        /// reply frame's payload (its frame reader).</summary>
        private string[] Analyzer(params string[] payloads)
        {
            var exchange = Task.Run(() =>
            {
                using (var client = new TcpClient("127.0.0.1", _config.Nx500iListenPort))
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    var reader = new Nx500iFrameReader();
                    return payloads.Select(payload =>
                    {
                        var frame = Nx500iFrameWriter.BuildFrame(payload);
                        stream.Write(frame, 0, frame.Length);
                        var buffer = new byte[4096];
                        Nx500iFrame reply = null;
                        while (payload[0] is 'I' or 'W' && reply == null)
                        {
                            var read = stream.Read(buffer, 0, buffer.Length);
                            if (read == 0)
                                throw new IOException("connection closed");
                            reply = reader.Push(buffer.Take(read).ToArray()).FirstOrDefault();
                        }
                        return reply?.Payload;
                    }).ToArray();
                }
            });
            WaitUntil(() => exchange.IsCompleted, pump: true);
            return exchange.Result;
        }
    }
}
