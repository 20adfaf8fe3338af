/*
 * Creates and owns the HTTP client behind the notification transport until Dispose. The
 * constructor resolves the server base URL and throws InvalidOperationException when none can be
 * formed. It then applies the timeout, adds Basic authentication from EquipmentId when one is set,
 * and wraps the client in the ClientNotificationTransport exposed as Transport.
 */
using System;
using System.Net.Http.Headers;
using System.Text;
using AnalyzerGateway.MindrayBC2800Vet.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Api;

namespace AnalyzerGateway.MindrayBC2800Vet.Notifications
{
    internal sealed class MindrayBC2800VetNotificationTransportHost : IDisposable
    {
        private readonly System.Net.Http.HttpClient _httpClient;

        public MindrayBC2800VetNotificationTransportHost(MindrayBC2800VetAdapterConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            string baseUrl = ResolveNotificationBaseUrl(config);
            if (string.IsNullOrEmpty(baseUrl))
                throw new InvalidOperationException(
                    "Не задан URL HTTP API для уведомлений: укажите «URL HTTP API» или «Порт HTTP API» (не порт HL7).");

            _httpClient = new System.Net.Http.HttpClient();
            // A zero or negative TimeoutMs falls back to 30000 ms, that is, 30 seconds.
            _httpClient.Timeout = TimeSpan.FromMilliseconds(config.TimeoutMs > 0 ? config.TimeoutMs : 30000);

            if (!string.IsNullOrEmpty(config.EquipmentId))
            {
                // The equipment ID serves as both user name and password, joined by a colon and
                // Base64-encoded from UTF-8.
                string authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.EquipmentId}:{config.EquipmentId}"));
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authValue);
            }

            Transport = new ClientNotificationTransport(_httpClient, baseUrl);
        }

        public IClientNotificationTransport Transport { get; }

        internal static string ResolveNotificationBaseUrl(MindrayBC2800VetAdapterConfiguration config)
        {
            if (config == null) return null;

            if (!string.IsNullOrWhiteSpace(config.NotificationServerBaseUrl))
                return config.NotificationServerBaseUrl.Trim().TrimEnd('/');

            if (!string.IsNullOrWhiteSpace(config.AdapterHost) && config.AdapterHttpPort > 0)
                return $"http://{config.AdapterHost.Trim()}:{config.AdapterHttpPort}";

            if (!string.IsNullOrWhiteSpace(config.BaseUrl))
            {
                string trimmed = config.BaseUrl.Trim().TrimEnd('/');
                if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return trimmed;
            }

            return null;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
