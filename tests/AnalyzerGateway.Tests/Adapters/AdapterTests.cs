using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Communication;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Models;
using Xunit;

namespace AnalyzerGateway.Tests.Adapters
{
    public class AdapterTests
    {
        private static AdapterConfiguration Config(int port) =>
            new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = port, EquipmentId = "EQ-00001", TimeoutMs = 5000 };

        /// <summary>Reads one MLLP frame and answers "MSA|code|MSH-10|text"; returns what it got.</summary>
        private static string AnswerOne(TcpListener listener, string code)
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var received = new StringBuilder();
                while (!received.ToString().EndsWith("\x1c\r"))
                    received.Append((char)stream.ReadByte());
                var controlId = received.ToString().Split('\r')[0].Split('|')[9];
                var ack = Encoding.UTF8.GetBytes($"\vMSH|^~\\&|hl7hc|Adapter|EQ-00001||20250101||ACK|A1|P|2.5.1\rMSA|{code}|{controlId}|{(code == "AA" ? "" : "Bad")}\r\x1c\r");
                stream.Write(ack, 0, ack.Length);
                return received.ToString();
            }
        }

        [Theory]
        [InlineData("AA", true)]
        [InlineData("AE", false)]
        [InlineData(null, false)] // nothing listening
        public async Task SendResultAsyncTurnsTheAdapterAckIntoASendResult(string? ackCode, bool success)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var adapter = ackCode == null ? null : Task.Run(() => AnswerOne(listener, ackCode));
            if (adapter == null) listener.Stop();
            var result = new AnalysisResult { SpecimenId = "S1", AnalysisDateTime = new DateTime(2025, 1, 2, 3, 4, 5) };
            result.Results["WBC"] = "5.1";

            using (var client = new RemoteAdapterClient(Config(port)))
            {
                var sent = await client.SendResultAsync(result);
                listener.Stop();
                Assert.Equal(success, sent.Success);
                Assert.False(string.IsNullOrEmpty(sent.Message));
                Assert.Equal(ackCode ?? "Unknown", sent.Status.ToString());
                if (adapter == null) return;
                Assert.Equal("S1_20250102030405", sent.AckControlId);
                var message = await adapter;
                Assert.StartsWith("\vMSH|^~\\&|EQ-00001|", message);
                Assert.Contains("\rOBX|1|NM|WBC||5.1|", message);
            }
        }

        [Theory]
        [InlineData("\vMSH|^~\\&|A|B\rMSA|AA|C1\r\x1c\r", AckStatus.AA, true, "C1")]
        [InlineData("MSH|^~\\&|A|B\nMSA|AR|C2|Rejected", AckStatus.AR, false, "C2")]
        [InlineData("no ack", AckStatus.Unknown, false, null)]
        public void ParseAckResponseReadsMsa(string ack, AckStatus status, bool success, string? controlId)
        {
            var parsed = RemoteAdapterClient.ParseAckResponse(ack);
            Assert.Equal(status, parsed.Status);
            Assert.Equal(success, parsed.Success);
            Assert.Equal(controlId, parsed.AckControlId);
            Assert.Equal(ack, parsed.RawAck);
            if (status == AckStatus.AR) Assert.Equal("Rejected", parsed.Message);
        }

        [Fact]
        public void AdapterMonitorReportsWhenTheAdapterGoesAway()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var changes = new BlockingCollection<bool>();
            var logs = Path.Combine(Path.GetTempPath(), "agw-monitor-" + Guid.NewGuid().ToString("N"));
            using (var monitor = new AdapterMonitor(Config(((IPEndPoint)listener.LocalEndpoint).Port), new ErrorLogger("EQ-00001", logs)))
            {
                monitor.StatusChanged += (sender, online) => changes.Add(online);
                monitor.CheckAvailability();
                Assert.True(changes.TryTake(out var first, 10000) && first);
                listener.Stop();
                monitor.CheckAvailability();
                Assert.True(changes.TryTake(out var second, 10000));
                Assert.False(second);
                Assert.False(monitor.IsOnline);
            }
            Directory.Delete(logs, true);
        }

        [Fact]
        public async Task SerialPortManagerExchangesBytesOverThePtyStandIn()
        {
            // stubs/serial: a socat pty pair; Mono opens it with the modem-line preload (LD_PRELOAD, see README)
            var dir = Path.Combine(Path.GetTempPath(), "agw-serial-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string port = Path.Combine(dir, "COM7"), analyzer = port + "-analyzer";
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={analyzer}") { UseShellExecute = false });
            try
            {
                for (int i = 0; i < 50 && !(File.Exists(port) && File.Exists(analyzer)); i++) System.Threading.Thread.Sleep(100);
                var received = new BlockingCollection<byte>();
                using (var manager = new SerialPortManager())
                using (var line = new FileStream(analyzer, FileMode.Open, FileAccess.ReadWrite))
                {
                    manager.DataReceived += (sender, data) => Array.ForEach(data, received.Add);
                    manager.Start(port, 19200, 7, StopBits.One, Parity.None, openWithBit9Workaround: true);
                    manager.SetDtrRts(dtrEnable: true, rtsEnable: true);
                    Assert.True(manager.IsOpen);

                    line.Write(new byte[] { 0x02, 0x41, 0x03 }, 0, 3);
                    line.Flush();
                    var got = Enumerable.Range(0, 3).Select(_ => received.TryTake(out var b, 5000) ? b : -1).ToArray();
                    Assert.Equal(new[] { 0x02, 0x41, 0x03 }, got);

                    manager.SendData(new byte[] { 0x06 });
                    var answer = new byte[1];
                    var read = Task.Run(() => line.Read(answer, 0, 1));
                    Assert.Same(read, await Task.WhenAny(read, Task.Delay(5000)));
                    Assert.Equal(0x06, answer[0]);
                }
                Assert.Contains("TX 06", File.ReadAllText(Path.Combine("logs", $"easy_log_{DateTime.Now:yyyyMMdd}.txt")));
            }
            finally
            {
                socat.Kill();
                Directory.Delete(dir, true);
            }
        }
    }
}
