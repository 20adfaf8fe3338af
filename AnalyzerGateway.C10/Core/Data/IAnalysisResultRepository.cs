using EasyAnalyzerGateway.Core.Data;

namespace AnalyzerGateway.C10.Core.Data
{
    /// <summary>
    /// Интерфейс репозитория для работы с результатами анализов
    /// </summary>
    public interface IAnalysisResultRepository
    {
        /// <summary>
        /// Сохраняет результат анализа и его элементы в БД учета
        /// </summary>
        /// <param name="result">Результат анализа</param>
        /// <param name="sendResult">Результат отправки</param>
        /// <param name="equipmentId">UUID оборудования</param>
        /// <param name="rawData">Исходные сырые данные от анализатора</param>
        /// <param name="hl7Message">HL7 сообщение</param>
        /// <param name="ackResponse">ACK ответ</param>
        /// <returns>ID созданной записи анализа</returns>
        System.Threading.Tasks.Task<int> SaveAnalysisResultAsync(
            Core.Models.AnalysisResult result,
            Core.Models.SendResult sendResult,
            string equipmentId,
            string? rawData = null,
            string? hl7Message = null,
            string? ackResponse = null);

        /// <summary>
        /// Получает список последних результатов анализов
        /// </summary>
        /// <param name="page">Номер страницы (начиная с 1)</param>
        /// <param name="pageSize">Размер страницы</param>
        /// <returns>Список результатов анализов</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<AnalysisResultDto>> GetAnalysisResultsAsync(int page, int pageSize);

        /// <summary>
        /// Получает результат анализа по ID
        /// </summary>
        /// <param name="id">ID результата анализа</param>
        /// <returns>Результат анализа или null, если не найден</returns>
        System.Threading.Tasks.Task<AnalysisResultDto?> GetAnalysisResultByIdAsync(int id);

        /// <summary>
        /// Получает элементы (результаты тестов) для указанного результата анализа
        /// </summary>
        /// <param name="analysisResultId">ID результата анализа</param>
        /// <returns>Список элементов результата</returns>
        System.Threading.Tasks.Task<System.Collections.Generic.List<AnalysisResultItemDto>> GetAnalysisResultItemsAsync(int analysisResultId);

        /// <summary>
        /// Получает общее количество записей результатов анализов
        /// </summary>
        System.Threading.Tasks.Task<int> GetTotalCountAsync();
    }
}
