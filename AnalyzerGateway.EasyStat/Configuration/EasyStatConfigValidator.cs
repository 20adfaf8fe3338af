/*
 * Checks an adapter configuration held since construction and reports problems as a list instead
 * of stopping at the first. Validate tests the adapter host, port, equipment code, log retention,
 * COM port and baud rate independently, adding at most one message per field, and returns success
 * only when no message was added. The host check runs its emptiness and length tests before
 * IsValidHostOrIp. That method sends digit-and-dot strings to the strict IPv4 parser and
 * everything else to the hostname pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EasyAnalyzerGateway.Core.Configuration;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Communication;

namespace AnalyzerGateway.EasyStat.Configuration
{
    /// <summary>
    /// Валидатор конфигурации для EasyStat анализатора
    /// </summary>
    public class EasyStatConfigValidator : IConfigurationValidator
    {
        private readonly AdapterConfiguration _config;

        public EasyStatConfigValidator(AdapterConfiguration config)
        {
            _config = config;
        }

        public ValidationResult Validate()
        {
            var errors = new List<string>();

            // Проверка адреса адаптера
            if (string.IsNullOrWhiteSpace(_config.AdapterHost))
            {
                errors.Add("Адрес адаптера не указан");
            }
            else if (_config.AdapterHost.Length > 253)
            {
                errors.Add("Адрес адаптера слишком длинный (максимум 253 символа)");
            }
            else if (!IsValidHostOrIp(_config.AdapterHost))
            {
                errors.Add("Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)");
            }

            // Проверка порта адаптера
            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
            {
                // Port 0 is rejected along with negatives, leaving the usable 16-bit port range 1
                // to 65535.
                errors.Add("Порт адаптера должен быть от 1 до 65535");
            }

            // Проверка кода оборудования
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else if (_config.EquipmentId.Length < 5 || _config.EquipmentId.Length > 32)
            {
                errors.Add("Код оборудования должен быть от 5 до 32 символов");
            }
            else if (!EquipmentIdRegex.IsMatch(_config.EquipmentId))
            {
                errors.Add("Код оборудования содержит недопустимые символы (разрешены только A-Z, a-z, 0-9, -, _)");
            }

            // Проверка срока хранения логов
            if (_config.LogRetentionDays < 0)
            {
                errors.Add("Срок хранения логов не может быть отрицательным");
            }
            else if (_config.LogRetentionDays > 365)
            {
                errors.Add("Срок хранения логов не может превышать 365 дней (0 = без автоочистки)");
            }

            // Проверка COM-порта
            if (string.IsNullOrWhiteSpace(_config.ComPort))
            {
                errors.Add("COM-порт не указан");
            }
            else if (!_config.ComPort.ToUpper().StartsWith("COM"))
            {
                errors.Add("COM-порт должен начинаться с 'COM' (например, COM3)");
            }

            // Проверка скорости передачи
            if (_config.BaudRate <= 0)
            {
                errors.Add("Скорость передачи данных не указана");
            }
            else if (!SerialPortConstants.StandardBaudRates.Contains(_config.BaudRate))
            {
                errors.Add($"Скорость передачи данных должна быть одной из: {string.Join(", ", SerialPortConstants.StandardBaudRates)}");
            }

            if (errors.Count == 0)
            {
                return ValidationResult.Success();
            }

            return ValidationResult.Failure(errors.ToArray());
        }

        #region IP Validation

        /// <summary>
        /// Matches dot-separated labels of 1 to 63 characters, each starting and ending with a
        /// letter or digit, with hyphens only inside; a single label such as "localhost" also
        /// matches.
        /// </summary>
        private static readonly Regex HostnameRegex = new Regex(
            @"^(?:(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)*[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)$",
            RegexOptions.Compiled);

        private static readonly Regex EquipmentIdRegex = new Regex(
            @"^[A-Za-z0-9_-]{5,32}$",
            RegexOptions.Compiled);

        private bool IsValidHostOrIp(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            // Check if it looks like an IP address
            if (LooksLikeIP(host))
            {
                return IsValidIPv4(host);
            }

            // Check if it's a valid hostname
            return HostnameRegex.IsMatch(host) && host.Length <= 253;
        }

        /// <summary>
        /// Check if string looks like an IPv4 address
        /// </summary>
        private bool LooksLikeIP(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            // Simple check: if it contains only ASCII digits and dots - treat as IP
            foreach (char c in str)
            {
                // Any other character, such as a letter or colon, makes the string a hostname
                // candidate, so IPv6 text reaches the hostname pattern and fails there.
                if ((c < '0' || c > '9') && c != '.')
                    return false;
            }

            return true;
        }

        private bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            // Empty parts from input like "1..2.3" or a trailing dot fail int.TryParse below.
            string[] octets = ip.Split('.');
            if (octets.Length != 4)
                return false;

            foreach (string octet in octets)
            {
                if (!int.TryParse(octet, out int num))
                    return false;

                if (num < 0 || num > 255)
                    return false;

                // Check for leading zeros (except for "0" itself)
                if (octet.Length > 1 && octet[0] == '0')
                    return false;
            }

            return true;
        }

        #endregion
    }
}
