/*
 * Holds the serial-line settings and the ASCII control bytes used with the analyzer. The frame is
 * 7 data bits and one stop bit, with no parity and 19200 baud as defaults. It also lists the only
 * baud rates that are accepted.
 */
using System.IO.Ports;

namespace AnalyzerGateway.MindrayBC2800Vet.Communication
{
    public static class MindrayBC2800VetSerial
    {
        public const int DataBits = 7;
        public static readonly StopBits StopBits = StopBits.One;
        public static readonly Parity DefaultParity = Parity.None;

        public const int DefaultBaudRate = 19200;

        public static readonly int[] SupportedBaudRates = { 1200, 2400, 4800, 9600, 19200 };

        /// <summary>
        /// Linear scan of SupportedBaudRates, so any rate not in the list, such as 38400, returns
        /// false.
        /// </summary>
        public static bool IsSupportedBaudRate(int baudRate)
        {
            for (int i = 0; i < SupportedBaudRates.Length; i++)
            {
                if (SupportedBaudRates[i] == baudRate)
                    return true;
            }
            return false;
        }

        public const byte Enq = 0x05;
        public const byte Ack = 0x06;
        public const byte Nack = 0x15;
        public const byte Stx = 0x02;
        public const byte Etx = 0x03;
        public const byte Eot = 0x04;
        public const byte Eof = 0x1A;
        public const byte Cr = 0x0D;
        public const byte Lf = 0x0A;
    }
}
