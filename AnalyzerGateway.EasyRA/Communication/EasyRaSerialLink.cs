/*
 * Drives one ASTM E1381 serial link to the EasyRA analyzer in both directions. A send is a session
 * guarded by a semaphore: SendEnqAndWaitForAckAsync takes it, SendBlockAndWaitForAckAsync sends
 * frames, and SendEotAsync releases it, while any wait that gets no ACK releases it early.
 * Received bytes are handled in Port_DataReceived: checked frames are acknowledged and their text
 * is collected until EOT, then parsed on a thread-pool task. Parsed fragments go to the
 * accumulator, and specimens it reports ready, after a fragment or on the idle timer, are sent to
 * the adapter and saved, with its SyncRoot serializing both paths.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerGateway.EasyRA.Astm;
using AnalyzerGateway.EasyRA.Configuration;
using AnalyzerGateway.EasyRA.Constants;
using AnalyzerGateway.EasyRA.Parsers;
using AnalyzerGateway.EasyRA.Services;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Communication;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.EasyRA.Communication
{
    /// <summary>
    /// COM-линия EasyRA (ASTM E1381) на общем SerialPortManager: отправка заданий (ENQ, кадры, EOT)
    /// и приём результатов: ENQ → ACK, кадр с верной контрольной суммой → ACK (иначе NAK), EOT → разбор
    /// сообщения, накопление по пробе, отправка адаптеру в HL7 и сохранение в БД.
    /// </summary>
    public class EasyRaSerialLink : IComOrderSender, IDisposable
    {
        private readonly EasyRaConfiguration _config;
        private readonly IEasyRaAstmParser _parser;
        private readonly EasyRaResultAccumulator _accumulator;
        private readonly IRemoteAdapterClient _adapterClient;
        private readonly IAnalysisResultRepository _resultRepository;
        private readonly ErrorLogger _errorLogger;
        private readonly int _idleCheckMs;
        /// <summary>Один сеанс отправки (ENQ ... EOT) за раз</summary>
        private readonly SemaphoreSlim _sendSession = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Bytes after STX of the frame being received; cleared on each STX and checked on every
        /// byte until its end is seen.
        /// </summary>
        private readonly List<byte> _frame = new List<byte>();
        /// <summary>
        /// Text of every valid frame since the last ENQ, without frame numbers or end markers;
        /// handed off and cleared on EOT.
        /// </summary>
        private readonly StringBuilder _message = new StringBuilder();
        private SerialPortManager _port;
        private Timer _idleTimer;
        /// <summary>
        /// Set only while a send waits for an answer, so an ACK or NAK that arrives at any other
        /// time is ignored.
        /// </summary>
        private volatile TaskCompletionSource<bool> _ackWaiter;
        /// <summary>
        /// True between STX and the frame end; while it is set, every byte, control bytes included,
        /// is treated as frame data.
        /// </summary>
        private bool _inFrame;

        /// <summary>Сообщения для лога интерфейса (из потоков чтения порта и таймера)</summary>
        public event EventHandler<string> StatusChanged;

        /// <param name="idleCheckMs">Период проверки проб, замолчавших дольше ResultIdleTimeoutMinutes</param>
        public EasyRaSerialLink(EasyRaConfiguration config, IEasyRaAstmParser parser, EasyRaResultAccumulator accumulator,
            IRemoteAdapterClient adapterClient, IAnalysisResultRepository resultRepository, ErrorLogger errorLogger, int idleCheckMs = 60000)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _parser = parser ?? throw new ArgumentNullException(nameof(parser));
            _accumulator = accumulator ?? throw new ArgumentNullException(nameof(accumulator));
            _adapterClient = adapterClient ?? throw new ArgumentNullException(nameof(adapterClient));
            // May be null, in which case results are sent to the adapter but not saved.
            _resultRepository = resultRepository;
            _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));
            _idleCheckMs = idleCheckMs;
        }

        public bool IsAvailable => _port != null && _port.IsOpen;

        /// <summary>
        /// Открыть порт (8N1) и запустить таймер тишины; ошибка открытия пишется в лог, таймер работает и без порта
        /// </summary>
        public void Start()
        {
            // Stopping first makes a second Start replace the port and timer instead of leaving
            // the old ones running.
            Stop();
            try
            {
                _port = new SerialPortManager();
                _port.DataReceived += Port_DataReceived;
                _port.ErrorOccurred += (s, error) => Report($"Ошибка COM-порта {_config.ComPort}: {error}", EasyRaErrorCodes.COM_PORT_ERROR);
                _port.Start(_config.ComPort, _config.BaudRate, 8, StopBits.One, Parity.None);
                OnStatusChanged($"COM-порт {_config.ComPort} открыт ({_config.BaudRate})");
            }
            catch (Exception ex)
            {
                _port?.Dispose();
                _port = null;
                Report($"Не удалось открыть COM-порт {_config.ComPort}: {ex.Message}", EasyRaErrorCodes.COM_PORT_OPEN_FAILED, ex);
            }
            // The timer is created outside the try, so idle specimens are still flushed to the
            // adapter when the port failed to open.
            _idleTimer = new Timer(_ => FlushIdleSpecimens(), null, _idleCheckMs, _idleCheckMs);
        }

        public void Stop()
        {
            _idleTimer?.Dispose();
            _idleTimer = null;
            if (_port == null) return;
            _port.DataReceived -= Port_DataReceived;
            _port.Dispose();
            _port = null;
            OnStatusChanged($"COM-порт {_config.ComPort} закрыт");
        }

        public async Task<bool> SendEnqAndWaitForAckAsync(int timeoutMs)
        {
            // If another session holds the semaphore for the whole timeout, false is returned
            // without sending ENQ; the same timeout then applies again to the ACK wait.
            if (!await _sendSession.WaitAsync(timeoutMs)) return false;
            return await SendAndWaitForAckAsync(new[] { EasyRaAstmBuilder.ENQ }, timeoutMs);
        }

        public Task<bool> SendBlockAndWaitForAckAsync(byte[] block, int timeoutMs)
        {
            return SendAndWaitForAckAsync(block, timeoutMs);
        }

        public Task<bool> SendEotAsync()
        {
            try
            {
                // Sending EOT ends the session, so the semaphore is released in finally whether or
                // not the write succeeded.
                _port.SendData(new[] { EasyRaAstmBuilder.EOT });
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
            finally
            {
                _sendSession.Release();
            }
        }

        /// <summary>
        /// Без ACK (NAK, таймаут, ошибка записи) сеанс отправки завершается: workflow дальше не шлёт
        /// </summary>
        private async Task<bool> SendAndWaitForAckAsync(byte[] data, int timeoutMs)
        {
            // RunContinuationsAsynchronously keeps the awaiting sender from running inside the
            // receive handler when an ACK completes the task.
            var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ackWaiter = waiter;
            bool acked = false;
            try
            {
                _port.SendData(data);
                // The answer counts only if it arrives before the delay; a NAK gives false, and so
                // does a timeout.
                acked = await Task.WhenAny(waiter.Task, Task.Delay(timeoutMs)) == waiter.Task && waiter.Task.Result;
            }
            catch (Exception)
            {
                // Порт закрыт или запись не удалась — как отсутствие ACK
            }
            _ackWaiter = null;
            // On ACK the semaphore stays taken until SendEotAsync.
            if (!acked) _sendSession.Release();
            return acked;
        }

        private void Port_DataReceived(object sender, byte[] data)
        {
            foreach (var b in data)
            {
                if (_inFrame)
                {
                    // Кадр кончается на ETB/ETX, две цифры суммы, CR LF
                    _frame.Add(b);
                    int n = _frame.Count;
                    // LF at n-1, CR at n-2 and ETB or ETX at n-5 mark a frame's end; n >= 5 keeps
                    // index n-5 in range.
                    if (b == 0x0A && n >= 5 && _frame[n - 2] == 0x0D && (_frame[n - 5] == EasyRaAstmBuilder.ETX || _frame[n - 5] == EasyRaAstmBuilder.ETB))
                        EndFrame();
                    continue;
                }

                switch (b)
                {
                    case EasyRaAstmBuilder.ACK:
                    case EasyRaAstmBuilder.NAK:
                        // Completes the pending send's wait: true for ACK, false for NAK.
                        _ackWaiter?.TrySetResult(b == EasyRaAstmBuilder.ACK);
                        break;
                    case EasyRaAstmBuilder.ENQ:
                        // ENQ opens a new receive session, so leftover text from an unfinished one
                        // is dropped.
                        _message.Clear();
                        SendControl(EasyRaAstmBuilder.ACK);
                        break;
                    case EasyRaAstmBuilder.STX:
                        _inFrame = true;
                        _frame.Clear();
                        break;
                    case EasyRaAstmBuilder.EOT:
                        // An EOT that follows no valid frames produces no message.
                        if (_message.Length == 0) break;
                        // Записи разделяются CR; парсер делит по CR LF
                        var text = _message.ToString().Replace("\r", "\r\n");
                        _message.Clear();
                        // Parsing and forwarding run on the thread pool so that this receive loop
                        // keeps answering frames.
                        Task.Run(() => ProcessMessage(text));
                        break;
                }
            }
        }

        private void EndFrame()
        {
            _inFrame = false;
            // For a frame of '1', 'P|1', CR, ETX, two checksum digits, CR and LF (10 bytes), body
            // is the first 6 bytes, the checksum is the 2 characters at index 6, and the appended
            // text is bytes 1 to 4, "P|1" plus CR.
            var body = _frame.Take(_frame.Count - 4).ToArray(); // номер кадра .. ETB/ETX
            var checksum = Encoding.ASCII.GetString(_frame.ToArray(), _frame.Count - 4, 2);
            // Case is ignored, so lowercase hex digits from the analyzer are accepted.
            bool valid = string.Equals(EasyRaAstmBuilder.Checksum(body), checksum, StringComparison.OrdinalIgnoreCase);
            // Only frames with a matching checksum add text; a bad frame is answered with NAK and
            // its text is left out.
            if (valid)
                _message.Append(Encoding.ASCII.GetString(body, 1, body.Length - 2));
            else
                Report($"Кадр ASTM с неверной контрольной суммой {checksum} (NAK)", EasyRaErrorCodes.COM_DATA_RECEIVED_ERROR);
            SendControl(valid ? EasyRaAstmBuilder.ACK : EasyRaAstmBuilder.NAK);
        }

        private void SendControl(byte control)
        {
            try
            {
                // Null-conditional, so a byte that arrives after Stop does not throw; a failed
                // write is logged and not rethrown, which keeps the receive loop running.
                _port?.SendData(new[] { control });
            }
            catch (Exception ex)
            {
                Report("Не удалось отправить ACK/NAK анализатору", EasyRaErrorCodes.ASTM_ACK_SEND_FAILED, ex);
            }
        }

        /// <summary>
        /// Добавление фрагмента, проверка полноты и отправка идут под SyncRoot накопителя
        /// </summary>
        private void ProcessMessage(string text)
        {
            lock (_accumulator.SyncRoot)
            {
                try
                {
                    // A lock cannot span an await, so the async work is waited on synchronously
                    // inside it; messages are therefore processed one at a time.
                    ProcessMessageAsync(text).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Report($"Ошибка обработки сообщения анализатора: {ex.Message}", EasyRaErrorCodes.PARSE_ERROR, ex);
                }
            }
        }

        private async Task ProcessMessageAsync(string text)
        {
            var parsed = _parser.Parse(text);
            if (parsed == null)
            {
                OnStatusChanged("Сообщение без результатов пробы (QC, калибровка) пропущено");
                return;
            }

            // The message text goes to the accumulator together with the parsed fragment.
            await _accumulator.AddFragmentAsync(parsed, text);
            OnStatusChanged($"Результат пробы {parsed.SpecimenId}: {string.Join(", ", parsed.ReceivedInstrumentCodes)}");
            // Completeness is checked right after each fragment; a specimen that is not complete
            // here is left to the idle timer.
            var candidate = await _accumulator.TryCompleteAfterFragmentAsync(parsed.SpecimenId, _config.GetResultIdleTimeoutMinutes());
            if (candidate != null)
                await FlushAsync(candidate);
        }

        /// <summary>
        /// Такт таймера; пропускается, пока идёт обработка сообщения или предыдущий такт
        /// </summary>
        private void FlushIdleSpecimens()
        {
            // Returns at once when the lock is held, so ticks never queue up behind a long flush.
            if (!Monitor.TryEnter(_accumulator.SyncRoot)) return;
            try
            {
                foreach (var candidate in _accumulator.CollectIdleReadyAsync(_config.GetResultIdleTimeoutMinutes()).GetAwaiter().GetResult())
                    FlushAsync(candidate).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Report($"Ошибка отправки накопленных результатов: {ex.Message}", EasyRaErrorCodes.ADAPTER_SEND_FAILED, ex);
            }
            finally
            {
                Monitor.Exit(_accumulator.SyncRoot);
            }
        }

        /// <summary>
        /// Адаптеру в HL7, в БД с итогом отправки; отмечается отправленной только при принятии адаптером
        /// </summary>
        private async Task FlushAsync(EasyRaFlushCandidate candidate)
        {
            // The adapter is called before saving, so the stored row carries the actual send
            // outcome.
            var sendResult = await _adapterClient.SendResultAsync(candidate.Result);
            var hl7 = Hl7MessageBuilder.BuildHl7Message(candidate.Result, candidate.Result.SpecimenId, _config.EquipmentId);
            try
            {
                // Saved whether or not the adapter accepted it; a save failure is only reported
                // and does not stop the specimen from being marked flushed.
                if (_resultRepository != null)
                    await _resultRepository.SaveAnalysisResultAsync(candidate.Result, sendResult, _config.EquipmentId, candidate.CombinedRaw, Encoding.UTF8.GetString(hl7));
            }
            catch (Exception ex)
            {
                Report($"Ошибка сохранения результата пробы {candidate.SpecimenKey}: {ex.Message}", EasyRaErrorCodes.DATABASE_SAVE_FAILED, ex);
            }

            if (sendResult.Success)
            {
                await _accumulator.MarkFlushedAsync(candidate.SpecimenKey);
                OnStatusChanged($"Результаты пробы {candidate.SpecimenKey} отправлены адаптеру");
                return;
            }

            // An Unknown status is reported as the adapter being offline, and any other rejection
            // as a send failure.
            var code = sendResult.Status == AckStatus.Unknown ? EasyRaErrorCodes.ADAPTER_OFFLINE : EasyRaErrorCodes.ADAPTER_SEND_FAILED;
            _errorLogger.LogError($"[{code}] Адаптер не принял результаты пробы", sendResult, candidate.SpecimenKey, _config.AdapterHost, _config.AdapterPort, hl7);
            OnStatusChanged($"[{code}] Результаты пробы {candidate.SpecimenKey} не приняты адаптером: {sendResult.Message}");
        }

        private void Report(string message, string errorCode, Exception ex = null)
        {
            _errorLogger.LogError(message, ex, errorCode);
            OnStatusChanged($"[{errorCode}] {message}");
        }

        private void OnStatusChanged(string message)
        {
            StatusChanged?.Invoke(this, message);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
