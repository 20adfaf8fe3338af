using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AnalyzerGateway.EasyRA.Models;

namespace AnalyzerGateway.EasyRA.Astm
{
    /// <summary>
    /// Заказ для EasyRA в записях ASTM E1394 и его упаковка в кадры ASTM E1381
    /// </summary>
    public static class EasyRaAstmBuilder
    {
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte EOT = 0x04;
        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        public const byte ETB = 0x17;

        /// <summary>Не более 240 символов текста в одном кадре; длинная запись продолжается кадрами с ETB</summary>
        private const int MaxFrameText = 240;

        /// <summary>
        /// H, P, O (ID пробы = UritId в десятичном виде, тесты заказа через «\»), L; каждая запись кончается CR
        /// </summary>
        public static string BuildOrderMessage(RequestPost order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            var tests = (order.ResearchRequest ?? new List<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => "^^^" + t.Trim());
            return $"H|\\^&|||AnalyzerGateway|||||||P|1|{DateTime.Now:yyyyMMddHHmmss}\r" +
                   "P|1\r" +
                   $"O|1|{order.UritId.ToString(CultureInfo.InvariantCulture)}||{string.Join("\\", tests)}|R||||||N\r" +
                   "L|1|N\r";
        }

        /// <summary>
        /// Кадры: STX, номер кадра (1..7, 0, ...), текст, ETB или ETX, две hex-цифры контрольной суммы, CR LF
        /// </summary>
        public static byte[] WrapInAstmFrames(string message)
        {
            var frames = new List<byte>();
            int frameNumber = 1;
            foreach (var record in (message ?? "").Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var text = record + "\r";
                for (int i = 0; i < text.Length; i += MaxFrameText, frameNumber = (frameNumber + 1) % 8)
                {
                    var frame = new List<byte> { (byte)('0' + frameNumber) };
                    frame.AddRange(Encoding.ASCII.GetBytes(text.Substring(i, Math.Min(MaxFrameText, text.Length - i))));
                    frame.Add(i + MaxFrameText >= text.Length ? ETX : ETB);
                    frames.Add(STX);
                    frames.AddRange(frame);
                    frames.AddRange(Encoding.ASCII.GetBytes(Checksum(frame) + "\r\n"));
                }
            }
            return frames.ToArray();
        }

        /// <summary>
        /// Сумма байтов от номера кадра до ETB/ETX включительно по модулю 256, две hex-цифры
        /// </summary>
        public static string Checksum(IEnumerable<byte> frameBody)
        {
            return (frameBody.Sum(b => b) % 256).ToString("X2");
        }
    }
}
