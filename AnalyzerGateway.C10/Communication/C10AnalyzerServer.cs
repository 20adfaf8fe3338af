/*
 * Listens for TCP connections from the analyzer and reads HL7 messages that arrive either in an
 * MLLP frame or bare, starting with "MSH". Each message gets an ACK on the same stream. Start
 * launches an accept loop that gives every connection its own HandleClientAsync task. That task
 * reads one message at a time through ReadHl7MessageAsync and skips repeats by MSH-10 control ID,
 * using a static set shared by all instances. It then routes each message by its MSH-9 type.
 * OUL^R22 results are raised through ResultReceived after an AA ACK. Failures get an AE ACK and
 * raise ParseError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerGateway.C10.Hl7;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Constants;

namespace AnalyzerGateway.C10.Communication
{
    /// <summary>
    /// Server for receiving results from C10 analyzer
    /// </summary>
    public class C10AnalyzerServer : IDisposable
    {
        /// <summary>
        /// Хранилище обработанных MessageControlId для предотвращения дубликатов
        /// </summary>
        private static readonly HashSet<string> _processedMessageIds = new HashSet<string>();
        /// <summary>
        /// Guards _processedMessageIds, which is static and is touched at the same time by every
        /// connection task of every server instance.
        /// </summary>
        private static readonly object _processedMessageIdsLock = new object();

        /// <summary>
        /// Payload of ResultReceived: the parsed result, the message bytes as returned by
        /// ReadHl7MessageAsync (without the MLLP start and end bytes), and the exact ACK bytes
        /// already written back.
        /// </summary>
        public class C10ResultReceivedEventArgs : EventArgs
        {
            public OulR22Result Result { get; set; }
            public byte[] RawHl7Message { get; set; }
            public byte[] AckResponse { get; set; }
        }

        /// <summary>
        /// Payload of ParseError. Exception is whatever was thrown while parsing, acknowledging or
        /// running a ResultReceived handler for that message.
        /// </summary>
        public class C10ParseErrorEventArgs : EventArgs
        {
            public byte[] RawHl7Message { get; set; }
            public Exception Exception { get; set; }
        }

        private readonly C10Configuration _config;
        private TcpListener _listener;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Makes repeated Start and Stop calls no-ops. The accept loop also checks it on every
        /// pass.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Handlers run on the connection's background task, not on the thread that called Start.
        /// </summary>
        public event EventHandler<C10ResultReceivedEventArgs> ResultReceived;
        public event EventHandler<C10ParseErrorEventArgs> ParseError;
        /// <summary>
        /// Reports accept failures, which do not stop accepting. Also reports unexpected errors
        /// while serving a connection.
        /// </summary>
        public event EventHandler<Exception> ErrorOccurred;

        public C10AnalyzerServer(C10Configuration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Binds to all local interfaces on AnalyzerPort, the same setting C10AnalyzerClient dials,
        /// so here the analyzer connects to this side. A second call while running is ignored.
        /// </summary>
        public void Start()
        {
            if (_isRunning)
                return;

            _cancellationTokenSource = new CancellationTokenSource();
            _listener = new TcpListener(System.Net.IPAddress.Any, _config.AnalyzerPort);
            // If the port is already taken this throws before _isRunning is set, so Start can be
            // called again.
            _listener.Start();

            _isRunning = true;

            // The accept loop is not awaited. It catches its own exceptions, so nothing reaches
            // the caller of Start.
            Task.Run(() => AcceptConnectionsAsync(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// Cancelling first lets the connection loops see the token. Stopping the listener then
        /// unblocks the pending accept. Open connections are not closed here: each one ends when
        /// its loop next checks the token or its read fails.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            _cancellationTokenSource?.Cancel();
            _listener?.Stop();

            _isRunning = false;
        }

        /// <summary>
        /// Accepts clients until cancelled or stopped. It starts one HandleClientAsync task per
        /// client without waiting for it, so reconnects or several analyzers are served in
        /// parallel.
        /// </summary>
        private async Task AcceptConnectionsAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && _isRunning)
            {
                try
                {
                    // Waits here until a client connects. Stopping the listener makes this throw.
                    // That lands either in the ObjectDisposedException branch or in ErrorOccurred,
                    // after which the loop ends because _isRunning is false.
                    var client = await _listener.AcceptTcpClientAsync();
                    
                    // Начинаем обработку клиента без ожидания
                    // Используем корректную перегрузку Task.Run с CancellationToken
                    Task.Run(() => HandleClientAsync(client, cancellationToken), cancellationToken);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, ex);
                }
            }
        }

        /// <summary>
        /// Serves one connection for as long as the peer keeps it open, handling any number of
        /// messages in sequence. Each message is answered on the same stream before the next read
        /// starts.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
        {
            NetworkStream stream = null;
            bool isHandlingClient = true;

            try
            {
                stream = client.GetStream();
                // Bounds the synchronous one-byte reads in ReadHl7MessageAsync. A timeout there
                // surfaces as an exception that the catches below turn into another wait, so an
                // idle connection stays open.
                stream.ReadTimeout = _config.AnalyzerReadTimeoutMs;

                System.Diagnostics.Debug.WriteLine($"Handling client at {client.Client.RemoteEndPoint}");

                while (isHandlingClient && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Null or empty means the peer closed the connection, or 10000 bytes
                        // arrived without a message start. Either case ends this connection.
                        byte[] message = await ReadHl7MessageAsync(stream, cancellationToken);

                        if (message == null || message.Length == 0)
                        {
                            break; // Соединение закрыто (или в данных нет HL7)
                        }

                        // The bytes from ReadHl7MessageAsync normally carry no framing already, so
                        // this mostly decodes UTF-8. Segments are split on CR, the HL7 segment
                        // terminator.
                        string content = RemoveMllpWrapper(message);
                        string[] segments = content.Split('\r');

                        // Проверяем на дубликат перед обработкой
                        if (IsDuplicateMessage(segments))
                        {
                            // A resent message is acknowledged with AA again, but it is not parsed
                            // and no event is raised.
                            System.Diagnostics.Debug.WriteLine("Duplicate message detected, sending ACK only");
                            try
                            {
                                string messageControlId = ExtractMessageControlId(segments);
                                byte[] ack = C10Hl7MessageBuilder.BuildAckR22(messageControlId, "AA");
                                await stream.WriteAsync(ack, 0, ack.Length, cancellationToken);
                                await stream.FlushAsync();
                            }
                            catch (Exception ackEx)
                            {
                                System.Diagnostics.Debug.WriteLine("Failed to send ACK for duplicate: " + ackEx.Message);
                            }
                            continue;
                        }

                        // This is MSH-9, e.g. "OUL^R22^OUL_R22". StartsWith matches the type and
                        // trigger whatever follows them. An empty type falls through to the
                        // unknown branch.
                        string messageType = ExtractMessageType(segments);
                        System.Diagnostics.Debug.WriteLine($"Received message type: {messageType}");

                        try
                        {
                            if (messageType.StartsWith("ORL^O34"))
                            {
                                System.Diagnostics.Debug.WriteLine("Processing ORL^O34 (order acknowledgment)");
                                // The ORL^O34 result is only logged; no event is raised for it.
                                OrlO34Response orlResponse = C10Hl7Parser.ParseOrlO34(message);
                                string messageControlId = ExtractMessageControlId(segments);
                                byte[] ack = C10Hl7MessageBuilder.BuildAckR22(messageControlId, "AA");
                                await stream.WriteAsync(ack, 0, ack.Length, cancellationToken);
                                await stream.FlushAsync();
                                System.Diagnostics.Debug.WriteLine($"ORL^O34 processed: Status={orlResponse.Status}, UritId={orlResponse.UritId}");
                            }
                            else if (messageType.StartsWith("OUL^R22"))
                            {
                                System.Diagnostics.Debug.WriteLine("Processing OUL^R22 (analysis result)");
                                OulR22Result result = C10Hl7Parser.ParseOulR22(message);
                                // The ACK echoes the control ID found by the parser, not the one
                                // ExtractMessageControlId used for the duplicate check.
                                byte[] ack = C10Hl7MessageBuilder.BuildAckR22(result.MessageControlId, "AA");
                                await stream.WriteAsync(ack, 0, ack.Length, cancellationToken);
                                await stream.FlushAsync();
                                // Raised only after the ACK has been flushed, so a slow handler
                                // does not delay the analyzer. An exception from a handler is
                                // handled by the catch below like a parse error.
                                ResultReceived?.Invoke(this, new C10ResultReceivedEventArgs { Result = result, RawHl7Message = message, AckResponse = ack });
                            }
                            else
                            {
                                // Unrecognised types are acknowledged with AA and their content is
                                // dropped.
                                System.Diagnostics.Debug.WriteLine($"Unknown message type: {messageType}, sending ACK anyway");
                                string messageControlId = ExtractMessageControlId(segments);
                                byte[] ack = C10Hl7MessageBuilder.BuildAckR22(messageControlId, "AA");
                                await stream.WriteAsync(ack, 0, ack.Length, cancellationToken);
                                await stream.FlushAsync();
                            }
                        }
                        catch (Exception parseEx)
                        {
                            // The AE write is best effort. If it fails, the ID removal and
                            // ParseError below still run.
                            try
                            {
                                string messageControlId = ExtractMessageControlId(segments);
                                byte[] errorAck = C10Hl7MessageBuilder.BuildAckR22(messageControlId, "AE");
                                await stream.WriteAsync(errorAck, 0, errorAck.Length, cancellationToken);
                                await stream.FlushAsync();
                            }
                            catch
                            {
                            }

                            // Повтор сообщения после AE должен обрабатываться заново, а не считаться дубликатом
                            lock (_processedMessageIdsLock)
                            {
                                // IsDuplicateMessage recorded the ID before processing. Removing
                                // an empty ID does nothing, since empty IDs are never added.
                                _processedMessageIds.Remove(ExtractMessageControlId(segments));
                            }

                            System.Diagnostics.Debug.WriteLine($"Parse error for message type {messageType}: {parseEx.Message}");
                            ParseError?.Invoke(this, new C10ParseErrorEventArgs { RawHl7Message = message, Exception = parseEx });
                        }
                    }
                    catch (IOException ioEx)
                    {
                        // The synchronous read wraps the socket error inside the IOException. Any
                        // code other than a timeout means the connection is gone.
                        Exception ex = ioEx.InnerException;
                        if (ex is SocketException socketEx)
                        {
                            // Таймаут не должен разрывать подключение - продолжаем ожидание
                            if (socketEx.SocketErrorCode == SocketError.TimedOut || socketEx.SocketErrorCode == SocketError.WouldBlock)
                            {
                                // Таймаут ReadTimeout - это нормально, продолжаем ожидание
                                continue;
                            }
                        }
                        System.Diagnostics.Debug.WriteLine("Connection closed: " + ioEx.Message);
                        isHandlingClient = false;
                        break;
                    }
                    catch (SocketException socketEx)
                    {
                        // Таймаут не должен разрывать подключение
                        if (socketEx.SocketErrorCode == SocketError.TimedOut)
                        {
                            continue;
                        }
                        System.Diagnostics.Debug.WriteLine("Socket error: " + socketEx.Message);
                        isHandlingClient = false;
                        break;
                    }
                    catch (TaskCanceledException)
                    {
                        // Cancellation from Stop ends this connection.
                        isHandlingClient = false;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is reported, the connection is kept, and the next
                        // message is read.
                        ErrorOccurred?.Invoke(this, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the message loop, such as GetStream on a socket that is
                // already closed.
                ErrorOccurred?.Invoke(this, ex);
            }
            finally
            {
                // Releases the socket however the loop ended.
                stream?.Close();
                client?.Close();
            }
        }

        /// <summary>
        /// Reads one message and returns its content without MLLP framing, or null if nothing was
        /// collected. Two forms are accepted. An MLLP frame starts at the SB byte and ends at EB
        /// followed by CR. A bare message's first three bytes are "MSH", and it ends when the peer
        /// closes or when a read times out after data has arrived.
        /// </summary>
        private async Task<byte[]> ReadHl7MessageAsync(NetworkStream stream, CancellationToken cancellationToken)
        {
            var message = new List<byte>();
            bool started = false;
            bool isMllpWrapped = false;
            int bytesRead = 0;
            int skippedBytes = 0;
            var skippedData = new List<byte>();

            // Before a start is found, the loop gives up after 10000 bytes. Once started, there is
            // no length limit.
            while (bytesRead < 10000 || started)
            {
                // Reading one byte at a time lets the method stop exactly at the frame end without
                // taking bytes of the next message from the stream.
                byte[] buffer = new byte[1];
                int readResult;
                
                try
                {
                    // ReadTimeout действует только на синхронное чтение (под Mono его таймаут приходит как WouldBlock)
                    readResult = stream.Read(buffer, 0, 1);
                }
                catch (IOException ioEx)
                {
                    Exception ex = ioEx.InnerException;
                    if (ex is SocketException socketEx)
                    {
                        // Таймаут - это нормально, не прерываем чтение
                        if (socketEx.SocketErrorCode == SocketError.TimedOut || socketEx.SocketErrorCode == SocketError.WouldBlock)
                        {
                            // Если уже начали читать и получили что-то, прерываем
                            // Иначе продолжаем ожидание
                            if (started && !isMllpWrapped && message.Count > 0)
                            {
                                // A bare message has no end marker, so a timeout after data has
                                // arrived is treated as its end.
                                break;
                            }
                            // If nothing was collected, or the read is inside an MLLP frame, the
                            // timeout is rethrown. Any partial frame is discarded and
                            // HandleClientAsync starts a fresh read.
                            throw; // Пробрасываем исключение для обработки в HandleClientAsync
                        }
                    }
                    throw; // Другое исключение - пробрасываем
                }
                catch (SocketException socketEx)
                {
                    // Таймаут - это нормально, не прерываем чтение
                    if (socketEx.SocketErrorCode == SocketError.TimedOut)
                    {
                        // Если уже начали читать и получили что-то, прерываем
                        // Иначе продолжаем ожидание
                        if (started && !isMllpWrapped && message.Count > 0)
                        {
                            break;
                        }
                        throw; // Пробрасываем исключение для обработки в HandleClientAsync
                    }
                    throw; // Другое исключение - пробрасываем
                }
                
                // The peer closed. Whatever has been collected is returned, even if an MLLP frame
                // was not finished.
                if (readResult == 0)
                {
                    break;
                }
                
                bytesRead++;
                byte currentByte = buffer[0];

                if (!started)
                {
                    // The SB byte itself is not stored in the result.
                    if (currentByte == C10Constants.MLLP_START)
                    {
                        started = true;
                        isMllpWrapped = true;
                    }
                    else if (skippedBytes == 0 && currentByte == 0x4D)
                    {
                        // A bare "MSH" is matched only when it forms the very first three bytes of
                        // this read. Once skippedBytes has counted any other byte, these branches
                        // can no longer begin.
                        skippedData.Add(currentByte);
                        skippedBytes++;
                    }
                    else if (skippedBytes == 1 && currentByte == 0x53 && skippedData.Count > 0 && skippedData[0] == 0x4D)
                    {
                        skippedData.Add(currentByte);
                        skippedBytes++;
                    }
                    else if (skippedBytes == 2 && currentByte == 0x48 && skippedData.Count > 1 && skippedData[1] == 0x53)
                    {
                        // Нашли "MSH" - начало HL7 сообщения без MLLP обертки
                        message.AddRange(skippedData);
                        // The stored "MS" plus this "H" start the result, so a bare message keeps
                        // its MSH prefix.
                        message.Add(currentByte);
                        started = true;
                        isMllpWrapped = false;
                    }
                    else
                    {
                        // Noise before the start counts toward the 10000-byte limit. skippedData
                        // is only consulted by the "MSH" checks above.
                        skippedBytes++;
                        if (skippedBytes <= 500)
                        {
                            skippedData.Add(currentByte);
                        }
                        if (skippedBytes > 10 && skippedData.Count > 0 && skippedData[0] != 0x4D)
                        {
                            skippedData.Clear();
                        }
                    }
                }
                else
                {
                    // On EB, one more byte is read to confirm the trailing CR. This asynchronous
                    // read is not bounded by ReadTimeout.
                    if (isMllpWrapped && currentByte == C10Constants.MLLP_END)
                    {
                        byte[] crBuffer = new byte[1];
                        int crResult = await stream.ReadAsync(crBuffer, 0, 1, cancellationToken);
                        if (crResult > 0 && crBuffer[0] == C10Constants.MLLP_CR)
                        {
                            // Neither EB nor CR is added. If the next byte is not CR, the EB is
                            // kept as ordinary data.
                            break;
                        }
                    }

                    message.Add(currentByte);
                }
            }

            return message.Count > 0 ? message.ToArray() : null;
        }

        /// <summary>
        /// Проверяет, является ли сообщение дубликатом (уже было обработано)
        /// Возвращает true если это дубликат, false если новое сообщение
        /// </summary>
        private bool IsDuplicateMessage(string[] segments)
        {
            // The control ID is MSH-10. A message without one cannot be matched, so it is always
            // treated as new.
            string messageControlId = ExtractMessageControlId(segments);
            
            if (string.IsNullOrEmpty(messageControlId))
                return false;

            // Checking and recording happen in one locked step. If two connections get the same ID
            // at once, exactly one sees it as new.
            lock (_processedMessageIdsLock)
            {
                // Если это новое сообщение - добавляем в хранилище
                if (_processedMessageIds.Count > 10000)
                {
                    // Once more than 10000 IDs are stored, the whole set is emptied, so repeats
                    // are only caught within that window.
                    _processedMessageIds.Clear();
                }
                
                // HashSet.Add returns false when the ID is already present. When the ID is new,
                // Add also records it, so this call marks the message as processed.
                return !_processedMessageIds.Add(messageControlId);
            }
        }

        /// <summary>
        /// Returns MSH-10 from the first MSH segment with at least 11 pipe-separated parts, or
        /// empty. Later MSH segments are tried if an earlier one is too short. Example:
        /// "MSH|^~\&amp;|A|B|C|D|T||OUL^R22|42|P" splits into 11 parts. Index 8 is the type and
        /// index 9 is "42", because the first "|" is itself MSH-1.
        /// </summary>
        private string ExtractMessageControlId(string[] segments)
        {
            foreach (string segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                    continue;

                if (segment.StartsWith("MSH"))
                {
                    string[] fields = segment.Split('|');
                    if (fields.Length > 10)
                    {
                        // Message Control ID (MSH.10 / field 9 in split)
                        return fields[9];
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns split index 8 (MSH-9) and needs at least 10 parts. Unlike the control ID lookup,
        /// it stops at the first MSH segment even if that segment is too short.
        /// </summary>
        private string ExtractMessageType(string[] segments)
        {
            foreach (string segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                    continue;

                if (segment.StartsWith("MSH"))
                {
                    string[] fields = segment.Split('|');
                    if (fields.Length > 9)
                    {
                        return fields[8];
                    }
                    break;
                }
            }
            return "";
        }

        /// <summary>
        /// Strips a leading SB and a trailing EB CR when present, then decodes the rest as UTF-8.
        /// Example: SB 'M' 'S' 'H' EB CR has length 6, so start is 1 and end is 4, giving "MSH".
        /// </summary>
        private string RemoveMllpWrapper(byte[] message)
        {
            if (message == null || message.Length < 1)
                return "";

            int start = 0;
            if (message.Length > 0 && message[0] == C10Constants.MLLP_START)
            {
                start = 1;
            }

            int end = message.Length;
            if (message.Length >= 2 && message[message.Length - 2] == C10Constants.MLLP_END && message[message.Length - 1] == C10Constants.MLLP_CR)
            {
                end = message.Length - 2;
            }

            return Encoding.UTF8.GetString(message, start, end - start);
        }

        public void Dispose()
        {
            // Stop runs first, so the loops see cancellation before the token source is disposed.
            Stop();
            _cancellationTokenSource?.Dispose();
            _listener?.Stop();
        }
    }
}
