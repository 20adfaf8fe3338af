namespace AnalyzerGateway.C10.Core.Models
{
    /// <summary>
    /// Статус ACK ответа от сервера
    /// </summary>
    public enum AckStatus
    {
        /// <summary>
        /// Неизвестный статус
        /// </summary>
        Unknown,

        /// <summary>
        /// Сообщение принято (AA - Application Accept)
        /// </summary>
        Accept,

        /// <summary>
        /// Ошибка обработки (AE - Application Error)
        /// </summary>
        Error,

        /// <summary>
        /// Сообщение отклонено (AR - Application Reject)
        /// </summary>
        Reject
    }
}
