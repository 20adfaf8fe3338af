/*
 * Holds one HttpClient built from the configuration: base URL without trailing slashes, a timeout,
 * and optional Basic credentials. That client serves every request, including the notification
 * transport handed out here. GetPendingOrdersAsync fetches the pending orders, parses the JSON
 * envelope with JavaScriptSerializer and maps each object in its "result" array through
 * ToRequestPost. TestConnectionAsync reuses that call and reduces it to a success flag. Failures
 * are reported through the returned ServerResponse rather than thrown, with StatusCode 0 when no
 * usable HTTP answer was obtained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AnalyzerGateway.EasyRA.Configuration;
using AnalyzerGateway.EasyRA.Constants;
using AnalyzerGateway.EasyRA.Models;
using EasyAnalyzerGateway.ClientNotifications.Api;

namespace AnalyzerGateway.EasyRA.Clients
{
    /// <summary>
    /// Клиент REST API серверной части: ожидающие задания и проверка соединения
    /// </summary>
    public class ServerApiClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ServerApiClient(EasyRaConfiguration config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            // Trailing slashes are trimmed because the request paths begin with "/", which would
            // otherwise produce a double slash; a null ServerBaseUrl stays null.
            _baseUrl = config.ServerBaseUrl?.TrimEnd('/');
            // A zero or negative TimeoutMs falls back to the default; for example, TimeoutMs 0
            // gives DEFAULT_CONNECTION_TIMEOUT_MS.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(config.TimeoutMs > 0 ? config.TimeoutMs : EasyRaConstants.DEFAULT_CONNECTION_TIMEOUT_MS) };

            // Basic Auth: код оборудования как имя пользователя и пароль
            if (!string.IsNullOrEmpty(config.EquipmentId))
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.EquipmentId}:{config.EquipmentId}")));
        }

        /// <summary>
        /// Транспорт уведомлений клиента на том же HttpClient (авторизация и таймаут те же)
        /// </summary>
        public ClientNotificationTransport CreateNotificationTransport()
        {
            // The transport shares this HttpClient, so it must not be used after this client is
            // disposed.
            return new ClientNotificationTransport(_httpClient, _baseUrl);
        }

        /// <summary>
        /// Проверить подключение к серверу (тот же endpoint, что и для заданий)
        /// </summary>
        public async Task<ServerResponse<bool>> TestConnectionAsync()
        {
            // A connection test costs a full pending-orders request, with the same timeout and
            // authorization.
            var pending = await GetPendingOrdersAsync();
            // Data mirrors IsSuccess, so a 4xx or 5xx answer counts as a failed connection even
            // though the server replied.
            return new ServerResponse<bool>
            {
                IsSuccess = pending.IsSuccess,
                StatusCode = pending.StatusCode,
                Data = pending.IsSuccess,
                Message = pending.Message
            };
        }

        /// <summary>
        /// Получить ожидающие задания: GET {ServerBaseUrl}/api/research/pending/
        /// </summary>
        public async Task<ServerResponse<List<RequestPost>>> GetPendingOrdersAsync()
        {
            // Data starts as an empty list, so callers get an empty list, never null, on every
            // failure path.
            var result = new ServerResponse<List<RequestPost>> { Data = new List<RequestPost>() };
            try
            {
                using (var response = await _httpClient.GetAsync($"{_baseUrl}/api/research/pending/"))
                {
                    result.StatusCode = (int)response.StatusCode;
                    result.Message = response.ReasonPhrase ?? "";
                    // The body is read for every status, because error responses may carry a JSON
                    // "message".
                    var json = await response.Content.ReadAsStringAsync();
                    Dictionary<string, object> envelope = null;
                    try
                    {
                        // The cast yields null when the top level is valid JSON but not an object,
                        // such as an array, which leaves envelope null just like unparseable text.
                        envelope = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                    }
                    catch (ArgumentException)
                    {
                        // Не JSON — остаётся ReasonPhrase
                    }

                    // Success depends only on the HTTP status, so a 2xx reply whose body lacks a
                    // "result" list still succeeds with no orders.
                    result.IsSuccess = response.IsSuccessStatusCode;
                    // Для 4xx сообщение сервера важнее ReasonPhrase
                    if (!result.IsSuccess && result.StatusCode >= 400 && result.StatusCode < 500 && envelope != null && envelope.TryGetValue("message", out var message) && message != null)
                        result.Message = message.ToString();
                    if (result.IsSuccess && envelope != null && envelope.TryGetValue("result", out var orders) && orders is IEnumerable list)
                    {
                        foreach (var item in list)
                        {
                            // Элементы, не являющиеся JSON-объектами, пропускаются
                            if (item is Dictionary<string, object> order)
                                result.Data.Add(ToRequestPost(order));
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as TaskCanceledException; StatusCode is reset to
                // 0 even if a status had already been recorded before the body read timed out.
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

        private static RequestPost ToRequestPost(Dictionary<string, object> order)
        {
            // A missing key gives "" while a key present with a null value gives null, so the two
            // cases reach RequestPost differently.
            string Text(string key) => order.TryGetValue(key, out var value) ? value?.ToString() : "";

            // uritId может быть числом или строкой; нечисловое значение даёт 0
            long.TryParse(Text("uritId"), out long uritId);
            // A researchRequest that is not a list leaves ResearchRequest null rather than empty;
            // null entries inside the list become "".
            var tests = order.TryGetValue("researchRequest", out var research) ? research as IList : null;
            return new RequestPost
            {
                Version = Text("version"),
                Uuid = Text("uuid"),
                RequestDate = Text("requestDate"),
                NameOfAnimal = Text("nameOfAnimal"),
                NameOfOwner = Text("nameOfOwner"),
                Status = Text("status"),
                UritId = uritId,
                ResearchRequest = tests?.Cast<object>().Select(t => t?.ToString() ?? "").ToList(),
                BirthDate = Text("birthDate"),
                Gender = Text("gender"),
                Age = Text("age"),
                Weight = Text("weight"),
                Hl7Message = Text("hl7Message")
            };
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
