/*
 * Keeps one open SerialPort and one background thread that reads it. Start closes any previous
 * port, opens the new one and starts ReadLoop. Stop sets a flag, waits for the loop, then closes
 * and disposes the port; Dispose only calls Stop. SendData writes on the caller's thread, and a
 * lock keeps Log writes from both threads from interleaving.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace EasyAnalyzerGateway.Core.Communication
{
    /// <summary>
    /// Обмен байтами с анализатором через COM-порт. Принятые данные приходят событием DataReceived
    /// из потока чтения; весь обмен пишется в журнал COM-порта logs/easy_log_yyyyMMdd.txt.
    /// </summary>
    public class SerialPortManager : IDisposable
    {
        private const string LogDirectory = "logs";
        private readonly object _logLock = new object();
        private SerialPort _serialPort;
        private Thread _readThread;
        /// <summary>
        /// Volatile, so the read thread sees the flag Stop sets without taking a lock.
        /// </summary>
        private volatile bool _stopping;

        public event EventHandler<byte[]> DataReceived;
        public event EventHandler<string> ErrorOccurred;

        public bool IsOpen => _serialPort != null && _serialPort.IsOpen;

        /// <summary>
        /// Открывает порт; при неудаче бросает исключение. openWithBit9Workaround: порт открывается
        /// как 8 бит данных, а нужное число бит задаётся уже на открытом порту (для драйверов,
        /// которые не принимают 7 бит при открытии).
        /// </summary>
        public void Start(string portName, int baudRate, int dataBits, StopBits stopBits, Parity parity, bool openWithBit9Workaround = false)
        {
            Stop();
            // The 200 ms read timeout makes Read return regularly, so ReadLoop can notice
            // _stopping and Stop's one-second join normally succeeds.
            _serialPort = new SerialPort(portName, baudRate, parity, openWithBit9Workaround ? 8 : dataBits, stopBits) { ReadTimeout = 200 };
            _serialPort.Open();
            if (openWithBit9Workaround) _serialPort.DataBits = dataBits;
            // Example: 8 data bits, Parity.None and StopBits.One are logged as "8N1", from the
            // first letter of the parity name and the numeric stop-bits value.
            Log($"OPEN {portName} {baudRate} {dataBits}{parity.ToString()[0]}{(int)stopBits}");

            _stopping = false;
            _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "SerialPortManager " + portName };
            _readThread.Start();
        }

        public void SetDtrRts(bool dtrEnable, bool rtsEnable)
        {
            // Needs a started port: before Start or after Stop, _serialPort is null, both here and
            // in SendData.
            _serialPort.DtrEnable = dtrEnable;
            _serialPort.RtsEnable = rtsEnable;
        }

        public void SendData(byte[] data)
        {
            _serialPort.Write(data, 0, data.Length);
            Log("TX " + BitConverter.ToString(data));
        }

        private void ReadLoop()
        {
            var buffer = new byte[4096];
            while (!_stopping)
            {
                try
                {
                    int count = _serialPort.Read(buffer, 0, buffer.Length);
                    // The bytes are copied out so the array handed to DataReceived is not
                    // overwritten by the next Read.
                    var data = buffer.Take(count).ToArray();
                    Log("RX " + BitConverter.ToString(data));
                    DataReceived?.Invoke(this, data);
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    // An error raised during Stop, such as Read failing on a port that is being
                    // closed, ends the loop without being reported.
                    if (_stopping) return;
                    Log("ERROR " + ex.Message);
                    ErrorOccurred?.Invoke(this, ex.Message);
                    // Any other error ends reading for good; no more data arrives until Start is
                    // called again.
                    return;
                }
            }
        }

        private void Log(string line)
        {
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // The date is read on every write, so a session running past midnight
                    // continues in the next day's file.
                    File.AppendAllText(Path.Combine(LogDirectory, $"easy_log_{DateTime.Now:yyyyMMdd}.txt"),
                        $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
                }
            }
            catch (IOException)
            {
                // Журнал COM-порта не должен прерывать обмен
            }
        }

        public void Stop()
        {
            if (_serialPort == null) return;
            _stopping = true;
            _readThread?.Join(1000);
            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
                Log("CLOSE " + _serialPort.PortName);
            }
            _serialPort.Dispose();
            _serialPort = null;
        }

        public void Dispose() => Stop();
    }
}
