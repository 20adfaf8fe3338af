/*
 * Checks an adapter configuration and collects every problem into one result, so a caller sees all
 * bad fields at once. Validate runs separate checks on host, port, equipment id, log retention,
 * COM port and baud rate, and each field adds at most one message. The host check goes through
 * IsValidHostOrIp, which sends strings of only digits and dots to IsValidIPv4 and everything else
 * to HostnameRegex. The configuration is held from construction and read again on each Validate
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Communication;
using EasyAnalyzerGateway.Core.Configuration;

namespace AnalyzerGateway.iSmart30Vet.Configuration
{
    /// <summary>
    /// Валидатор конфигурации для iSmart-30Vet анализатора.
    /// </summary>
    public class ISmart30VetConfigValidator : IConfigurationValidator
    {
        /// <summary>
        /// Must not be null, because Validate reads its properties without a check.
        /// </summary>
        private readonly AdapterConfiguration _config;

        public ISmart30VetConfigValidator(AdapterConfiguration config)
        {
            _config = config;
        }

        public ValidationResult Validate()
        {
            // Stays empty when every check passes, and that decides between Success and Failure
            // below.
            var errors = new List<string>();

            // Валидация Host
            if (string.IsNullOrWhiteSpace(_config.AdapterHost))
            {
                errors.Add("Адрес адаптера не указан");
            }
            else if (_config.AdapterHost.Length > 253)
            {
                // 253 characters is the maximum length of a DNS name.
                errors.Add("Адрес адаптера слишком длинный (максимум 253 символа)");
            }
            else if (!IsValidHostOrIp(_config.AdapterHost))
            {
                // Reached only for a non-blank host of at most 253 characters.
                errors.Add("Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)");
            }

            // Валидация Port
            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
            {
                errors.Add("Порт адаптера должен быть от 1 до 65535");
            }

            // Валидация EquipmentId
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else if (_config.EquipmentId.Length < 5 || _config.EquipmentId.Length > 32)
            {
                // Gives its own length message before the regex, which also bounds the length to
                // 5–32.
                errors.Add("Код оборудования должен быть от 5 до 32 символов");
            }
            else if (!EquipmentIdRegex.IsMatch(_config.EquipmentId))
            {
                errors.Add("Код оборудования содержит недопустимые символы (разрешены только A-Z, a-z, 0-9, -, _)");
            }

            // Валидация LogRetentionDays
            if (_config.LogRetentionDays < 0)
            {
                errors.Add("Срок хранения логов не может быть отрицательным");
            }
            else if (_config.LogRetentionDays > 365)
            {
                // Zero is allowed and, as the message says, means no automatic cleanup.
                errors.Add("Срок хранения логов не может превышать 365 дней (0 = без автоочистки)");
            }

            // Валидация ComPort
            if (string.IsNullOrWhiteSpace(_config.ComPort))
            {
                errors.Add("COM-порт не указан");
            }
            else if (!_config.ComPort.ToUpper().StartsWith("COM"))
            {
                // The comparison ignores case, so "com3" passes, and only the prefix is checked.
                errors.Add("COM-порт должен начинаться с 'COM' (например, COM3)");
            }

            // Валидация BaudRate - должен быть из стандартного списка
            if (_config.BaudRate <= 0)
            {
                errors.Add("Скорость передачи данных не указана");
            }
            else if (!SerialPortConstants.StandardBaudRates.Contains(_config.BaudRate))
            {
                errors.Add($"Скорость передачи данных должна быть одной из: {string.Join(", ", SerialPortConstants.StandardBaudRates)}");
            }

            return errors.Count == 0 
                ? ValidationResult.Success() 
                : ValidationResult.Failure(errors.ToArray());
        }

        /// <summary>
        /// Matches dot-separated labels of 1–63 letters, digits or hyphens that do not start or end
        /// with a hyphen, with no trailing dot. For example, "analyzer-01.local" matches and "-a.b"
        /// does not.
        /// </summary>
        private static readonly Regex HostnameRegex = new Regex(
            @"^(?:(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)*[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)$",
            RegexOptions.Compiled);

        private static readonly Regex EquipmentIdRegex = new Regex(
            @"^[A-Za-z0-9_-]{5,32}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Быстрая проверка: строка состоит только из цифр и точек (похоже на IP).
        /// </summary>
        private bool LooksLikeIP(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            foreach (var ch in str)
            {
                if ((ch < '0' || ch > '9') && ch != '.')
                    return false;
            }

            return true;
        }

        private bool IsValidHostOrIp(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            // Если это похоже на IPv4 (содержит только цифры и точки), проверяем как IP
            if (LooksLikeIP(host))
            {
                // A digit-and-dot string is never tried as a hostname, so "123" or "1.2.3" is
                // rejected here even though HostnameRegex would match it.
                return IsValidIPv4(host);
            }

            // Иначе проверяем как hostname по regex
            return HostnameRegex.IsMatch(host) && host.Length <= 253;
        }

        private bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            // "1..2.3" splits into four parts, but the empty one fails TryParse below.
            var parts = ip.Split('.');
            if (parts.Length != 4)
                return false;

            foreach (var part in parts)
            {
                if (!int.TryParse(part, out var num))
                    return false;

                if (num < 0 || num > 255)
                    return false;

                // Запрещаем ведущие нули (например, "01.02.03.04" неверно)
                if (part.Length > 1 && part[0] == '0')
                    return false;
            }

            return true;
        }
    }
}
