// Stand-in for the lab server's HL7/MLLP result receiver (see Program.cs): prints every message it gets and
// answers it with an ACK: MSA-1 AA and MSA-2 = the message's MSH-10; AE when the message has no MSH segment.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ServerStub
{
    public static class MllpStub
    {
        private const byte VT = 0x0B, FS = 0x1C, CR = 0x0D;

        public static void Start(string address, int port)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var frame = new MemoryStream();
                int b, previous = -1;
                try
                {
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b == VT) frame.SetLength(0);
                        else if (b == CR && previous == FS)
                        {
                            var message = Encoding.UTF8.GetString(frame.ToArray()).TrimEnd((char)FS);
                            var ack = Encoding.UTF8.GetBytes((char)VT + Ack(message) + (char)FS + (char)CR);
                            stream.Write(ack, 0, ack.Length);
                            frame.SetLength(0);
                        }
                        else frame.WriteByte((byte)b);
                        previous = b;
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static string Ack(string message)
        {
            var segments = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine($"MLLP {DateTime.Now:HH:mm:ss} received:{Environment.NewLine}  " + string.Join(Environment.NewLine + "  ", segments));
            var msh = segments.FirstOrDefault(s => s.StartsWith("MSH|"));
            var now = DateTime.Now.ToString("yyyyMMddHHmmss");
            string ack;
            if (msh == null)
                ack = $"MSH|^~\\&|hl7hc|Adapter|||{now}||ACK|ACK{now}|P|2.5.1\rMSA|AE||Нет сегмента MSH\r";
            else
            {
                var f = msh.Split('|');
                // MSH-n is f[n - 1]: MSH-1 is the separator itself
                string Field(int n) => f.Length >= n ? f[n - 1] : "";
                ack = $"MSH|^~\\&|{Field(5)}|{Field(6)}|{Field(3)}|{Field(4)}|{now}||ACK^{Field(9).Split('^').ElementAtOrDefault(1)}|ACK{now}|P|{Field(12)}\rMSA|AA|{Field(10)}\r";
            }
            Console.WriteLine("  -> " + ack.Split('\r')[1]);
            return ack;
        }
    }
}
