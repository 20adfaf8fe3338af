/*
 * Carries the outcome of a configuration check: Success gives IsValid true with an empty Errors
 * list, and Failure gives IsValid false with the given messages copied into Errors.
 */
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Configuration
{
    /// <summary>
    /// Результат валидации конфигурации
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new List<string>();

        public static ValidationResult Success() => new ValidationResult { IsValid = true };

        public static ValidationResult Failure(params string[] errors) =>
            new ValidationResult { IsValid = false, Errors = new List<string>(errors) };
    }
}
