// Stand-in for the C10 analyzer (a device) on its HL7/MLLP TCP link. Not part of the product.
//   listen <address> <port>          answers each MLLP order (OML^O33) with ORL^O34: MSA-1 AA and MSA-2 = the order's
//                                    MSH-10; AE with an ERR segment when the message is not an OML^O33 order
//   send <host> <port> <file.hl7>... sends each file (one HL7 message, e.g. an OUL^R22 result) to the gateway's
//                                    listener over MLLP and prints the gateway's ACK
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace C10AnalyzerStub
{
    public static class Program
    {
        private const byte VT = 0x0B, FS = 0x1C, CR = 0x0D;

        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "listen")
            {
                var listener = new TcpListener(IPAddress.Parse(args[1]), int.Parse(args[2]));
                listener.Start();
                Console.WriteLine($"C10 analyzer stand-in: orders on {args[1]}:{args[2]}");
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => AnswerOrders(client)) { IsBackground = true }.Start();
                }
            }
            if (args.Length >= 4 && args[0] == "send")
            {
                foreach (var file in args.Skip(3))
                {
                    // Segments end with CR in HL7; a file edited by hand may hold LF or CRLF
                    var message = string.Join("\r", File.ReadAllText(file).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)) + "\r";
                    using (var client = new TcpClient(args[1], int.Parse(args[2])))
                    using (var stream = client.GetStream())
                    {
                        stream.ReadTimeout = 30000;
                        Write(stream, message);
                        Console.WriteLine($"sent {file} -> {args[1]}:{args[2]}");
                        Console.WriteLine("ACK: " + (ReadFrame(stream) ?? "(connection closed)").Replace('\r', '\n'));
                    }
                }
                return 0;
            }
            Console.Error.WriteLine("usage: C10AnalyzerStub.exe listen <address> <port> | send <host> <port> <file.hl7>...");
            return 2;
        }

        private static void AnswerOrders(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                string order;
                while ((order = ReadFrame(stream)) != null)
                {
                    var msh = order.Split('\r').FirstOrDefault(s => s.StartsWith("MSH|"))?.Split('|') ?? new string[0];
                    var controlId = msh.Length > 9 ? msh[9] : "";
                    var isOrder = msh.Length > 8 && msh[8].StartsWith("OML^O33");
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} order received:\n  " + order.TrimEnd('\r').Replace("\r", "\n  "));
                    var now = DateTime.Now.ToString("yyyyMMddHHmmss");
                    var reply = $"MSH|^~\\&|VCHECK C10||LAB||{now}+0300||ORL^O34^ORL_O34|{now}|P|2.5.1\r"
                        + (isOrder ? $"MSA|AA|{controlId}\r" : $"MSA|AE|{controlId}\rERR|||200^Unsupported message type^HL70357|E||||Ожидался OML^O33\r");
                    Write(stream, reply);
                    Console.WriteLine("  -> " + reply.Split('\r')[1]);
                }
            }
        }

        private static void Write(NetworkStream stream, string message)
        {
            var bytes = Encoding.UTF8.GetBytes((char)VT + message + (char)FS + (char)CR);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>One MLLP frame's text (VT ... FS CR); null when the peer closes first.</summary>
        private static string ReadFrame(NetworkStream stream)
        {
            var frame = new MemoryStream();
            int b, previous = -1;
            try
            {
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b == CR && previous == FS)
                        return Encoding.UTF8.GetString(frame.ToArray()).TrimEnd((char)FS);
                    if (b != VT)
                        frame.WriteByte((byte)b);
                    previous = b;
                }
            }
            catch (IOException)
            {
            }
            return null;
        }
    }
}
