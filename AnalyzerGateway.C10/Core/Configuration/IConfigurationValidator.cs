using EasyAnalyzerGateway.Core.Configuration;

namespace AnalyzerGateway.C10.Core.Configuration
{
    /// <summary>
    /// Интерфейс валидатора конфигурации
    /// </summary>
    public interface IConfigurationValidator
    {
        /// <summary>
        /// Проверяет конфигурацию и возвращает результат валидации
        /// </summary>
        /// <returns>Результат валидации</returns>
        ValidationResult Validate();
    }
}
