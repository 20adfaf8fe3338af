/*
 * Keeps the NX500i settings in a JSON file beside the application and checks them before use. The
 * static manager builds the file path from the application base directory and reads, writes or
 * deletes that file with JavaScriptSerializer. Read and write failures are wrapped in an exception
 * carrying a localized message. The validator takes one configuration and collects every problem
 * it finds into a single ValidationResult instead of stopping at the first.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using AnalyzerGateway.NX500i.Constants;
using AnalyzerGateway.NX500i.Core.Configuration;
using ValidationResult = EasyAnalyzerGateway.Core.Configuration.ValidationResult;

namespace AnalyzerGateway.NX500i.Configuration
{
    public static class Nx500iConfigurationManager
    {
        private static readonly string ConfigFileName = "nx500i_config.json";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string GetConfigFilePath()
        {
            // Based on the application base directory, not the working directory, so the path
            // stays the same however the program is launched.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        public static Nx500iConfiguration LoadConfiguration()
        {
            var path = GetConfigFilePath();
            // A missing file yields null rather than an exception, so callers must handle the
            // unconfigured case themselves.
            if (!File.Exists(path)) return null;

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                return Serializer.Deserialize<Nx500iConfiguration>(json);
            }
            catch (Exception ex)
            {
                // Read and parse errors alike end up here, with the original kept as the inner
                // exception.
                throw new Exception($"Ошибка загрузки конфигурации: {ex.Message}", ex);
            }
        }

        public static void SaveConfiguration(Nx500iConfiguration config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            try
            {
                var json = Serializer.Serialize(config);
                var path = GetConfigFilePath();
                // Overwrites any existing file in full.
                File.WriteAllText(path, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка сохранения конфигурации: {ex.Message}", ex);
            }
        }

        public static void DeleteConfiguration()
        {
            var path = GetConfigFilePath();
            // Calling this when no file exists does nothing.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    public class Nx500iConfigValidator : IConfigurationValidator
    {
        private readonly Nx500iConfiguration _config;

        public Nx500iConfigValidator(Nx500iConfiguration config)
        {
            // Requiring the configuration here lets Validate read its members without null checks.
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public ValidationResult Validate()
        {
            var errors = new System.Collections.Generic.List<string>();

            // A blank address gives one error. A non-blank one must also parse as an absolute URI
            // with a host, and a parse exception is reported as a format error.
            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
            {
                errors.Add("Адрес серверной части не указан");
            }
            else
            {
                try
                {
                    var uri = new Uri(_config.ServerBaseUrl);
                    if (string.IsNullOrEmpty(uri.Host))
                    {
                        errors.Add("Некорректный адрес серверной части");
                    }
                }
                catch
                {
                    errors.Add("Некорректный формат адреса серверной части");
                }
            }

            // Ports must lie in 1..65535, so 0 or 70000 each add an error.
            if (_config.Nx500iListenPort <= 0 || _config.Nx500iListenPort > 65535)
            {
                errors.Add("Порт для приёма NX500i должен быть от 1 до 65535");
            }

            if (_config.ResultServerPort <= 0 || _config.ResultServerPort > 65535)
            {
                errors.Add("Порт сервера результатов должен быть от 1 до 65535");
            }

            // Here 0 is allowed and, per the message, turns polling off; 301 is rejected.
            if (_config.PollingIntervalSeconds < 0 || _config.PollingIntervalSeconds > 300)
            {
                errors.Add("Интервал опроса должен быть от 0 до 300 секунд (0 = отключён)");
            }

            if (_config.NotificationsPollingIntervalSeconds < Nx500iConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS ||
                _config.NotificationsPollingIntervalSeconds > Nx500iConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS)
            {
                errors.Add($"Интервал опроса уведомлений должен быть от {Nx500iConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS} до {Nx500iConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS} секунд");
            }

            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else
            {
                // Length is checked first, and the character check runs only when the length is in
                // range, so at most one equipment id error is added.
                if (_config.EquipmentId.Length < Nx500iConstants.MIN_EQUIPMENT_ID_LENGTH || _config.EquipmentId.Length > Nx500iConstants.MAX_EQUIPMENT_ID_LENGTH)
                {
                    errors.Add($"Код оборудования должен быть от {Nx500iConstants.MIN_EQUIPMENT_ID_LENGTH} до {Nx500iConstants.MAX_EQUIPMENT_ID_LENGTH} символов");
                }
                else if (!IsValidEquipmentId(_config.EquipmentId))
                {
                    errors.Add("Код оборудования содержит недопустимые символы (разрешены: A-Z, a-z, 0-9, -, _)");
                }
            }

            return new ValidationResult
            {
                IsValid = errors.Count == 0,
                Errors = errors
            };
        }

        /// <summary>
        /// Only ASCII letters, digits, hyphen and underscore pass; "NX-500_1" is valid, while a
        /// space or a Cyrillic letter fails at its first occurrence.
        /// </summary>
        private bool IsValidEquipmentId(string id)
        {
            foreach (var c in id)
            {
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                      (c >= '0' && c <= '9') || c == '-' || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
