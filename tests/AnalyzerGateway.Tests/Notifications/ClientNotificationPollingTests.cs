using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using EasyAnalyzerGateway.ClientNotifications.Api;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using EasyAnalyzerGateway.ClientNotifications.Services;
using Xunit;

#pragma warning disable xUnit1031 // polls are waited for on purpose, see the class comment

namespace AnalyzerGateway.Tests.Notifications
{
    /// <summary>
    /// The polling service with the real repository (temp SQLite file) and the real transport
    /// against a one-answer-per-connection HTTP listener on 127.0.0.1. Polls are waited for, not
    /// awaited: the WinForms controls install a synchronization context that has no message loop here.
    /// </summary>
    [Collection("WinForms")]
    public class ClientNotificationPollingTests : IDisposable, IClientNotificationsDatabase, IClientNotificationAppConfiguration
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> _requests = new List<string>();
        private readonly List<string> _warnings = new List<string>();
        private readonly Control _owner = new Control();
        private readonly NotifyIcon _notifyIcon = new NotifyIcon();
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly ClientNotificationRepository _repository;
        private readonly ClientNotificationPollingService _service;
        private string _status = "200 OK", _body;
        private int _refreshes;

        public bool NotificationsEnabled { get; set; } = true;
        public int NotificationsPollingIntervalSeconds => 3600;

        public SQLiteConnection GetConnection()
        {
            var connection = new SQLiteConnection($"Data Source={Path.Combine(_dir, "test.db")}");
            connection.Open();
            return connection;
        }

        public ClientNotificationPollingTests()
        {
            Directory.CreateDirectory(_dir);
            using (var connection = GetConnection())
                ClientNotificationSchema.EnsureTables(connection, "test");
            _listener.Start();
            Task.Run(ServeAsync);
            _repository = new ClientNotificationRepository(this, "test");
            _service = new ClientNotificationPollingService(this,
                new ClientNotificationTransport(_http, $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/"),
                _repository, new DelegateClientNotificationLog(_warnings.Add, (m, ex, c) => _warnings.Add(m)),
                _owner, _notifyIcon, () => "2.1.3", _ => { }, () => _refreshes++);
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                using (var client = await _listener.AcceptTcpClientAsync())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    _requests.Add(await reader.ReadLineAsync());
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    var body = Encoding.UTF8.GetBytes(_body);
                    var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {_status}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                                                       $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(body, 0, body.Length);
                }
            }
        }

        [Fact]
        public void PollStoresNewNoticesOnceAndHistoryReadClearsUnread()
        {
            _body = "{\"status\":\"success\",\"version\":\"1\",\"responseDate\":\"2026-01-01\",\"message\":\"\",\"result\":[" +
                    "{\"id\":7,\"title\":\"Обновление\",\"message\":\"Доступна версия 2.2\",\"createdAt\":\"2026-01-01T10:00:00\"}," +
                    "{\"id\":\"a-8\",\"title\":\"Работы\",\"message\":\"Сервер недоступен ночью\",\"createdAt\":\"2026-01-02T10:00:00\"}," +
                    "{\"id\":9,\"title\":\"служебное\",\"message\":\"\",\"createdAt\":\"2026-01-02T10:00:00\",\"isVisual\":false}]}";

            _service.PollOnceAsync().Wait();
            Assert.Equal(2, _repository.CountPendingVisualUnread());
            Assert.Equal(1, _refreshes);
            Assert.Equal("GET /api/notifications/pending/?appVersion=2.1.3 HTTP/1.1", _requests[0]);

            _service.PollOnceAsync().Wait();
            Assert.Equal(2, _requests.Count);
            Assert.Equal(2, _repository.CountPendingVisualUnread());
            Assert.Equal(2, _repository.GetVisualHistory().Count);
            Assert.Equal(1, _refreshes);

            _repository.MarkRead();
            Assert.Equal(0, _repository.CountPendingVisualUnread());
            Assert.Empty(_warnings);
        }

        [Fact]
        public void DisabledNotificationsDoNotPoll()
        {
            NotificationsEnabled = false;
            _service.Start();
            _service.PollOnceAsync().Wait();
            Assert.Empty(_requests);
        }

        [Fact]
        public void TransportFailureGoesToTheLog()
        {
            _status = "500 Internal Server Error";
            _body = "{\"status\":\"error\",\"message\":\"база недоступна\",\"result\":null}";
            _service.PollOnceAsync().Wait();
            Assert.Contains("база недоступна", Assert.Single(_warnings));
            Assert.Equal(0, _repository.CountPendingVisualUnread());
        }

        public void Dispose()
        {
            _service.Dispose();
            _listener.Stop();
            _http.Dispose();
            _notifyIcon.Dispose();
            _owner.Dispose();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
