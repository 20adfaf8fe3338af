using System.Collections.Generic;
using System.IO;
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
            // Mono opens a port name as a path: COMn names in the working directory are ports too
            var names = SerialPort.GetPortNames().Concat(Directory.GetFiles(".", "COM*").Select(Path.GetFileName)
                .Where(name => name.Length > 3 && name.Skip(3).All(char.IsDigit)));
            return names.Distinct().Select(name => new PortInfo { PortName = name }).ToList();
        }

        public override string ToString() => PortName;
    }
}
