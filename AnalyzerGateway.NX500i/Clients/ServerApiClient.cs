/*
 * Fetches pending orders from the server over HTTP and sends HL7 results over a raw TCP
 * connection, reading back one acknowledgement frame. GetPendingOrdersAsync maps each JSON object
 * in the envelope's "result" array to a RequestPost and passes it to OmlDsrParser before
 * collecting it. SendHl7MessageAsync writes the caller's bytes unchanged, reads one frame through
 * ReadMllpMessage and turns the MSA segment into a ServerResponse. Errors inside either method's
 * try block are caught and reported through Message rather than thrown. The one HttpClient carries
 * the Basic header and timeout and is shared with the notification transports built here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AnalyzerGateway.NX500i.Configuration;
using AnalyzerGateway.NX500i.Constants;
using AnalyzerGateway.NX500i.Hl7;
using AnalyzerGateway.NX500i.Models;
using EasyAnalyzerGateway.ClientNotifications.Api;

namespace AnalyzerGateway.NX500i.Clients
{
    /// <summary>
    /// Клиент серверной части: задания по HTTP (Basic EquipmentId:EquipmentId),
    /// результаты HL7 (MLLP) на ResultServerPort хоста из ServerBaseUrl
    /// </summary>
    public class ServerApiClient : IDisposable
    {
        private readonly Nx500iConfiguration _config;
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ServerApiClient(Nx500iConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Trimming the trailing slash keeps joined paths such as "/api/research/pending/" from
            // getting a double slash.
            _baseUrl = config.ServerBaseUrl?.TrimEnd('/');
            _httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(TimeoutMs) };
            if (!string.IsNullOrEmpty(config.EquipmentId))
            {
                var authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.EquipmentId}:{config.EquipmentId}"));
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authValue);
            }
        }

        /// <summary>
        /// A non-positive setting falls back to 30000 ms, and the same value bounds the HTTP
        /// request, the TCP connect wait and each socket read.
        /// </summary>
        private int TimeoutMs => _config.TimeoutMs > 0 ? _config.TimeoutMs : 30000;

        /// <summary>
        /// Транспорт уведомлений клиента на том же HttpClient (авторизация и таймаут те же)
        /// </summary>
        public ClientNotificationTransport CreateNotificationTransport()
        {
            // The transport reuses this HttpClient, so it stops working once Dispose has run.
            return new ClientNotificationTransport(_httpClient, _baseUrl);
        }

        /// <summary>
        /// Получить ожидающие задания
        /// </summary>
        public async Task<ServerResponse<List<RequestPost>>> GetPendingOrdersAsync()
        {
            // Data starts as an empty list, so callers get a non-null list even when the call
            // fails.
            var result = new ServerResponse<List<RequestPost>> { Data = new List<RequestPost>() };
            try
            {
                using (var response = await _httpClient.GetAsync($"{_baseUrl}/api/research/pending/"))
                {
                    result.StatusCode = (int)response.StatusCode;
                    var json = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // An error body may not be JSON, so a parse failure is ignored; the
                        // message then falls back to the reason phrase and finally to an empty
                        // string.
                        try { result.Message = Field(ParseJson(json), "message"); } catch { }
                        result.Message = result.Message ?? response.ReasonPhrase ?? "";
                        return result;
                    }

                    var envelope = ParseJson(json);
                    // JavaScriptSerializer returns JSON arrays as object[], which passes the
                    // IEnumerable test; a missing or non-array "result" yields no orders but still
                    // counts as success.
                    var orders = envelope != null && envelope.TryGetValue("result", out var list) ? list as IEnumerable : null;
                    // Items that are not JSON objects are skipped.
                    foreach (var item in (orders ?? new object[0]).OfType<Dictionary<string, object>>())
                    {
                        // uritId может прийти числом или строкой; нечисловой даёт 0
                        long.TryParse(Field(item, "uritId"), out var uritId);
                        // ResearchRequest is null when the key is absent or not an array;
                        // otherwise each code is turned into a string, with null elements becoming
                        // "".
                        var order = new RequestPost
                        {
                            Version = Field(item, "version"),
                            Uuid = Field(item, "uuid"),
                            RequestDate = Field(item, "requestDate"),
                            NameOfAnimal = Field(item, "nameOfAnimal"),
                            NameOfOwner = Field(item, "nameOfOwner"),
                            ResearchRequest = item.TryGetValue("researchRequest", out var codes) && codes is IList codeList
                                ? codeList.Cast<object>().Select(c => c?.ToString() ?? "").ToList() : null,
                            BirthDate = Field(item, "birthDate"),
                            Gender = Field(item, "gender"),
                            Age = Field(item, "age"),
                            Weight = Field(item, "weight"),
                            Status = Field(item, "status"),
                            UritId = uritId,
                            Hl7Message = Field(item, "hl7Message")
                        };
                        OmlDsrParser.EnrichFromHl7Message(order);
                        result.Data.Add(order);
                    }
                    // This is set only after every item is mapped, so an exception partway through
                    // leaves partial Data with the success flag unset.
                    result.IsSuccess = true;
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as TaskCanceledException; this handler must
                // come before the general one to get its own message.
                result.StatusCode = 0;
                result.Message = "Таймаут при получении заданий";
            }
            catch (Exception ex)
            {
                result.StatusCode = 0;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Отправить HL7 (MLLP) на сервер результатов и разобрать ACK: AA — успех (200), иначе 400
        /// </summary>
        public async Task<ServerResponse<bool>> SendHl7MessageAsync(byte[] hl7MessageBytes)
        {
            var result = new ServerResponse<bool>();
            if (hl7MessageBytes == null || hl7MessageBytes.Length == 0)
            {
                result.Message = "HL7 message is null or empty";
                return result;
            }

            Uri.TryCreate(_config.ServerBaseUrl ?? "", UriKind.Absolute, out var uri);
            if (uri == null || _config.ResultServerPort <= 0 || _config.ResultServerPort > 65535)
            {
                result.Message = "Адрес или порт TCP сервера не настроены";
                return result;
            }

            try
            {
                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync(uri.Host, _config.ResultServerPort);
                    // ConnectAsync has no timeout of its own, so it is raced against a delay; the
                    // thrown exception is caught below.
                    if (await Task.WhenAny(connectTask, Task.Delay(TimeoutMs)) != connectTask)
                        throw new TimeoutException($"Таймаут подключения к TCP серверу ({TimeoutMs} мс)");
                    // Awaiting the finished task surfaces any connection error.
                    await connectTask;

                    using (var stream = client.GetStream())
                    {
                        stream.ReadTimeout = TimeoutMs;
                        await stream.WriteAsync(hl7MessageBytes, 0, hl7MessageBytes.Length);
                        await stream.FlushAsync();

                        // Синхронное чтение соблюдает ReadTimeout
                        var ackBytes = await Task.Run(() => ReadMllpMessage(stream));
                        // The framing is stripped, the reply is split into segments on CR or LF,
                        // and the first MSA segment is split into fields, where field 1 is the
                        // acknowledgement code and field 3 is the text.
                        var msa = Nx500iHl7Helper.RemoveMllpWrapper(ackBytes)
                            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .FirstOrDefault(line => line.StartsWith("MSA|", StringComparison.OrdinalIgnoreCase))?.Split('|');
                        if (msa == null || msa.Length < 2 || string.IsNullOrWhiteSpace(msa[1]))
                        {
                            // An empty read means the peer closed the connection without replying.
                            result.Message = ackBytes.Length == 0 ? "ACK не получен" : "Не удалось распарсить ACK";
                            return result;
                        }

                        result.IsSuccess = result.Data = string.Equals(msa[1], "AA", StringComparison.OrdinalIgnoreCase);
                        result.StatusCode = result.IsSuccess ? 200 : 400;
                        var text = msa.Length > 3 ? msa[3] : null;
                        // "MSA|AE|42|Bad value" gives Data false, 400 and "Bad value"; "MSA|AR|42"
                        // gives "ACK статус: AR"; for AA the text field is used as it is, even if
                        // null.
                        result.Message = result.IsSuccess || !string.IsNullOrWhiteSpace(text) ? text : "ACK статус: " + msa[1];
                    }
                }
            }
            catch (Exception ex)
            {
                result.StatusCode = 0;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Читает один MLLP-кадр (до FS) или до закрытия соединения
        /// </summary>
        private static byte[] ReadMllpMessage(NetworkStream stream)
        {
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[1024];
                int read;
                // Reading stops once the collected bytes contain the end marker or the peer closes
                // the connection; bytes after the marker in the same read are kept, and a read
                // timeout surfaces as an exception caught by the caller.
                while (Array.IndexOf(ms.ToArray(), Nx500iConstants.MLLP_END) < 0 && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, read);
                return ms.ToArray();
            }
        }

        private static Dictionary<string, object> ParseJson(string json)
        {
            // Returns null when the top-level JSON is not an object and throws on malformed input.
            return new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        }

        private static string Field(Dictionary<string, object> obj, string key)
        {
            // A null dictionary or a missing key gives null, and a number comes back as its string
            // form.
            return obj != null && obj.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
