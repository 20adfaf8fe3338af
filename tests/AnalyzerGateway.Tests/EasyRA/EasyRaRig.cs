using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AnalyzerGateway.EasyRA.Communication;
using AnalyzerGateway.EasyRA.Configuration;
using AnalyzerGateway.EasyRA.Data;
using AnalyzerGateway.EasyRA.Parsers;
using AnalyzerGateway.EasyRA.Services;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Logging;
using Xunit;

namespace AnalyzerGateway.Tests.EasyRA
{
    /// <summary>
    /// A temp database, the serial stand-in (socat pty pair; the test plays the analyzer on its far end) and
    /// loopback listeners for the server's HTTP API and the adapter's MLLP port.
    /// </summary>
    internal sealed class EasyRaRig : IDisposable
    {
        public const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, NAK = 0x15;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "agw-easyra-" + Guid.NewGuid().ToString("N"));
        public readonly BlockingCollection<byte> FromGateway = new BlockingCollection<byte>();
        public readonly BlockingCollection<string> AdapterMessages = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Requests = new BlockingCollection<string>();
        public readonly EasyRaConfiguration Config;
        public readonly OrderRepository Orders;
        public readonly EasyRaResultBufferRepository Buffer;
        public readonly AnalysisResultRepository Results;
        public readonly ErrorLogger Logger;
        private readonly Process _socat;
        private readonly FileStream _toGateway;
        private readonly TcpListener _http = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener _adapter = new TcpListener(IPAddress.Loopback, 0);

        public EasyRaRig(string ordersJson = "[]", string notificationsJson = "[]", string adapterAck = "AA")
        {
            Directory.CreateDirectory(Dir);
            string port = Path.Combine(Dir, "COM7"), analyzer = port + "-analyzer";
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={analyzer}") { UseShellExecute = false });
            for (int i = 0; i < 50 && !(File.Exists(port) && File.Exists(analyzer)); i++) Thread.Sleep(100);
            _toGateway = new FileStream(analyzer, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            var fromGateway = new FileStream(analyzer, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            Background(() => { for (int b; (b = fromGateway.ReadByte()) >= 0;) FromGateway.Add((byte)b); });

            _http.Start();
            Background(() => Serve(_http, stream =>
            {
                var request = ReadUntil(stream, "\r\n\r\n");
                Requests.Add(request);
                var body = Encoding.UTF8.GetBytes($"{{\"status\":\"ok\",\"message\":\"\",\"result\":{(request.Contains("/api/notifications/") ? notificationsJson : ordersJson)}}}");
                var head = Encoding.ASCII.GetBytes($"HTTP/1.0 200 OK\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(head.Concat(body).ToArray(), 0, head.Length + body.Length);
            }));
            _adapter.Start();
            Background(() => Serve(_adapter, stream =>
            {
                var message = ReadUntil(stream, "\x1c\r");
                AdapterMessages.Add(message);
                var ack = Encoding.UTF8.GetBytes($"\vMSH|^~\\&|hl7hc|Adapter|EQ-00001||20250101||ACK|A1|P|2.5.1\rMSA|{adapterAck}|{message.Split('\r')[0].Split('|')[9]}\r\x1c\r");
                stream.Write(ack, 0, ack.Length);
            }));

            Config = new EasyRaConfiguration
            {
                ComPort = port, EquipmentId = "EQ-00001", TimeoutMs = 2000, AdapterHost = "127.0.0.1",
                AdapterPort = ((IPEndPoint)_adapter.LocalEndpoint).Port, ServerBaseUrl = ServerUrl
            };
            var db = new EasyRaDatabaseManager(Path.Combine(Dir, "easyra.db"));
            db.InitializeDatabase();
            Orders = new OrderRepository(db);
            Buffer = new EasyRaResultBufferRepository(db);
            Results = new AnalysisResultRepository(db);
            Logger = new ErrorLogger("EQ-00001", Path.Combine(Dir, "logs"), 90, "easyra");
        }

        public string ServerUrl => "http://127.0.0.1:" + ((IPEndPoint)_http.LocalEndpoint).Port;

        public string Log => string.Concat(Directory.GetFiles(Path.Combine(Dir, "logs")).Select(File.ReadAllText));

        public EasyRaSerialLink Link(ConcurrentQueue<string> status = null, int idleCheckMs = 60000)
        {
            var accumulator = new EasyRaResultAccumulator(Buffer, Orders);
            var link = new EasyRaSerialLink(Config, new EasyRaAstmParser(), accumulator, new RemoteAdapterClient(Config), Results, Logger, idleCheckMs);
            if (status != null) link.StatusChanged += (s, message) => status.Enqueue(message);
            link.Start();
            return link;
        }

        public void Send(params byte[] bytes)
        {
            _toGateway.Write(bytes, 0, bytes.Length);
            _toGateway.Flush();
        }

        /// <summary>Next byte from the gateway, or -1 after five seconds of silence.</summary>
        public int Next() => FromGateway.TryTake(out var b, 5000) ? b : -1;

        public static byte[] Frame(int number, string record, bool corrupt = false)
        {
            var body = Encoding.ASCII.GetBytes(number + record + "\r\x03");
            var sum = (body.Sum(x => x) + (corrupt ? 1 : 0)) % 256;
            return new[] { STX }.Concat(body).Concat(Encoding.ASCII.GetBytes(sum.ToString("X2") + "\r\n")).ToArray();
        }

        /// <summary>One result message as the analyzer sends it (one R record); returns the gateway's replies.</summary>
        public byte[] SendResult(string specimen, string test, string value, string type = "")
        {
            var records = new[] { "H|\\^&|||EasyRA|||||||P|1|20250102030405", "P|1", $"O|1|{specimen}||^^^{test}|R||||||||||{type}", $"R|1|^^^{test}^1^1|{value}||||N||F", "L|1|N" };
            Send(ENQ);
            var replies = new[] { (byte)Next() }.Concat(records.Select((r, i) => { Send(Frame(i + 1, r)); return (byte)Next(); })).ToArray();
            Send(EOT);
            return replies;
        }

        /// <summary>Takes an order download as the analyzer (ACK to ENQ and to each frame); returns its records.</summary>
        public string ReceiveOrder()
        {
            var text = new StringBuilder();
            for (int b; (b = Next()) != EOT;)
            {
                Assert.NotEqual(-1, b);
                if (b == ENQ) Send(ACK);
                if (b != STX) continue;
                var frame = new StringBuilder();
                while ((b = Next()) != '\n') frame.Append((char)b);
                var body = frame.ToString(0, frame.Length - 3);
                Assert.Equal((body.Sum(c => c) % 256).ToString("X2"), frame.ToString(frame.Length - 3, 2));
                text.Append(body.Substring(1, body.Length - 2));
                Send(ACK);
            }
            return text.ToString();
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < timeoutMs) Thread.Sleep(50);
            Assert.True(condition());
        }

        private static void Background(Action action) =>
            new Thread(() => { try { action(); } catch (Exception) { } }) { IsBackground = true }.Start();

        private static void Serve(TcpListener listener, Action<NetworkStream> answer)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Background(() => { using (client) answer(client.GetStream()); });
            }
        }

        private static string ReadUntil(Stream stream, string end)
        {
            var text = new StringBuilder();
            for (int b; !text.ToString().EndsWith(end) && (b = stream.ReadByte()) >= 0;) text.Append((char)b);
            return text.ToString();
        }

        public void Dispose()
        {
            _http.Stop();
            _adapter.Stop();
            _socat.Kill();
            _toGateway.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
