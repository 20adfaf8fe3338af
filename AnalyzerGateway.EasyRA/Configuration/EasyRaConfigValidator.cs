/*
 * Checks the fields of an EasyRaConfiguration passed in through the constructor and gathers one
 * message per failed rule instead of stopping at the first failure. Validate reads the stored
 * configuration each time it is called and reports it as valid only when no message was added.
 */
using EasyAnalyzerGateway.Core.Configuration;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AnalyzerGateway.EasyRA.Configuration
{
    /// <summary>
    /// Валидатор конфигурации EasyRA
    /// </summary>
    public class EasyRaConfigValidator : IConfigurationValidator
    {
        /// <summary>
        /// Регулярное выражение для проверки EquipmentId
        /// </summary>
        private static readonly Regex EquipmentIdRegex = new Regex("^[A-Za-z0-9_-]{5,128}$", RegexOptions.Compiled);

        /// <summary>
        /// The configuration read by every Validate call; the constructor stores it without a null
        /// check.
        /// </summary>
        private readonly EasyRaConfiguration _config;

        /// <summary>
        /// Конструктор валидатора
        /// </summary>
        public EasyRaConfigValidator(EasyRaConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Выполняет валидацию конфигурации EasyRA
        /// </summary>
        public ValidationResult Validate()
        {
            var errors = new List<string>();

            // Проверка COM-порта
            if (string.IsNullOrWhiteSpace(_config.ComPort))
            {
                // Empty, whitespace-only and null values all end up here.
                errors.Add("COM-порт не указан");
            }
            else if (!_config.ComPort.ToUpper().StartsWith("COM"))
            {
                // The prefix test ignores case, so "com3" passes; nothing after the prefix is
                // checked.
                errors.Add("COM-порт должен начинаться с 'COM' (например, COM3)");
            }

            // Проверка BaudRate
            if (_config.BaudRate <= 0)
            {
                // Only positivity is checked here; any positive rate passes.
                errors.Add("Скорость передачи данных не указана");
            }

            // Проверка EquipmentId
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else if (_config.EquipmentId.Length < EasyRaEquipmentIdLimits.MinLength || 
                     _config.EquipmentId.Length > EasyRaEquipmentIdLimits.MaxLength)
            {
                // The else-if chain means at most one EquipmentId message is reported, so a value
                // of the wrong length is never also reported for bad characters.
                errors.Add("Код оборудования должен быть от 5 до 128 символов");
            }
            else if (!EquipmentIdRegex.IsMatch(_config.EquipmentId))
            {
                errors.Add("Код оборудования содержит недопустимые символы (разрешены только A-Z, a-z, 0-9, -, _)");
            }

            // Проверка адреса адаптера
            if (string.IsNullOrWhiteSpace(_config.AdapterHost))
            {
                errors.Add("Адрес адаптера не указан");
            }

            // Проверка порта адаптера
            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
            {
                // Valid port range is 1 to 65535 inclusive.
                errors.Add("Порт адаптера должен быть от 1 до 65535");
            }

   // Errors holds every collected message, and IsValid is true only when that list is empty.
   return new ValidationResult
            {
                IsValid = errors.Count == 0,
    Errors = errors
            };
        }
    }
}
