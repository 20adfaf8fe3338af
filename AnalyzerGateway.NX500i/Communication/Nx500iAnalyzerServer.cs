using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerGateway.NX500i.Configuration;
using AnalyzerGateway.NX500i.Constants;
using AnalyzerGateway.NX500i.Hl7;
using AnalyzerGateway.NX500i.Models;
using AnalyzerGateway.NX500i.Protocol;

namespace AnalyzerGateway.NX500i.Communication
{
    public class Nx500iAnalyzerServer : IDisposable
    {
        private readonly Nx500iConfiguration _config;
        private readonly Func<Task<System.Collections.Generic.List<RequestPost>>> _getPendingOrdersAsync;
        private TcpListener _listener;
        /// <summary>
        /// Created anew by each Start; its token is shared by the accept loop, every connection
        /// task and their reads and writes, so one Cancel in Stop reaches all of them.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Guards Start and Stop against repeated calls and is also checked by the accept loop on
        /// each pass.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Сообщения в живой лог окна. null — не выводить в окно.
        /// </summary>
        public Action<string> OnLog { get; set; }

        public event EventHandler ConnectionAccepted;
        /// <summary>
        /// Raised with a separate copy of each received chunk before framing, so subscribers see
        /// raw bytes even when no complete frame has arrived yet.
        /// </summary>
        public event EventHandler<byte[]> MessageReceived;
        public event EventHandler<Nx500iResultReceivedEventArgs> ResultReceived;
        public event EventHandler<Nx500iParseErrorEventArgs> ParseError;
        public event EventHandler<Exception> ErrorOccurred;

        /// <summary>
        /// Сигнал: на запрос W анализатору отправлены данные найденной заявки.
        /// </summary>
        public event EventHandler<long> OrderAcknowledgedByAnalyzer;

        /// <summary>
        /// Both arguments are required; nothing is opened until Start.
        /// </summary>
        public Nx500iAnalyzerServer(Nx500iConfiguration config,
            Func<Task<System.Collections.Generic.List<RequestPost>>> getPendingOrdersAsync)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _getPendingOrdersAsync = getPendingOrdersAsync ?? throw new ArgumentNullException(nameof(getPendingOrdersAsync));
        }

        public void Start()
        {
            // A second Start while running is ignored, so the port is not bound twice by one
            // instance.
            if (_isRunning) return;

            _cts = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Any, _config.Nx500iListenPort);
            // Throws if the port cannot be bound, before _isRunning is set, so a later Start can
            // try again.
            _listener.Start();
            _isRunning = true;

            // The accept loop runs on the thread pool, so Start returns as soon as the listener is
            // open.
            Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            if (!_isRunning) return;

