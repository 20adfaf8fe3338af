/*
 * Sends one analysis result per call over a new TCP connection. Hl7MessageBuilder frames the
 * message, it is written, and the reply is collected until the MLLP end bytes or connection close;
 * ParseAckResponse then turns the reply into a SendResult. Failures, including the timeout, come
 * back as a SendResult with Success false and Status Unknown rather than as exceptions.
 * ParseAckResponse is static and also accepts ACK text on its own.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Клиент адаптера: ORU^R01 по TCP в MLLP-обёртке, ответ - ACK (MSA)
    /// </summary>
    public class RemoteAdapterClient : IRemoteAdapterClient
    {
        private readonly AdapterConfiguration _config;

        public RemoteAdapterClient(AdapterConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task<SendResult> SendResultAsync(AnalysisResult result)
        {
            // One deadline covers the whole exchange: connect, write and ACK read together.
            var timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : 30000;
            using (var client = new TcpClient())
            using (var cts = new CancellationTokenSource(timeoutMs))
            // По таймауту сокет закрывается: это прерывает и подключение, и ожидание ACK
            using (cts.Token.Register(client.Close))
            {
                try
                {
                    // A null result fails here, and the catch below turns it into a failed
                    // SendResult.
                    var payload = Hl7MessageBuilder.BuildHl7Message(result, result.SpecimenId, _config.EquipmentId);
                    await client.ConnectAsync(_config.AdapterHost, _config.AdapterPort);
                    var stream = client.GetStream();
                    await stream.WriteAsync(payload, 0, payload.Length);

                    // Читаем ACK до конца MLLP-фрейма (FS + CR) или закрытия соединения
                    var ms = new MemoryStream();
                    var buffer = new byte[1024];
                    int bytesRead;
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, bytesRead);
                        // GetBuffer returns the backing array without copying, and that array can
                        // be longer than the data, so the frame end is checked against ms.Length.
                        var data = ms.GetBuffer();
                        // The check runs over all bytes received so far, so FS and CR arriving in
                        // separate reads still end the loop.
                        if (ms.Length >= 2 && data[ms.Length - 2] == 0x1C && data[ms.Length - 1] == 0x0D)
                            break;
                    }

                    if (ms.Length == 0)
                        return new SendResult { Success = false, Status = AckStatus.Unknown, Message = "ACK не получен" };
                    return ParseAckResponse(Encoding.UTF8.GetString(ms.ToArray()));
                }
                catch (Exception ex)
                {
                    // After the token closes the socket, the pending call fails with a socket or
                    // disposal error whose text says nothing about the timeout, so that text is
                    // replaced.
                    var message = cts.IsCancellationRequested
                        ? $"Таймаут обмена с адаптером {_config.AdapterHost}:{_config.AdapterPort} ({timeoutMs} мс)"
                        : ex.Message;
                    return new SendResult { Success = false, Status = AckStatus.Unknown, Message = message };
                }
            }
        }

        /// <summary>
        /// Разбирает ACK (с MLLP-обёрткой или без): MSA-1 -> Status, MSA-2 -> AckControlId, MSA-3 -> Message.
        /// </summary>
        public static SendResult ParseAckResponse(string ack)
        {
            var sendResult = new SendResult { Status = AckStatus.Unknown, RawAck = ack, Message = "Не удалось распарсить ACK" };
            // Framing characters are trimmed only at the ends; splitting on CR or LF with empty
            // entries removed handles CR, LF and CRLF line endings.
            var lines = (ack ?? string.Empty).Trim('\x0B', '\x1C', '\r', '\n').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (!line.StartsWith("MSA|", StringComparison.OrdinalIgnoreCase))
                    continue;
                var parts = line.Split('|');
                var code = parts.Length > 1 ? parts[1].Trim() : "";
                // An unparseable code leaves Status as Unknown and Success as false.
                if (Enum.TryParse(code, true, out AckStatus status))
                    sendResult.Status = status;
                sendResult.Success = sendResult.Status == AckStatus.AA;
                sendResult.AckControlId = parts.Length > 2 ? parts[2] : null;
                // Example: "MSA|AA|42" gives Status AA, Success true and AckControlId "42", and,
                // because MSA-3 is missing, a Message built from the code.
                sendResult.Message = parts.Length > 3 && !string.IsNullOrWhiteSpace(parts[3]) ? parts[3] : "ACK статус: " + code;
                break;
            }
            return sendResult;
        }
    }
}
