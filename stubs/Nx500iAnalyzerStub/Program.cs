// Stand-in for the Fujifilm DRI-CHEM NX500i analyzer (a TCP client of the gateway). Not part of the product.
// It asks for the worklist (I), then for the tests of one listed sample (W), measures them and sends the
// results (R); each frame is STX payload ETX BCC (XOR of the bytes after STX up to and including ETX).
// Start: mono Nx500iAnalyzerStub.exe <host> <port> [sampleNo]
using System;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Nx500iAnalyzerStub
{
    public static class Program
    {
        private const byte STX = 0x02, ETX = 0x03;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Nx500iAnalyzerStub.exe <host> <port> [sampleNo]");
                return 2;
            }
            using (var client = new TcpClient(args[0], int.Parse(args[1])))
            using (var stream = client.GetStream())
            {
                stream.ReadTimeout = 30000;

                // I: index request from the start of the list, up to 20 samples
                var index = Exchange(stream, "I," + "".PadRight(13) + ",20").Split(',');
                // reply: I, count, then per sample 6 fields (sampleNo, patientId, name, species, sex, age), ETB between samples
                var blocks = index.Skip(2).Where(f => f != "\u0017").ToArray();
                var samples = Enumerable.Range(0, blocks.Length / 6).Select(i => (No: blocks[i * 6].Trim(), Name: blocks[i * 6 + 2].Trim())).ToList();
                Console.WriteLine("listed samples: " + string.Join(", ", samples.Select(s => $"{s.No} ({s.Name})")));
                var sample = args.Length > 2 ? args[2] : samples.Select(s => s.No).FirstOrDefault();
                if (string.IsNullOrEmpty(sample))
                {
                    Console.WriteLine("no sample to measure");
                    return 1;
                }
                var name = samples.FirstOrDefault(s => s.No == sample).Name ?? "";

                // W: sample information request; reply: W, sampleNo, patientId, name, count, test codes
                var info = Exchange(stream, $"W,{sample.PadRight(13)},{sample.PadRight(13)},{name.PadRight(13)}").Split(',');
                var tests = info.Skip(5).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
                Console.WriteLine($"tests for {sample}: {(tests.Count == 0 ? "none" : string.Join(", ", tests))}");
                if (tests.Count == 0)
                    return 1;

                // R: measured results, 12 header fields, then 8 fields per test
                var random = new Random();
                var now = DateTime.Now;
                var payload = new StringBuilder($"R,0,{now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)},{now:H:mm},{sample},{name},,,,,,");
                foreach (var test in tests)
                {
                    var value = random.Next(5, 1500) / 10.0;
                    var flag = value > 100 ? "H" : value < 10 ? "L" : "";
                    payload.Append($",{test},=,{value.ToString("0.0", CultureInfo.InvariantCulture)} mg/dL,,10.0,100.0,{flag},");
                }
                Send(stream, payload.ToString());
                Console.WriteLine("results sent");
                System.Threading.Thread.Sleep(1000);
            }
            return 0;
        }

        private static string Exchange(NetworkStream stream, string payload)
        {
            Send(stream, payload);
            return Receive(stream);
        }

        private static void Send(NetworkStream stream, string payload)
        {
            var body = Encoding.ASCII.GetBytes(payload + (char)ETX);
            var frame = new[] { STX }.Concat(body).Concat(new[] { body.Aggregate((byte)0, (x, b) => (byte)(x ^ b)) }).ToArray();
            stream.Write(frame, 0, frame.Length);
            Console.WriteLine("-> " + payload);
        }

        private static string Receive(NetworkStream stream)
        {
            int b;
            while ((b = stream.ReadByte()) != STX)
                if (b < 0) throw new Exception("connection closed");
            var payload = new StringBuilder();
            byte bcc = 0;
            while ((b = stream.ReadByte()) != ETX)
            {
                if (b < 0) throw new Exception("connection closed");
                payload.Append((char)b);
                bcc ^= (byte)b;
            }
            var received = stream.ReadByte();
            Console.WriteLine($"<- {payload} (BCC {(received == (bcc ^ ETX) ? "ok" : "bad")})");
            return payload.ToString();
        }
    }
}