            // Cancelling first lets connection reads end with OperationCanceledException; stopping
            // the listener then breaks the pending accept.
            _cts?.Cancel();
            _listener?.Stop();
            // Clearing the flag lets a later Start build a fresh token and listener.
            _isRunning = false;
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _isRunning)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    ConnectionAccepted?.Invoke(this, EventArgs.Empty);

                    // Each client is served on its own task and is not awaited, so the loop goes
                    // straight back to accepting and several connections can be served at once.
                    _ = Task.Run(() => HandleClientAsync(client, ct), ct);
                }
                catch (ObjectDisposedException)
                {
                    // Stopping the listener ends the loop this way; any other error is reported
                    // and accepting continues.
                    break;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, ex);
                }
            }
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    stream.ReadTimeout = _config.AnalyzerReadTimeoutMs;
                    // A frame longer than 4096 bytes, or one split by the network, arrives in
                    // several chunks, which is why frames come from the frame reader and not from
                    // single reads.
                    var buffer = new byte[4096];
                    // Each connection has its own frame reader, so partial frames of two
                    // connections never mix.
                    var frameReader = new Nx500iFrameReader();

                    while (!ct.IsCancellationRequested)
                    {
                        int read;
                        try
                        {
                            // Cancellation or a failed socket read ends only this connection,
                            // quietly and without raising ErrorOccurred.
                            read = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (IOException)
                        {
                            break;
                        }

                        // read == 0 — анализатор закрыл соединение сам.
                        // Выходим из цикла чтобы не крутить ReadAsync в пустую.
                        if (read <= 0)
                        {
                            LogMsg("[Nx500iServer] Соединение закрыто анализатором (read=0)");
                            break;
                        }
                        // Copied so that subscribers and the frame reader hold bytes that the next
                        // read into the shared buffer will not overwrite.
                        var chunk = new byte[read];
                        Buffer.BlockCopy(buffer, 0, chunk, 0, read);
                        MessageReceived?.Invoke(this, chunk);

                        // Frames are awaited one by one, so the reply to one request is written
                        // before the next frame from this connection is handled.
                        foreach (var frame in frameReader.Push(chunk))
                        {
                            await HandleFrameAsync(stream, frame, ct).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by failures outside the read itself, including a failed reply write that
                // SendReplyAsync rethrows; the using blocks then close the connection.
                ErrorOccurred?.Invoke(this, ex);
            }
        }

        private async Task HandleFrameAsync(NetworkStream stream, Nx500iFrame frame, CancellationToken ct)
        {
            // With no payload there is no command character to dispatch on, so the frame is
            // dropped silently.
            if (frame == null || string.IsNullOrEmpty(frame.Payload)) return;

            // The first payload character selects the command; for the payload "I,12345,10" the
            // command is 'I'.
            var command = frame.Payload[0];
            LogMsg($"[Nx500iServer] Frame cmd='{command}', payloadLen={frame.Payload.Length}");

            switch (command)
            {
                case 'I':
                    await HandleWorklistRequestAsync(stream, frame, ct).ConfigureAwait(false);
                    break;

                case 'W':
                    await HandleSampleInfoRequestAsync(stream, frame, ct).ConfigureAwait(false);
                    break;

                case 'R':
                    HandleResultFrame(frame);
                    break;

                // S and E frames get no reply and are only logged.
                case 'S':
                    LogMsg("[Nx500iServer] Test start (S) received");
                    break;

                case 'E':
                    LogMsg("[Nx500iServer] Error (E) frame: " + frame.Payload);
                    break;

                default:
                    // An unknown command is reported, but the connection stays open and reading
                    // continues.
                    ErrorOccurred?.Invoke(this,
                        new InvalidOperationException($"Unsupported Fujifilm command: {command}"));
                    break;
            }
        }

        private async Task HandleWorklistRequestAsync(NetworkStream stream,
            Nx500iFrame frame, CancellationToken ct)
        {
            // Field 0 is the command, field 1 the sample number searched for and field 2 the
            // maximum count; for "I,12345,10" the search is "12345" and maxIndexes is 10.
            var fields = frame.Payload.Split(',');
            // The search value goes to the builder untrimmed; only the log line trims it.
            var searchSampleNo = fields.Length > 1 ? fields[1] : string.Empty;

            // maxIndexes — поле 2 запроса.
            int maxIndexes = 0;
            // A missing or non-numeric field leaves maxIndexes at 0, because TryParse writes 0 on
            // failure.
            if (fields.Length > 2) int.TryParse(fields[2].Trim(), out maxIndexes);

            LogMsg($"[Nx500iServer] Worklist request I, search='{searchSampleNo.Trim()}', max={maxIndexes}");

            byte[] reply;
            try
            {
                var orders = await _getPendingOrdersAsync().ConfigureAwait(false)
                             ?? new System.Collections.Generic.List<RequestPost>();

                LogMsg($"[Nx500iServer] Pending orders for I: {orders.Count}");

                // With no pending orders the empty reply is built, still echoing the searched
                // sample number.
                reply = orders.Count == 0
                    ? Nx500iWorklistBuilder.BuildEmptyWorklistReply(searchSampleNo)
                    : Nx500iWorklistBuilder.BuildWorklistReply(orders, searchSampleNo, maxIndexes);
            }
            catch (Exception ex)
            {
                LogMsg("[Nx500iServer] GetPendingOrders failed: " + ex.Message);
                ErrorOccurred?.Invoke(this, ex);
                reply = Nx500iWorklistBuilder.BuildEmptyWorklistReply(searchSampleNo);
            }

            await SendReplyAsync(stream, 'I', reply, ct).ConfigureAwait(false);
        }

        private async Task HandleSampleInfoRequestAsync(NetworkStream stream,
            Nx500iFrame frame, CancellationToken ct)
        {
            var fields = frame.Payload.Split(',');
            // Fields 1 to 3 are sample number, patient id and patient name; absent ones become
            // empty strings, so "W,123" searches with an empty id and name.
            var sampleNo = fields.Length > 1 ? fields[1] : string.Empty;
            var patientId = fields.Length > 2 ? fields[2] : string.Empty;
            var patientName = fields.Length > 3 ? fields[3] : string.Empty;
            LogMsg($"[Nx500iServer] Sample info W, sample='{sampleNo.Trim()}', patientId='{patientId.Trim()}', name='{patientName.Trim()}'");

            RequestPost matchedOrder = null;
            byte[] reply;
            try
            {
                var orders = await _getPendingOrdersAsync().ConfigureAwait(false)
                             ?? new System.Collections.Generic.List<RequestPost>();

                // The match uses all three request values; matchedOrder stays null when nothing
                // matches or when fetching threw.
                matchedOrder = Nx500iWorklistBuilder.FindOrderForSampleRequest(
                    orders, sampleNo, patientId, patientName);

                reply = matchedOrder == null
                    ? Nx500iWorklistBuilder.BuildEmptySampleInfoReply(sampleNo, patientId, patientName)
                    : Nx500iWorklistBuilder.BuildSampleInfoReply(matchedOrder, sampleNo, patientId, patientName);
            }
            catch (Exception ex)
            {
                LogMsg("[Nx500iServer] GetPendingOrders failed: " + ex.Message);
                ErrorOccurred?.Invoke(this, ex);
                reply = Nx500iWorklistBuilder.BuildEmptySampleInfoReply(sampleNo, patientId, patientName);
            }

            await SendReplyAsync(stream, 'W', reply, ct).ConfigureAwait(false);

            // Reached only after the reply was written, because a failed write rethrows and skips
            // this; orders without a positive UritId are never signalled.
            if (matchedOrder != null && matchedOrder.UritId > 0)
                OrderAcknowledgedByAnalyzer?.Invoke(this, matchedOrder.UritId);
        }

        private async Task SendReplyAsync(NetworkStream stream, char commandType,
            byte[] reply, CancellationToken ct)
        {
            try
            {
                // The stream is written and flushed before logging, so the log records only bytes
                // that were handed to the stream.
                await stream.WriteAsync(reply, 0, reply.Length, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                LogOutgoingFrame(commandType, reply);
            }
            catch (Exception ex)
            {
                LogMsg($"[Nx500iServer] Ошибка отправки {commandType}: {ex.Message}");
                // Rethrown so that HandleClientAsync reports the error and drops the connection
                // instead of reading on after a failed reply.
                throw;
            }
        }

        private void LogOutgoingFrame(char commandType, byte[] frame)
        {
            if (frame == null || frame.Length == 0)
            {
                LogMsg($"[Nx500iServer] Отправлено {commandType}: пустой кадр");
                return;
            }

            LogMsg($"[Nx500iServer] Отправлено {commandType} ({frame.Length} байт): {FormatHex(frame)}");

            var payloadText = TryExtractPayloadText(frame);
            if (!string.IsNullOrEmpty(payloadText))
                LogMsg($"[Nx500iServer] {commandType} payload: {payloadText}");
        }

        private static string FormatHex(byte[] data)
        {
            // Each byte takes two hex digits plus a space, so 0x02 0x49 0x03 becomes "02 49 03".
            var sb = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Читает payload между STX (0x02) и ETX (0x03) для логов. При нескольких кадрах — берём первый.
        /// </summary>
        private static string TryExtractPayloadText(byte[] frame)
        {
            // Needs at least STX, one byte and ETX, and the first byte must be STX.
            if (frame == null || frame.Length < 3 || frame[0] != Nx500iConstants.STX) return null;

            // The search starts after STX. An ETX at index 1 means an empty payload and -1 means
            // there is none; both give null. For 02 49 2C 03 the ETX is at 3 and the text is "I,".
            var etx = Array.IndexOf(frame, Nx500iConstants.ETX, 1);
            if (etx <= 1) return null;

            return Encoding.ASCII.GetString(frame, 1, etx - 1);
        }

        private void HandleResultFrame(Nx500iFrame frame)
        {
            try
            {
                // Parsing, id resolution and HL7 building all happen here; an exception from any
                // of them is raised as ParseError with the raw frame, and ResultReceived is not
                // raised.
                var message = Nx500iResultParser.ParsePayload(frame.Payload);
                var uritId = Nx500iWorklistBuilder.TryResolveUritId(message.SampleId);
                var hl7 = Nx500iHl7MessageBuilder.BuildOruR01(message, _config.EquipmentId);

                var args = new Nx500iResultReceivedEventArgs
                {
                    Message = message,
                    RawFrame = frame.RawFrame,
                    Hl7Message = hl7,
                    UritId = uritId
                };

                // Обработчики события запускаем отдельно от потока чтения из сокета.
                Task.Run(() =>
                {
                    // Handlers run on a pool thread and are not awaited, so a slow handler does
                    // not hold up socket reads. Results from consecutive frames may reach
                    // subscribers in any order. A handler's exception goes to ErrorOccurred, not
                    // ParseError.
                    try
                    {
                        ResultReceived?.Invoke(this, args);
                    }
                    catch (Exception ex)
                    {
                        ErrorOccurred?.Invoke(this, ex);
                    }
                });
            }
            catch (Exception ex)
            {
                ParseError?.Invoke(this, new Nx500iParseErrorEventArgs
                {
                    RawFrame = frame.RawFrame,
                    Exception = ex
                });
            }
        }

        private void LogMsg(string msg)
        {
            Trace.WriteLine(msg);
            // Trace always gets the message; an exception from the OnLog sink is swallowed so that
            // logging cannot break a connection.
            try
            {
                OnLog?.Invoke(msg);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Only stops the server; since Stop returns early when not running, Dispose may be
            // called more than once.
            Stop();
        }

        public class Nx500iResultReceivedEventArgs : EventArgs
        {
            public Nx500iAnalysisMessage Message { get; set; }
            public byte[] RawFrame { get; set; }
            public byte[] Hl7Message { get; set; }
            /// <summary>
            /// URIT_ID заявки, определённый по SampleId.
            /// </summary>
            public long UritId { get; set; }
        }

        public class Nx500iParseErrorEventArgs : EventArgs
        {
            public byte[] RawFrame { get; set; }
            public Exception Exception { get; set; }
        }
    }
}
