/*
 * Checks a C10Configuration for the settings the plugin needs: the server URL, the analyzer host
 * and port, the polling interval and the equipment code. Validate runs every check and collects
 * all problems as messages instead of stopping at the first. IsValidEquipmentId supplies the
 * character rule for the equipment code.
 */
using System;
using System.Collections.Generic;
using AnalyzerGateway.C10.Constants;
using AnalyzerGateway.C10.Core.Configuration;
using ValidationResult = EasyAnalyzerGateway.Core.Configuration.ValidationResult;

namespace AnalyzerGateway.C10.Configuration
{
    /// <summary>
    /// Валидатор конфигурации для C10 плагина
    /// </summary>
    public class C10ConfigValidator : IConfigurationValidator
    {
        private readonly C10Configuration _config;

        public C10ConfigValidator(C10Configuration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// IsValid is true only when no check added an error, so Errors can be shown to the user as
        /// is.
        /// </summary>
        public ValidationResult Validate()
        {
            var errors = new List<string>();

            // Валидация URL сервера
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

            // Валидация IP адреса анализатора
            if (string.IsNullOrWhiteSpace(_config.AnalyzerHost))
            {
                // The analyzer host is only checked for being non-blank. Its format is not
                // validated here.
                errors.Add("Адрес анализатора C10 не указан");
            }

            // Валидация порта
            if (_config.AnalyzerPort <= 0 || _config.AnalyzerPort > 65535)
            {
                // Both bounds are inclusive: 1 and 65535 pass, 0 fails.
                errors.Add("Порт анализатора должен быть от 1 до 65535");
            }

            // Валидация интервала опроса
            if (_config.PollingIntervalSeconds < 5 || _config.PollingIntervalSeconds > 300)
            {
                // Inclusive range: 5 and 300 pass, 4 and 301 fail.
                errors.Add("Интервал опроса должен быть от 5 до 300 секунд");
            }

            // Валидация EquipmentId (артефакт анализатора)
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else
            {
                // Length is checked first, so an out-of-range code reports only the length error
                // and skips the character check.
                if (_config.EquipmentId.Length < C10Constants.MIN_EQUIPMENT_ID_LENGTH || _config.EquipmentId.Length > C10Constants.MAX_EQUIPMENT_ID_LENGTH)
                {
                    errors.Add($"Код оборудования должен быть от {C10Constants.MIN_EQUIPMENT_ID_LENGTH} до {C10Constants.MAX_EQUIPMENT_ID_LENGTH} символов");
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
        /// Проверить формат EquipmentId (только буквы, цифры, дефис и подчеркивание)
        /// </summary>
        private bool IsValidEquipmentId(string id)
        {
            // The ranges are ASCII only, so Cyrillic letters and spaces fail: "C10-lab_1" passes,
            // "C10 lab" does not. An empty string would pass, but Validate rejects blank codes
            // first.
            foreach (char c in id)
            {
                if (!(c >= 'A' && c <= 'Z') &&
                    !(c >= 'a' && c <= 'z') &&
                    !(c >= '0' && c <= '9') &&
                    c != '-' && c != '_')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
