// Stand-in for the Easy RA chemistry analyzer on its serial line (ASTM E1381 framing, E1394 records), used on the
// serial stand-in (stubs/serial: a socat pty pair; this program opens the analyzer's end). Not part of the product.
// It takes an order download (ACK to ENQ, ACK to each frame whose checksum is right, NAK otherwise, EOT ends it),
// prints the order and, after a delay, sends one result message per ordered test for the order's specimen:
// ENQ, frames H, P, O, R, L (checksums, each waiting for ACK, resent on NAK), EOT; values are drawn at random.
// A stdin line "<specimen> <test> [type]" sends one result message by hand (type QC or Cal: a control sample).
// Start: mono EasyRaAnalyzerStub.exe <analyzer end of the pty pair> [delaySeconds=2]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EasyRaAnalyzerStub
{
    public static class Program
    {
        private const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, NAK = 0x15, ETB = 0x17;
        private static readonly BlockingCollection<byte> Replies = new BlockingCollection<byte>();
        private static readonly object SendLock = new object();
        private static readonly Random Random = new Random();
        private static FileStream _line;
        private static int _delayMs;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: EasyRaAnalyzerStub.exe <pty path> [delaySeconds]");
                return 2;
            }
            _delayMs = (args.Length > 1 ? int.Parse(args[1]) : 2) * 1000;
            _line = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(ReadCommands) { IsBackground = true }.Start();
            Console.WriteLine($"EasyRA stand-in on {args[0]}");

            using (var input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
            {
                var text = new StringBuilder();
                int b;
                while ((b = input.ReadByte()) >= 0)
                {
                    if (b == STX)
                    {
                        // Frame: number, text, ETB/ETX, two hex checksum digits, CR LF
                        var frame = new List<byte>();
                        while ((b = input.ReadByte()) >= 0 && b != '\n') frame.Add((byte)b);
                        int end = frame.Count - 3;
                        bool valid = end > 0 && (frame[end - 1] == ETX || frame[end - 1] == ETB) &&
                                     Encoding.ASCII.GetString(frame.ToArray(), end, 2) == Checksum(frame.Take(end));
                        if (valid) text.Append(Encoding.ASCII.GetString(frame.ToArray(), 1, end - 2));
                        else Console.WriteLine("frame with a bad checksum: NAK");
                        Write(valid ? ACK : NAK);
                    }
                    else if (b == ACK || b == NAK) Replies.Add((byte)b);
                    else if (b == ENQ) { text.Clear(); Write(ACK); }
                    else if (b == EOT) { OnOrder(text.ToString()); text.Clear(); }
                }
            }
            return 0;
        }

        private static void OnOrder(string message)
        {
            var records = message.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine("Order received:");
            foreach (var record in records) Console.WriteLine("  " + record);
            var order = records.Select(r => r.Split('|')).FirstOrDefault(f => f[0] == "O" && f.Length > 4);
            if (order == null) return;
            var tests = order[4].Split('\\').Select(t => t.Split('^').LastOrDefault(c => c.Length > 0)).Where(t => t != null).ToList();
            Task.Delay(_delayMs).ContinueWith(_ => tests.ForEach(test => SendResult(order[2], test, "")));
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) SendResult(parts[0], parts[1], parts.Length > 2 ? parts[2] : "");
            }
        }

        /// <summary>One result message: H, P, O (specimen, type in field 16), one R, L.</summary>
        private static void SendResult(string specimen, string test, string type)
        {
            lock (SendLock)
            {
                var now = DateTime.Now.ToString("yyyyMMddHHmmss");
                var value = (Random.NextDouble() * 100).ToString("0.00", CultureInfo.InvariantCulture);
                var order = new string[16];
                (order[0], order[1], order[2], order[4], order[5], order[15]) = ("O", "1", specimen, "^^^" + test, "R", type);
                var records = new[] { $"H|\\^&|||EasyRA|||||||P|1|{now}", "P|1", string.Join("|", order), $"R|1|^^^{test}^1^1|{value}||||N||F||||{now}", "L|1|N" };

                while (Replies.TryTake(out _)) { }
                Write(ENQ);
                bool acked = Acked();
                for (int i = 0; acked && i < records.Length; i++)
                {
                    var frame = Frame((i + 1) % 8, records[i]);
                    acked = false;
                    for (int attempt = 0; attempt < 6 && !acked; attempt++)
                    {
                        Write(frame);
                        acked = Acked();
                    }
                }
                Write(EOT);
                Console.WriteLine(acked ? $"Result sent: specimen {specimen} {test} = {value} {type}" : $"Result for {specimen} {test} not acknowledged");
            }
        }

        private static bool Acked() => Replies.TryTake(out var reply, 15000) && reply == ACK;

        private static byte[] Frame(int number, string record)
        {
            var body = Encoding.ASCII.GetBytes(number + record + "\r").Concat(new[] { ETX }).ToList();
            return new[] { STX }.Concat(body).Concat(Encoding.ASCII.GetBytes(Checksum(body) + "\r\n")).ToArray();
        }

        private static string Checksum(IEnumerable<byte> bytes) => (bytes.Sum(x => x) & 0xFF).ToString("X2");

        private static void Write(params byte[] bytes)
        {
            lock (_line)
            {
                _line.Write(bytes, 0, bytes.Length);
                _line.Flush();
            }
        }
    }
}
