using System;
using System.Text;
using AnalyzerGateway.NX500i.Constants;

namespace AnalyzerGateway.NX500i.Hl7
{
    /// <summary>
    /// Вспомогательные методы работы с HL7-сообщениями в рамках NX500i gateway.
    /// </summary>
    public static class Nx500iHl7Helper
    {
        /// <summary>
        /// Извлекает Message Control ID (поле 10) из первого MSH-сегмента.
        /// </summary>
        public static string ExtractMessageId(string hl7Message)
        {
            if (string.IsNullOrEmpty(hl7Message))
                return string.Empty;

            // Splitting on both CR and LF handles either line ending; the empty pieces that CRLF
            // produces are skipped because they do not start with MSH.
            string[] lines = hl7Message.Split(new[] { '\n', '\r' });
            foreach (string line in lines)
            {
                if (!line.StartsWith("MSH"))
                    continue;
                string[] parts = line.Split('|');
                // parts[9] is MSH-10 because the field separator itself counts as MSH-1.
                return parts.Length > 9 ? (parts[9] ?? string.Empty) : string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Удаляет MLLP-обёртку (0x0B … 0x1C 0x0D) из принятого TCP-пакета.
        /// </summary>
        public static string RemoveMllpWrapper(byte[] message)
        {
            if (message == null || message.Length == 0)
                return string.Empty;

            // The leading VT byte is optional; with no FS byte, everything to the end of the
            // message is decoded, including any trailing CR.
            int start = message[0] == Nx500iConstants.MLLP_START ? 1 : 0;
            int end = message.Length;
            for (int i = start; i < message.Length; i++)
            {
                if (message[i] == Nx500iConstants.MLLP_END)
                {
                    end = i;
                    break;
                }
            }

            return Encoding.UTF8.GetString(message, start, end - start);
        }
    }
}
