using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace EasyAnalyzerGateway.Core.Communication
{
    /// <summary>
    /// COM-порт системы для выбора в списке
    /// </summary>
    public class PortInfo
    {
        public string PortName { get; set; }

        public static List<PortInfo> GetAvailablePorts()
        {
            return SerialPort.GetPortNames().Distinct().Select(name => new PortInfo { PortName = name }).ToList();
        }

        public override string ToString() => PortName;
    }
}
