/*
 * Checks an adapter configuration for the BC-2800Vet and returns either success or a failure that
 * carries every problem found, as user-facing Russian messages. Validate runs six independent
 * checks in a fixed order: adapter host, adapter port, equipment code, log retention, COM port and
 * baud rate. Each check adds at most one message. Host text goes to an IPv4 check or to a hostname
 * pattern, depending on whether it holds only digits and dots. Equipment codes and baud rates are
 * checked against limits shared with the communication settings.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Configuration;
using AnalyzerGateway.MindrayBC2800Vet.Communication;

namespace AnalyzerGateway.MindrayBC2800Vet.Configuration
{
    public class MindrayBC2800VetConfigValidator : IConfigurationValidator
    {
        /// <summary>
        /// Accepts dot-separated labels of 1 to 63 letters, digits or hyphens that neither start
        /// nor end with a hyphen. A trailing dot or an underscore fails, so "lab-pc.local" matches
        /// and "lab_pc" does not.
        /// </summary>
        private static readonly Regex HostnameRegex = new Regex(
            @"^(?:(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)*[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)$",
            RegexOptions.Compiled);

        /// <summary>
        /// The doubled braces come out of string.Format as literal braces, which builds a length
        /// quantifier from the shared limits. The pattern therefore checks length and character set
        /// in one match.
        /// </summary>
        private static readonly Regex EquipmentIdRegex = new Regex(
            string.Format("^[A-Za-z0-9_-]{{{0},{1}}}$", MindrayBC2800VetEquipmentIdLimits.MinLength, MindrayBC2800VetEquipmentIdLimits.MaxLength),
            RegexOptions.Compiled);

        private readonly AdapterConfiguration _config;

        public MindrayBC2800VetConfigValidator(AdapterConfiguration config)
        {
            _config = config;
        }

        public ValidationResult Validate()
        {
            // Every check appends instead of returning, so one call reports all problems. The
            // else-if chains keep it to one message per field.
            var errors = new List<string>();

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

            // AdapterPort must be between 1 and 65535.
            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
            {
                errors.Add("Порт адаптера должен быть от 1 до 65535");
            }

            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else if (_config.EquipmentId.Length < MindrayBC2800VetEquipmentIdLimits.MinLength ||
                     _config.EquipmentId.Length > MindrayBC2800VetEquipmentIdLimits.MaxLength)
            {
                // The length is checked before the pattern so that a more specific message can be
                // reported. The pattern also enforces 5 to 128 characters.
                errors.Add(string.Format("Код оборудования должен быть от {0} до {1} символов", MindrayBC2800VetEquipmentIdLimits.MinLength, MindrayBC2800VetEquipmentIdLimits.MaxLength));
            }
            else if (!EquipmentIdRegex.IsMatch(_config.EquipmentId))
            {
                errors.Add("Код оборудования содержит недопустимые символы (разрешены только A-Z, a-z, 0-9, -, _)");
            }

            if (_config.LogRetentionDays < 0)
            {
                errors.Add("Срок хранения логов не может быть отрицательным");
            }
            else if (_config.LogRetentionDays > 365)
            {
                // A value of 0 is allowed and means logs are never cleaned automatically.
                errors.Add("Срок хранения логов не может превышать 365 дней (0 = без автоочистки)");
            }

            if (string.IsNullOrWhiteSpace(_config.ComPort))
            {
                errors.Add("COM-порт не указан");
            }
            else if (!_config.ComPort.ToUpper().StartsWith("COM"))
            {
                errors.Add("COM-порт должен начинаться с 'COM' (например, COM3)");
            }

            // Zero or a negative value is reported as missing. Any other value must be in
            // SupportedBaudRates, so 38400 gets the message listing 1200 through 19200.
            if (_config.BaudRate <= 0)
            {
                errors.Add("Скорость передачи данных не указана");
            }
            else if (!MindrayBC2800VetSerial.IsSupportedBaudRate(_config.BaudRate))
            {
                errors.Add($"Скорость передачи данных должна быть одной из: {string.Join(", ", MindrayBC2800VetSerial.SupportedBaudRates)}");
            }

            if (errors.Count == 0)
            {
                return ValidationResult.Success();
            }

            return ValidationResult.Failure(errors.ToArray());
        }

        private bool IsValidHostOrIp(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            // Text made only of digits and dots is judged as IPv4 and never as a hostname. For
            // example, "1.2.3" is rejected.
            if (LooksLikeIP(host))
            {
                return IsValidIPv4(host);
            }
            else
            {
                return HostnameRegex.IsMatch(host) && host.Length <= 253;
            }
        }

        /// <summary>
        /// Returns true for any non-empty text made only of digits and dots, even "999" or "...".
        /// Such text then fails IsValidIPv4 and is never tried as a hostname.
        /// </summary>
        private bool LooksLikeIP(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            foreach (char ch in str)
            {
                if ((ch < '0' || ch > '9') && ch != '.')
                    return false;
            }
            return true;
        }

        private bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            // Split keeps empty pieces, so "1..2.3" gives four parts, one of them empty, which
            // int.TryParse rejects.
            var parts = ip.Split('.');
            if (parts.Length != 4)
                return false;

            foreach (var part in parts)
            {
                // LooksLikeIP has already limited the text to digits and dots, so each part is
                // unsigned digits. A part too long for int fails here, for example "99999999999".
                if (!int.TryParse(part, out int value))
                    return false;

                if (value < 0 || value > 255)
                    return false;

                // Leading zeros such as "01" are rejected.
                if (part.Length > 1 && part[0] == '0')
                    return false;
            }
            return true;
        }
    }
}
