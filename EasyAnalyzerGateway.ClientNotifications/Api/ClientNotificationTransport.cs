/*
 * Fetches pending server notifications over HTTP and turns the JSON envelope into
 * ClientNotification objects. The body is always read and parsed first, so an error response can
 * report the server's own message. After that, only dictionary items in "result" that have a
 * non-empty id are kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EasyAnalyzerGateway.ClientNotifications.Data;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Lets the polling service fetch notifications without knowing the HTTP or envelope format.
    /// </summary>
    public interface IClientNotificationTransport
    {
        /// <summary>Ожидающие уведомления сервера; при ошибке связи или ответа бросает исключение.</summary>
        Task<List<ClientNotification>> GetPendingAsync(string appVersion);
    }

    /// <summary>
    /// GET {baseUrl}/api/notifications/pending/?appVersion=… ; ответ в том же конверте, что и
    /// /api/research/pending/: {"status","version","responseDate","message","result":[…]}.
    /// Basic-авторизацию и таймаут задаёт HttpClient вызывающего.
    /// </summary>
    public sealed class ClientNotificationTransport : IClientNotificationTransport
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ClientNotificationTransport(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _baseUrl = baseUrl?.TrimEnd('/');
        }

        public async Task<List<ClientNotification>> GetPendingAsync(string appVersion)
        {
            // A null version is sent as an empty appVersion value, and the version is URL-escaped.
            var url = $"{_baseUrl}/api/notifications/pending/?appVersion={Uri.EscapeDataString(appVersion ?? "")}";
            using (var response = await _httpClient.GetAsync(url).ConfigureAwait(false))
            {
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Dictionary<string, object> envelope = null;
                // JSON that cannot be parsed is ignored only for a failed status, which is then
                // reported below; on a success status the parse exception propagates to the
                // caller. Valid JSON that is not an object leaves envelope null.
                try { envelope = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
                catch (ArgumentException) when (!response.IsSuccessStatusCode) { }

                // The error text uses the envelope's "message" if there is one, otherwise the HTTP
                // reason phrase, for example "HTTP 500: Internal Server Error".
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(
                        $"HTTP {(int)response.StatusCode}: {Field(envelope, "message") ?? response.ReasonPhrase}");

                // result приходит как object[] (или ArrayList); элементы не-объекты и без id пропускаются.
                var items = envelope != null && envelope.TryGetValue("result", out var result) ? result as IEnumerable : null;
                // A missing or non-list "result" gives an empty list.
                return (items ?? new object[0]).OfType<Dictionary<string, object>>()
                    .Where(item => !string.IsNullOrEmpty(Field(item, "id")))
                    .Select(item => new ClientNotification
                    {
                        Id = Field(item, "id"),
                        Title = Field(item, "title") ?? "",
                        Message = Field(item, "message") ?? "",
                        CreatedAt = Field(item, "createdAt") ?? "",
                        IsVisual = !(item.TryGetValue("isVisual", out var visual) && visual is bool b && !b)
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Returns null for a null object, a missing key or a null value; other values go through
        /// ToString, so an id of 42 becomes "42".
        /// </summary>
        private static string Field(Dictionary<string, object> obj, string key)
        {
            return obj != null && obj.TryGetValue(key, out var value) ? value?.ToString() : null;
        }
    }
}
