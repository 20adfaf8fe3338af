using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Clients;
using AnalyzerGateway.NX500i.Communication;
using AnalyzerGateway.NX500i.Configuration;
using AnalyzerGateway.NX500i.Core.Data;
using AnalyzerGateway.NX500i.Data;
using AnalyzerGateway.NX500i.Protocol;
using AnalyzerGateway.NX500i.Services;
using EasyAnalyzerGateway.ClientNotifications.Data;
using Xunit;

namespace AnalyzerGateway.Tests.NX500i
{
    /// <summary>
    /// The gateway joined as MainForm joins it (ServerApiClient, OrderQueueManager, Nx500iAnalyzerServer,
    /// Nx500iWorkflowService, repositories on a temp database); the test plays the server (HTTP and MLLP
    /// listeners on 127.0.0.1) and the analyzer (frames over TCP).
    /// </summary>
    public class Nx500iGatewayTests : IDisposable
    {
        private const string Orders = "{\"status\":\"success\",\"result\":[{\"uuid\":\"u-5001\",\"uritId\":\"5001\",\"nameOfAnimal\":\"Шарик\"," +
                                      "\"nameOfOwner\":\"Иванов\",\"researchRequest\":[\"GLU\",\"BUN\",\"CRE\"]}]}";
        private const string Result = "R,0,14-12-2026,9:24,5001,Sharik,,,,,,,GLU,=,5.6 mmol/L,,3.9,6.1,,,BUN,=,9.2 mmol/L,,2.5,8.9,H,";

        private static readonly string Auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("NX-TEST-1:NX-TEST-1"));

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agw-nx500i-" + Guid.NewGuid().ToString("N"));
        private readonly TcpListener _http = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener _mllp = new TcpListener(IPAddress.Loopback, 0);
        private readonly ConcurrentQueue<string> _httpRequests = new ConcurrentQueue<string>();
        private readonly BlockingCollection<string> _hl7 = new BlockingCollection<string>();
        private readonly ConcurrentQueue<string> _errorCodes = new ConcurrentQueue<string>();
        private readonly Nx500iConfiguration _config;
        private readonly Nx500iDatabaseManager _db;
        private readonly OrderRepository _orders;
        private readonly OrderQueueManager _queue;
        private readonly Nx500iWorkflowService _workflow;
        private string _httpStatus = "200 OK", _ordersBody = Orders, _notificationsBody, _ack = "AA";

        public Nx500iGatewayTests()
        {
            _http.Start();
            _mllp.Start();
            _ = ServeHttpAsync();
            _ = ServeMllpAsync();
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            _config = new Nx500iConfiguration
            {
                ServerBaseUrl = $"http://127.0.0.1:{((IPEndPoint)_http.LocalEndpoint).Port}/",
                ResultServerPort = ((IPEndPoint)_mllp.LocalEndpoint).Port,
                Nx500iListenPort = ((IPEndPoint)freePort.LocalEndpoint).Port,
                EquipmentId = "NX-TEST-1",
                TimeoutMs = 5000,
                DatabasePath = Path.Combine(_dir, "nx500i.db")
            };
            freePort.Stop();

            _db = new Nx500iDatabaseManager(_config.DatabasePath);
            _db.InitializeDatabase();
            _orders = new OrderRepository(_db);
            _queue = new OrderQueueManager(_orders);
            var client = new ServerApiClient(_config);
            // as MainForm's fetchNewOrders: poll the server, queue new orders, answer with the queue's new orders
            var server = new Nx500iAnalyzerServer(_config, async () =>
            {
                await _workflow.RequestOrdersAsync();
                return _queue.GetNewOrders();
            });
            _workflow = new Nx500iWorkflowService(_config, client, server, _queue,
                new Nx500iResultRepository(new AnalysisResultRepository(_db), _db));
            _workflow.ErrorOccurredWithContext += (s, e) => _errorCodes.Enqueue(e.Context.ErrorCode + " " + e.Exception.Message);
            _workflow.Start();
            // the start poll stores the server's order; analyzer queries come after it
            System.Threading.SpinWait.SpinUntil(() => _queue.ContainsOrder(5001), 10000);
        }

