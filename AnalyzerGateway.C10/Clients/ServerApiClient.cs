/*
 * Connects an analyzer gateway to a server in two ways: HTTP calls through one shared HttpClient
 * that carries Basic authentication, and one-shot TCP connections that deliver HL7 messages and
 * wait for an HL7 acknowledgement. Every public operation returns a ServerResponse instead of
 * throwing, and a StatusCode of 0 means no HTTP or ACK status was obtained. Pending orders are
 * read from JSON with JavaScriptSerializer and copied into RequestPost objects key by key. Sending
 * an HL7 message runs a fixed pipeline: resolve host and port, rewrite MSH-3, add MLLP framing,
 * connect with a timeout, write, read one MLLP frame back, and map its MSA status to the result.
 * Dispose releases only the HttpClient, because each TCP connection is opened and closed inside
 * its own send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Constants;
using AnalyzerGateway.C10.Hl7;
using AnalyzerGateway.C10.Models;

namespace AnalyzerGateway.C10.Clients
{
    /// <summary>
    /// Клиент для работы с API серверной части и HL7 TCP сервером
    /// </summary>
    public class ServerApiClient : IDisposable
    {
        /// <summary>
        /// Kept for the TCP send path, which reads AdapterHost, ServerBaseUrl, ResultServerPort,
        /// EquipmentId and TimeoutMs from it on every call.
        /// </summary>
        private readonly C10Configuration _config;
        /// <summary>
        /// One HttpClient serves this object's whole lifetime; its timeout and Authorization header
        /// are fixed in the constructor and apply to every HTTP call.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Base URL with trailing slashes removed, so appending "/api/..." yields a single slash;
        /// it is null when ServerBaseUrl is null.
        /// </summary>
        private readonly string _baseUrl;

        public ServerApiClient(C10Configuration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _baseUrl = config.ServerBaseUrl?.TrimEnd('/');
            
            _httpClient = new HttpClient();
            // The same TimeoutMs bounds each whole HTTP request, while the TCP path falls back to
            // a default constant when TimeoutMs is not positive.
            _httpClient.Timeout = TimeSpan.FromMilliseconds(config.TimeoutMs);
            
            // Настраиваем Basic Auth
            if (!string.IsNullOrEmpty(config.EquipmentId))
            {
                // Basic credentials use EquipmentId as both user name and password, so an id "A1"
                // is sent as the Base64 of the UTF-8 text "A1:A1"; with an empty id no
                // Authorization header is set at all.
                var authValue = Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes($"{config.EquipmentId}:{config.EquipmentId}"));
                _httpClient.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Basic", authValue);
            }
        }

        /// <summary>
        /// Проверить подключение к серверу
        /// </summary>
        public async Task<ServerResponse<bool>> TestConnectionAsync()
        {
            // Probes reachability by requesting the pending-orders endpoint and discarding a
            // successful body; Data mirrors IsSuccess, and StatusCode holds the HTTP code or 0
            // when no response arrived.
            var result = new ServerResponse<bool>();

            try
            {
                // Используем GET запрос на endpoint для получения ожидающих заданий
                var url = $"{_baseUrl}/api/research/pending/";
                var response = await _httpClient.GetAsync(url);

                result.StatusCode = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    result.IsSuccess = true;
                    result.Data = true;
                }
                else if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                {
                    // For 4xx the server's JSON "message" is preferred as the text. A body without
                    // that key makes the dictionary indexer throw, and a non-JSON body makes the
                    // serializer throw; both land in the inner catch and fall back to the reason
                    // phrase.
                    result.IsSuccess = false;
                    result.Data = false;
                    try
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var serializer = new JavaScriptSerializer();
                        dynamic jsonObj = serializer.DeserializeObject(json);
                        result.Message = jsonObj["message"]?.ToString() ?? response.ReasonPhrase ?? "";
                    }
                    catch
                    {
                        result.Message = response.ReasonPhrase ?? "";
                    }
                }
                else
                {
                    // Any other non-success code, such as 5xx or 3xx, keeps only the reason phrase
                    // and the body is not read.
                    result.IsSuccess = false;
                    result.Data = false;
                    result.Message = response.ReasonPhrase ?? "";
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Only a cancellation whose inner exception is a TimeoutException gets this fixed
                // message; other cancellations fall through to the general catch below and report
                // their own message.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = $"Таймаут при проверке соединения с серверной частью";
            }
            catch (HttpRequestException ex)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
            }
            catch (Exception ex)
            {
                // Also catches failures such as a request URL built from a null base URL, which
                // HttpClient rejects because it is not absolute and no BaseAddress is set.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Получить ожидающие задания
        /// </summary>
        public async Task<ServerResponse<List<RequestPost>>> GetPendingOrdersAsync()
        {
            // Fetches pending orders from the same endpoint TestConnectionAsync probes and returns
            // only the parsed order list; Data is non-null on every path, with an empty list on
            // failures.
            var result = new ServerResponse<List<RequestPost>>();

            try
            {
                var url = $"{_baseUrl}/api/research/pending/";
                var response = await _httpClient.GetAsync(url);

                result.StatusCode = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    // The raw body and each parsing step are written to the debug trace to show
                    // what the server actually sent.
                    var json = await response.Content.ReadAsStringAsync();
                    Debug.WriteLine($"=== GetPendingOrdersAsync ===");
                    Debug.WriteLine($"JSON response: {json}");

                    var serializer = new JavaScriptSerializer();
                    // DeserializeObject yields a Dictionary<string, object> for a JSON object, so
                    // the dynamic ContainsKey calls below work; if the body is JSON null or an
                    // array, those calls fail and the outer catch returns the exception message.
                    dynamic jsonObj = serializer.DeserializeObject(json);

                    // Status, Version, ResponseDate and Message are read only for the trace output
                    // below; callers receive just the Result list.
                    var responseObj = new ResponseGetAll
                    {
                        Status = jsonObj.ContainsKey("status") ? jsonObj["status"]?.ToString() ?? "" : "",
                        Version = jsonObj.ContainsKey("version") ? jsonObj["version"]?.ToString() ?? "" : "",
                        ResponseDate = jsonObj.ContainsKey("responseDate") ? jsonObj["responseDate"]?.ToString() ?? "" : "",
                        Message = jsonObj.ContainsKey("message") ? jsonObj["message"]?.ToString() ?? "" : "",
                        Result = new List<RequestPost>()
                    };

                    Debug.WriteLine($"Status: {responseObj.Status}, Message: {responseObj.Message}");
                    Debug.WriteLine($"jsonObj[\"result\"] type: {(jsonObj.ContainsKey("result") ? jsonObj["result"]?.GetType().Name : null) ?? "null"}");

                    // Парсинг заданий
                    if (jsonObj.ContainsKey("result") && jsonObj["result"] != null)
                    {
                        // Пробуем оба способа: как object[] и как ArrayList
                        object[] ordersArray = jsonObj["result"] as object[];
                        
                        if (ordersArray == null)
                        {
                            // Пробуем ArrayList
                            var ordersList = jsonObj["result"] as System.Collections.ArrayList;
                            if (ordersList != null)
                            {
                                ordersArray = ordersList.ToArray();
                            }
                        }

                        Debug.WriteLine($"ordersArray: {ordersArray != null}, Count: {ordersArray?.Length ?? 0}");

                        if (ordersArray != null)
                        {
                            foreach (var orderObj in ordersArray)
                            {
                                // Array items that are not JSON objects, such as numbers or
                                // strings, are skipped without any message.
                                var orderDict = orderObj as Dictionary<string, object>;
                                if (orderDict != null)
                                {
                                    // A missing key gives an empty string, but a key present with
                                    // JSON null gives null, because ?. skips ToString and there is
                                    // no fallback here.
                                    var order = new RequestPost
                                    {
                                        Version = orderDict.ContainsKey("version") ? orderDict["version"]?.ToString() : "",
                                        Uuid = orderDict.ContainsKey("uuid") ? orderDict["uuid"]?.ToString() : "",
                                        RequestDate = orderDict.ContainsKey("requestDate") ? orderDict["requestDate"]?.ToString() : "",
                                        NameOfAnimal = orderDict.ContainsKey("nameOfAnimal") ? orderDict["nameOfAnimal"]?.ToString() : "",
                                        NameOfOwner = orderDict.ContainsKey("nameOfOwner") ? orderDict["nameOfOwner"]?.ToString() : "",
                                        Status = orderDict.ContainsKey("status") ? orderDict["status"]?.ToString() : ""
                                    };

                                    // uritId может быть как число, так и строка (например, "test-pid-123")
                                    if (orderDict.ContainsKey("uritId") && orderDict["uritId"] != null)
                                    {
                                        // TryParse yields 0 when parsing fails, so a text id like
                                        // "test-pid-123" ends up as UritId 0, while 42 or "42"
                                        // both give 42. A missing or null uritId leaves UritId at
                                        // its default.
                                        long uritId;
                                        long.TryParse(orderDict["uritId"].ToString(), out uritId);
                                        order.UritId = uritId;
                                    }

                                    if (orderDict.ContainsKey("researchRequest"))
                                    {
                                        // Every entry is stored as text, and a null entry becomes
                                        // an empty string; if researchRequest is absent or not an
                                        // array, ResearchRequest is left unassigned.
                                        var researchList = orderDict["researchRequest"] as System.Collections.IList;
                                        if (researchList != null)
                                        {
                                            order.ResearchRequest = new List<string>();
                                            foreach (var item in researchList)
                                            {
                                                order.ResearchRequest.Add(item?.ToString() ?? "");
                                            }
                                        }
                                    }

                                    // Follows the same rule as the initializer above: a missing
                                    // key gives an empty string, and a present null gives null.
                                    order.BirthDate = orderDict.ContainsKey("birthDate") ? orderDict["birthDate"]?.ToString() : "";
                                    order.Gender = orderDict.ContainsKey("gender") ? orderDict["gender"]?.ToString() : "";
                                    order.Age = orderDict.ContainsKey("age") ? orderDict["age"]?.ToString() : "";
                                    order.Weight = orderDict.ContainsKey("weight") ? orderDict["weight"]?.ToString() : "";
                                    order.Hl7Message = orderDict.ContainsKey("hl7Message") ? orderDict["hl7Message"]?.ToString() : "";

                                    responseObj.Result.Add(order);
                                    Debug.WriteLine($"Parsed order: UUID={order.Uuid}, uritId={order.UritId}, Status={order.Status}");
                                }
                            }
                        }
                    }

                    Debug.WriteLine($"Total orders parsed: {responseObj.Result?.Count ?? 0}");
                    result.IsSuccess = true;
                    result.Data = responseObj.Result ?? new List<RequestPost>();
                }
                else if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                {
                    // Same 4xx handling as in TestConnectionAsync: the JSON message comes first,
                    // and the reason phrase is used on any read or parse failure.
                    result.IsSuccess = false;
                    result.Data = new List<RequestPost>();
                    try
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var serializer = new JavaScriptSerializer();
                        dynamic jsonObj = serializer.DeserializeObject(json);
                        result.Message = jsonObj["message"]?.ToString() ?? response.ReasonPhrase ?? "";
                    }
                    catch
                    {
                        result.Message = response.ReasonPhrase ?? "";
                    }
                }
                else
                {
                    result.IsSuccess = false;
                    result.Data = new List<RequestPost>();
                    result.Message = response.ReasonPhrase ?? "";
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // All error paths reset StatusCode to 0 and return an empty list, so callers can
                // iterate Data without a null check.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = new List<RequestPost>();
                result.Message = $"Таймаут при получении заданий";
            }
            catch (HttpRequestException ex)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = new List<RequestPost>();
                result.Message = ex.Message;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = new List<RequestPost>();
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Отправить HL7 сообщение на сервер (если API поддерживается)
        /// </summary>
        public async Task<ServerResponse<bool>> SendHl7MessageAsync(byte[] hl7MessageBytes)
        {
            // Sends one HL7 message over TCP to the result server and waits for its ACK. IsSuccess
            // is true only for MSA status AA; StatusCode is set to 200 for AA and 400 for any
            // other status, and stays 0 when no ACK status was obtained.
            var result = new ServerResponse<bool>();

            // Empty input is rejected before any configuration is read or any connection is
            // opened.
            if (hl7MessageBytes == null || hl7MessageBytes.Length == 0)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = "HL7 message is null or empty";
                return result;
            }

            // Параметры выбора адресата берём из конфигурации C10:
            // - AdapterHost (если задан), иначе хост из ServerBaseUrl
            // - ResultServerPort
            // - EquipmentId как фактический анализатор в MSH-3
            var targetHost = GetResultServerHost();
            // The port comes straight from configuration; values outside 1–65535 are refused
            // below, as is a missing host.
            var targetPort = _config.ResultServerPort;

            if (string.IsNullOrWhiteSpace(targetHost) || targetPort <= 0 || targetPort > 65535)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = "Адрес или порт TCP сервера не настроены";
                return result;
            }

            // Order matters here: the MSH-3 rewrite strips any MLLP framing and returns bare text,
            // so framing must be added after it, not before.
            try
            {
                // Подготавливаем сообщение:
                // 1) Замена MSH-3 на EquipmentId (если задано)
                var payload = EnsureAnalyzerIdInMsh3(hl7MessageBytes, _config.EquipmentId);
                // 2) Обернём в MLLP, если ещё не обёрнуто
                payload = EnsureMllpWrapped(payload);

                // A new connection is opened for each message and disposed when the send finishes,
                // whether it succeeds or throws.
                using (var client = new TcpClient())
                {
                    // This value is reused for connecting, for the stream's read and write
                    // timeouts and for the whole ACK read; zero or negative falls back to the
                    // default constant.
                    var timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : C10Constants.DEFAULT_CONNECTION_TIMEOUT_MS;

                    // ConnectAsync takes no timeout here, so it races a delay. If the delay wins,
                    // the TimeoutException is caught below and becomes the result message, and
                    // leaving the using block disposes the client.
                    var connectTask = client.ConnectAsync(targetHost, targetPort);
                    var connectCompleted = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));
                    if (connectCompleted != connectTask)
                    {
                        throw new TimeoutException($"Таймаут подключения к TCP серверу ({timeoutMs} мс)");
                    }

                    // Awaiting the finished task rethrows its failure, such as a SocketException
                    // for a refused connection, into the catches below.
                    await connectTask;

                    using (var stream = client.GetStream())
                    {
                        stream.ReadTimeout = timeoutMs;
                        stream.WriteTimeout = timeoutMs;

                        // Отправляем HL7 (MLLP-обёрнутое) сообщение
                        await stream.WriteAsync(payload, 0, payload.Length);
                        await stream.FlushAsync();

                        // Ожидаем ACK (MSA) в ответ
                        var ackBytes = await ReadMllpMessageAsync(stream, timeoutMs);

                        // An empty frame means the server closed the connection before sending
                        // anything.
                        if (ackBytes == null || ackBytes.Length == 0)
                        {
                            result.IsSuccess = false;
                            result.StatusCode = 0;
                            result.Data = false;
                            result.Message = "ACK не получен";
                            return result;
                        }

                        // ParseAck returns null when no MSA segment is found, and a blank status
                        // is treated the same way.
                        var ack = ParseAck(ackBytes);
                        if (ack == null || string.IsNullOrWhiteSpace(ack.Status))
                        {
                            result.IsSuccess = false;
                            result.StatusCode = 0;
                            result.Data = false;
                            result.Message = "Не удалось распарсить ACK";
                            return result;
                        }

                        // AA is compared case-insensitively. AE, AR or any other code counts as a
                        // rejection, and its MSA text, when present, becomes the message.
                        if (string.Equals(ack.Status, "AA", StringComparison.OrdinalIgnoreCase))
                        {
                            result.IsSuccess = true;
                            result.StatusCode = 200;
                            result.Data = true;
                            result.Message = ack.Message;
                        }
                        else
                        {
                            result.IsSuccess = false;
                            result.StatusCode = 400;
                            result.Data = false;
                            result.Message = !string.IsNullOrWhiteSpace(ack.Message)
                                ? ack.Message
                                : "ACK статус: " + ack.Status;
                        }
                    }
                }
            }
            catch (TimeoutException ex)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
            }
            catch (OperationCanceledException)
            {
                // Raised when the ACK reader's token expires, so it reports an ACK wait timeout;
                // connect timeouts take the TimeoutException branch above.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = $"Таймаут ожидания ACK от TCP сервера";
            }
            catch (SocketException ex)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Оборачивает HL7 сообщение в MLLP (VT + ... + FS + CR), если оно не обернуто.
        /// Если сообщение уже выглядит как MLLP-фрейм, возвращает его без изменений.
        /// </summary>
        private static byte[] EnsureMllpWrapped(byte[] hl7MessageBytes)
        {
            const byte VT = 0x0B; // Vertical Tab
            const byte FS = 0x1C; // File Separator
            const byte CR = 0x0D; // Carriage Return

            if (hl7MessageBytes == null || hl7MessageBytes.Length == 0)
            {
                return hl7MessageBytes;
            }

            // Простейшая проверка: начало + конец
            bool hasVtStart = hl7MessageBytes[0] == VT;
            // The Length >= 2 test guards the index, so a one-byte message can never count as
            // framed and always gets wrapped. Only the first byte and the last two are examined.
            bool hasFsEnd = hl7MessageBytes.Length >= 2 &&
                            hl7MessageBytes[hl7MessageBytes.Length - 2] == FS &&
                            hl7MessageBytes[hl7MessageBytes.Length - 1] == CR;

            if (hasVtStart && hasFsEnd)
            {
                return hl7MessageBytes;
            }

            // Иначе оборачиваем: VT + [message] + CR + FS + CR
            var list = new List<byte>(hl7MessageBytes.Length + 3);
            list.Add(VT);
            list.AddRange(hl7MessageBytes);
            // A trailing CR ends the last HL7 segment. It is added only when missing, so an
            // already terminated segment is not followed by an empty one.
            if (hl7MessageBytes[hl7MessageBytes.Length - 1] != CR)
            {
                list.Add(CR);
            }
            list.Add(FS);
            list.Add(CR);

            return list.ToArray();
        }

        /// <summary>
        /// Заменяет поле MSH-3 (Sending Application) на идентификатор анализатора.
        /// </summary>
        private static byte[] EnsureAnalyzerIdInMsh3(byte[] hl7MessageBytes, string analyzerId)
        {
            if (hl7MessageBytes == null || hl7MessageBytes.Length == 0)
            {
                return hl7MessageBytes;
            }

            // With no analyzer id, or input that does not start with an MSH segment, the original
            // bytes come back untouched, MLLP framing included.
            if (string.IsNullOrWhiteSpace(analyzerId))
            {
                return hl7MessageBytes;
            }

            // Because the rewrite works on unwrapped text, its result carries no framing whenever
            // the replacement happens.
            var message = C10Hl7Parser.RemoveMllpWrapper(hl7MessageBytes);
            // Splitting on both CR and LF with empty entries removed turns CRLF or LF segment
            // endings into plain CR on output and drops blank lines.
            var lines = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || !lines[0].StartsWith("MSH|", StringComparison.Ordinal))
            {
                return hl7MessageBytes;
            }

            // In "MSH|^~\&|APP|FAC", index 0 is "MSH", index 1 holds the encoding characters
            // (MSH-2, since the bar itself is MSH-1), and index 2, "APP", is MSH-3. A header with
            // fewer than three parts has no MSH-3 to replace.
            var fields = lines[0].Split('|');
            if (fields.Length < 3)
            {
                return hl7MessageBytes;
            }

            // MSH-3 — индекс 2
            fields[2] = analyzerId;
            lines[0] = string.Join("|", fields);

            // Segments are joined with CR, a final CR is appended, and the text is encoded back to
            // bytes as UTF-8.
            var updated = string.Join("\r", lines) + "\r";
            return System.Text.Encoding.UTF8.GetBytes(updated);
        }

        /// <summary>
        /// Асинхронно читает один MLLP-фрейм из NetworkStream.
        /// </summary>
        private static async Task<byte[]> ReadMllpMessageAsync(NetworkStream stream, int timeoutMs)
        {
            // The token is created once, so timeoutMs bounds the read of the whole frame across
            // all chunks, not each single read.
            using (var cts = new CancellationTokenSource(timeoutMs))
            using (var ms = new System.IO.MemoryStream())
            {
                var buffer = new byte[1024];

                // Читаем, пока не дойдём до конца MLLP (FS + CR)
                while (true)
                {
                    // NetworkStream.ReadAsync heeds neither the token nor ReadTimeout once the read
                    // has started, so the read races a delay on the same token; when the token
                    // fires, the OperationCanceledException reaches the caller's ACK-timeout branch.
                    var readTask = stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                    await Task.WhenAny(readTask, Task.Delay(Timeout.Infinite, cts.Token));
                    cts.Token.ThrowIfCancellationRequested();
                    var bytesRead = await readTask;
                    // Zero bytes means the peer closed the stream; whatever was gathered, possibly
                    // nothing, is returned as it is.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    ms.Write(buffer, 0, bytesRead);

                    // The tail check needs at least two bytes. Testing the accumulated data
                    // instead of the last chunk also catches an FS and CR that arrive split across
                    // two reads.
                    if (ms.Length < 2)
                    {
                        continue;
                    }

                    // Проверяем конец фрейма: FS(0x1C) + CR(0x0D)
                    var data = ms.GetBuffer();
                    var len = (int)ms.Length;
                    if (data[len - 2] == C10Constants.MLLP_END && data[len - 1] == C10Constants.MLLP_CR)
                    {
                        break;
                    }
                }

                // ToArray copies exactly the bytes written, framing included; ParseAck strips the
                // framing later.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Парсит ACK-сообщение (MSA|AA / MSA|AE / MSA|AR от сервера).
        /// </summary>
        private static AckInfo ParseAck(byte[] ackBytes)
        {
            try
            {
                // Lines are scanned for the first segment starting with MSA, matched
                // case-insensitively; other segments such as MSH are ignored.
                var ackMessage = C10Hl7Parser.RemoveMllpWrapper(ackBytes);
                var lines = ackMessage.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in lines)
                {
                    if (line.StartsWith("MSA|", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = line.Split('|');
                        // For "MSA|AA|MSG01|Accepted" the parts are "MSA", "AA", "MSG01" and
                        // "Accepted", so Status is "AA" and Message is "Accepted"; the control id
                        // at index 2 is not kept. A short segment like "MSA|AE" leaves Message
                        // null.
                        var status = parts.Length > 1 ? parts[1] : null;
                        var message = parts.Length > 3 ? parts[3] : null;
                        return new AckInfo(status, message);
                    }
                }
            }
            catch
            {
                // Игнорируем ошибки парсинга, вернём null
            }

            // Reached when no MSA segment exists or parsing threw; the caller treats null as an
            // ACK it could not parse.
            return null;
        }

        /// <summary>
        /// Результат парсинга ACK сообщения от TCP сервера.
        /// </summary>
        private class AckInfo
        {
            /// <summary>
            /// Immutable holder: both values are set once in the constructor and either may be
            /// null.
            /// </summary>
            public string Status { get; }
            public string Message { get; }

            public AckInfo(string status, string message)
            {
                Status = status;
                Message = message;
            }
        }

        /// <summary>
        /// Хост сервера результатов для отправки HL7-сообщений.
        /// Предпочитает явно настроенный AdapterHost; при его отсутствии
        /// берёт хост из ServerBaseUrl.
        /// </summary>
        private string GetResultServerHost()
        {
            // An explicit AdapterHost wins even when ServerBaseUrl points somewhere else.
            if (!string.IsNullOrWhiteSpace(_config.AdapterHost))
            {
                return _config.AdapterHost;
            }

            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
            {
                return null;
            }

            // Only the host part is taken; the base URL's scheme, port and path are dropped,
            // because the port comes from ResultServerPort. A relative or malformed URL gives
            // null, which the caller reports as an unconfigured address.
            if (Uri.TryCreate(_config.ServerBaseUrl, UriKind.Absolute, out var uri))
            {
                return uri.Host;
            }

            return null;
        }

        public void Dispose()
        {
            // Only the HttpClient is held between calls, since TCP clients live inside each send.
            // HTTP methods called after this fail, and their catch blocks report the failure.
            _httpClient?.Dispose();
        }
    }
}
