namespace EasyAnalyzerGateway.Core.Configuration
{
    /// <summary>
    /// Интерфейс валидатора конфигурации
    /// </summary>
    public interface IConfigurationValidator
    {
        /// <summary>
        /// Проверяет конфигурацию и возвращает результат валидации
        /// </summary>
        ValidationResult Validate();
    }
}
