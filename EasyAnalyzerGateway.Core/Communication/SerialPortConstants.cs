namespace EasyAnalyzerGateway.Core.Communication
{
    /// <summary>
    /// Общие константы последовательного порта
    /// </summary>
    public static class SerialPortConstants
    {
        public static readonly int[] StandardBaudRates = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
    }
}
