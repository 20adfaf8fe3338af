using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.C10.Clients;
using AnalyzerGateway.C10.Communication;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Data;
using AnalyzerGateway.C10.Services;
using Xunit;
using AnalysisResultRepository = AnalyzerGateway.C10.Core.Data.AnalysisResultRepository;

namespace AnalyzerGateway.Tests.C10
{
    /// <summary>
    /// Peers of the C10 gateway in the tests (server HTTP/MLLP, analyzer) on 127.0.0.2 and ephemeral ports,
    /// and the gateway itself as MainForm joins it, on a temp database.
    /// </summary>
    internal sealed class C10Gateway : IDisposable
    {
        public const string EquipmentId = "C10-TEST-1";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "agw-c10-" + Guid.NewGuid().ToString("N"));
        public readonly C10Configuration Config;
        public readonly OrderRepository Orders;
        public readonly AnalysisResultRepository Results;
        public readonly C10DatabaseManager Database;
        public readonly OrderQueueManager Queue;
        public readonly C10WorkflowService Workflow;

        public C10Gateway(int serverPort = 1, int analyzerPort = 0, int timeoutMs = 5000)
        {
            Config = new C10Configuration
            {
                ServerBaseUrl = $"http://127.0.0.2:{serverPort}", AdapterHost = "127.0.0.2", EquipmentId = EquipmentId,
                AnalyzerHost = "127.0.0.2", AnalyzerPort = analyzerPort == 0 ? FreePort() : analyzerPort,
                PollingIntervalSeconds = 300, TimeoutMs = timeoutMs, AnalyzerReadTimeoutMs = timeoutMs
            };
            Database = new C10DatabaseManager(Path.Combine(Dir, "c10.db"));
            Database.InitializeDatabase();
            Orders = new OrderRepository(Database);
            Results = new AnalysisResultRepository(Database);
            Queue = new OrderQueueManager(Orders);
            Workflow = new C10WorkflowService(Config, new ServerApiClient(Config), new C10AnalyzerClient(Config),
                new C10AnalyzerServer(Config), Queue, new C10ResultRepository(Results, Database));
        }

        public void Dispose()
        {
            Workflow.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        /// <summary>A port free on all addresses (the gateway's result listener binds IPAddress.Any).</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Mllp(string hl7) => "\v" + hl7 + "\x1c\r";

        public static string Http(int status, string json) =>
            $"HTTP/1.1 {status} Status\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {Encoding.UTF8.GetByteCount(json)}\r\nConnection: close\r\n\r\n{json}";

        /// <summary>Sends one MLLP message (or the bare message) to host:port and returns the answer frame.</summary>
        public static async Task<string> Exchange(int port, string hl7, bool mllp = true)
        {
            using (var client = new TcpClient())
            {
                await client.ConnectAsync("127.0.0.2", port);
                var stream = client.GetStream();
                var bytes = Encoding.UTF8.GetBytes(mllp ? Mllp(hl7) : hl7);
                await stream.WriteAsync(bytes, 0, bytes.Length);
                return await ReadUntil(stream, "\x1c\r");
            }
        }

        public static async Task<string> ReadUntil(NetworkStream stream, string end)
        {
            var received = new MemoryStream();
            var buffer = new byte[4096];
            int n;
            while (!Encoding.UTF8.GetString(received.ToArray()).Contains(end) && (n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                received.Write(buffer, 0, n);
            return Encoding.UTF8.GetString(received.ToArray());
        }

        public static T Within<T>(Task<T> task)
        {
            Assert.True(task.Wait(10000), "timed out");
            return task.Result;
        }

        /// <summary>Waits (pumping the form's messages) until the condition holds; fails after 10 s.</summary>
        public static void WaitUntil(Func<bool> condition, bool pump = false)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "condition not reached in 10 s");
                if (pump)
                    Application.DoEvents();
                (SynchronizationContext.Current as UiQueue)?.Run();
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// A peer of the gateway in a test (server or analyzer) listening on 127.0.0.2, ephemeral port.
    /// </summary>
    internal sealed class Peer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);

        public Peer() => _listener.Start();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose() => _listener.Stop();

        /// <summary>Accepts one connection, reads up to <paramref name="end"/>, answers reply(received) (a '\f' in it sends
        /// the rest as a later TCP segment; null holds the line until the peer gives up) and returns what it received.</summary>
        public async Task<string> ServeOnce(string end, Func<string, string?> reply)
        {
            while (true)
            using (var client = await _listener.AcceptTcpClientAsync())
            using (var stream = client.GetStream())
            {
                var received = await C10Gateway.ReadUntil(stream, end);
                if (received == "")
                    continue; // a probe that connects and closes carries no message
                var answer = reply(received);
                var parts = (answer ?? "").Split('\f');
                for (var i = 0; i < parts.Length; i++)
                {
                    if (i > 0)
                        await Task.Delay(200);
                    var bytes = Encoding.UTF8.GetBytes(parts[i]);
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }
                if (answer == null)
                    await C10Gateway.ReadUntil(stream, "\0");
                return received;
            }
        }

        /// <summary>Serves every connection as <see cref="ServeOnce"/> does, until the listener stops.</summary>
        public void ServeAll(string end, Func<string, string?> reply) =>
            Task.Run(async () => { while (true) await ServeOnce(end, reply); });
    }
}