        public void Dispose()
        {
            _workflow.Dispose();
            _http.Stop();
            _mllp.Stop();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void StopClosesTheAnalyzerPortAndStartOpensItAgain()
        {
            using (new TcpClient("127.0.0.1", _config.Nx500iListenPort)) { }
            _workflow.Stop();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", _config.Nx500iListenPort));
            _workflow.Start();
            using (new TcpClient("127.0.0.1", _config.Nx500iListenPort)) { }
        }

        [Fact]
        public async Task PollStoresTheOrderAndIndexQueryPollsAgainAndListsIt()
        {
            var polls = _httpRequests.Count;
            using (var analyzer = new Analyzer(_config.Nx500iListenPort))
                Assert.Equal("I,1 ,5001         ,5001         ,Sharik       ,0 ,9,999", analyzer.Ask("I,             ,20"));
            Assert.Equal("GET /api/research/pending/ HTTP/1.1|" + Auth, _httpRequests.Skip(polls).First());
            var stored = await _orders.GetOrderByUritIdAsync(5001);
            Assert.Equal(("u-5001", "new"), (stored.Uuid, stored.Status));
            Assert.Equal(new[] { "GLU", "BUN", "CRE" }, stored.ResearchRequest);
        }

        [Fact]
        public async Task SampleQueryListsTheOrderTestsAndMarksItAnalyzing()
        {
            using (var analyzer = new Analyzer(_config.Nx500iListenPort))
                Assert.Equal("W,5001         ,5001         ,Sharik       ,3 ,GLU     ,BUN     ,CRE     ",
                    analyzer.Ask("W,5001         ,5001         ,Sharik       "));
            Assert.True(await Eventually(async () => (await _orders.GetOrderByUritIdAsync(5001))?.Status == "analyzing"));
        }

        [Theory]
        [InlineData("AA", "sent to server", 1)]
        [InlineData("AE", "results received", 0)]
        public async Task ResultIsSavedSentAsOruAndTheOrderClosedOnlyOnAccept(string ack, string orderStatus, int acked)
        {
            _ack = ack;
            await _workflow.RequestOrdersAsync();
            using (var analyzer = new Analyzer(_config.Nx500iListenPort))
                analyzer.Send(Result);

            Assert.True(_hl7.TryTake(out var hl7, 10000));
            Assert.Contains("|ORU^R01|5001_20261214092400|", hl7);
            Assert.Contains("\rOBX|1|NM|GLU^mmol/L||5.6|mmol/L|3.9-6.1||||F\rOBX|2|NM|BUN^mmol/L||9.2|mmol/L|2.5-8.9|H|||F\r", hl7);
            Assert.True(await Eventually(async () => (await _orders.GetOrderByUritIdAsync(5001)).Status == orderStatus));
            Assert.Equal(acked, (await _queue.GetStatisticsAsync()).Acked);
            Assert.True(await Eventually(() => Task.FromResult(_errorCodes.Any(c => c.StartsWith("BWSErr002")) == (acked == 0))));

            var results = new AnalysisResultRepository(_db);
            var saved = Assert.Single(await results.GetAnalysisResultsAsync(1, 10));
            Assert.Equal("5001", saved.SpecimenId);
            Assert.Equal(new[] { "GLU=5.6", "BUN=9.2" }, (await results.GetAnalysisResultItemsAsync(saved.Id)).Select(i => i.AnalyteCode + "=" + i.AnalyteValue));
        }

        [Fact]
        public async Task NoticesComeThroughTheServerClientIntoTheProgramDatabase()
        {
            _notificationsBody = "{\"status\":\"success\",\"result\":[{\"id\":\"n-1\",\"title\":\"Обновление\",\"message\":\"Вышла версия 1.1\"}]}";
            List<ClientNotification> notices;
            using (var client = new ServerApiClient(_config))
                notices = await client.CreateNotificationTransport().GetPendingAsync("1.0.4");

            var notice = Assert.Single(notices);
            Assert.Contains(_httpRequests, r => r.StartsWith("GET /api/notifications/pending/?appVersion=1.0.4 ") && r.EndsWith(Auth));
            var repository = new ClientNotificationRepository(_db, "nx500i");
            Assert.True(repository.AddIfNew(notice));
            Assert.Equal(1, repository.CountPendingVisualUnread());
        }

        [Fact]
        public async Task ServerRefusalIsReportedWithItsMessage()
        {
            (_httpStatus, _ordersBody) = ("401 Unauthorized", "{\"status\":\"error\",\"message\":\"Неверные учётные данные\"}");
            var response = await _workflow.RequestOrdersAsync();
            Assert.Equal((false, 401, "Неверные учётные данные"), (response.IsSuccess, response.StatusCode, response.Message));
        }

        [Fact]
        public void UnknownCommandIsReportedAndSampleWithoutOrderGetsEmptyReply()
        {
            using (var analyzer = new Analyzer(_config.Nx500iListenPort))
            {
                analyzer.Send("X,1");
                Assert.Equal("W,9999         ,9999         ,NOBODY       ,0 ", analyzer.Ask("W,9999         ,9999         ,NOBODY       "));
            }
            Assert.Contains("BASErr001 Unsupported Fujifilm command: X", _errorCodes);
        }

        [Fact]
        public async Task ResultThatDoesNotParseIsSavedRaw()
        {
            using (var analyzer = new Analyzer(_config.Nx500iListenPort))
                analyzer.Send("R,0,bad");

            var results = new AnalysisResultRepository(_db);
            Assert.True(await Eventually(async () => await results.GetTotalCountAsync() == 1));
            var saved = (await results.GetAnalysisResultsAsync(1, 1))[0];
            Assert.StartsWith("PARSE_ERROR_", saved.SpecimenId);
            Assert.Contains("\u0002R,0,bad\u0003", saved.RawData);
            Assert.Contains(_errorCodes, c => c.StartsWith("BHPErr001"));
            Assert.Empty(_hl7);
        }

        private static async Task<bool> Eventually(Func<Task<bool>> condition)
        {
            for (var i = 0; i < 200 && !await condition(); i++)
                await Task.Delay(50);
            return await condition();
        }

        private async Task ServeHttpAsync()
        {
            while (true)
            {
                using (var client = await _http.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = await reader.ReadLineAsync();
                    for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                        if (line.StartsWith("Authorization:"))
                            request += "|" + line.Substring(14).Trim();
                    _httpRequests.Enqueue(request);
                    var body = Encoding.UTF8.GetBytes(request.Contains("/api/notifications/") ? _notificationsBody : _ordersBody);
                    var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {_httpStatus}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                                                       $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(body, 0, body.Length);
                }
            }
        }

        private async Task ServeMllpAsync()
        {
            while (true)
            {
                using (var client = await _mllp.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                {
                    var message = new MemoryStream();
                    var buffer = new byte[4096];
                    while (Array.IndexOf(message.ToArray(), (byte)0x1C) < 0)
                    {
                        var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0) break;
                        message.Write(buffer, 0, read);
                    }
                    _hl7.Add(Encoding.UTF8.GetString(message.ToArray()));
                    var ack = Encoding.UTF8.GetBytes($"\u000bMSH|^~\\&|hl7hc|Adapter|||20261214||ACK|1|P|2.5.1\rMSA|{_ack}|1\r\u001c\r");
                    await stream.WriteAsync(ack, 0, ack.Length);
                }
            }
        }

        /// <summary>The analyzer's side of the link: frames written and read with the program's own frame writer and reader.</summary>
        private sealed class Analyzer : IDisposable
        {
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;
            private readonly Nx500iFrameReader _reader = new Nx500iFrameReader();

            public Analyzer(int port)
            {
                _client = new TcpClient("127.0.0.1", port);
                _stream = _client.GetStream();
                _stream.ReadTimeout = 10000;
            }

            public void Send(string payload)
            {
                var frame = Nx500iFrameWriter.BuildFrame(payload);
                _stream.Write(frame, 0, frame.Length);
            }

            public string Ask(string payload)
            {
                Send(payload);
                var buffer = new byte[4096];
                while (true)
                {
                    var read = _stream.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                        throw new IOException("connection closed");
                    var frame = _reader.Push(buffer.Take(read).ToArray()).FirstOrDefault();
                    if (frame != null)
                        return frame.Payload;
                }
            }

            public void Dispose()
            {
                _client.Dispose();
            }
        }
    }
}
