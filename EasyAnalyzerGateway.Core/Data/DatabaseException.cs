using System;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Расширенное исключение базы данных с информацией о SQL запросе и параметрах
    /// </summary>
    public class DatabaseException : Exception
    {
        /// <summary>
        /// Код ошибки (например, "RAErr017")
        /// </summary>
        public string ErrorCode { get; }

        /// <summary>
        /// SQL запрос, вызвавший ошибку
        /// </summary>
        public string SqlQuery { get; }

        /// <summary>
        /// Параметры SQL запроса
        /// </summary>
        public string SqlParameters { get; }

        /// <summary>
        /// Путь к файлу базы данных
        /// </summary>
        public string DatabasePath { get; }

        /// <summary>
        /// Создает новое исключение базы данных
        /// </summary>
        public DatabaseException(string errorCode, string message, string sqlQuery, string sqlParameters, string databasePath, Exception innerException) 
            : base(message, innerException)
        {
            // Only the error code is required; the other details may be null and are then omitted
            // from the extended message.
            ErrorCode = errorCode ?? throw new ArgumentNullException(nameof(errorCode));
      SqlQuery = sqlQuery;
      SqlParameters = sqlParameters;
            DatabasePath = databasePath;
        }

        /// <summary>
        /// Получает полное сообщение исключения с деталями
        /// </summary>
        public string GetExtendedMessage()
        {
    // Example: "[RAErr018] DB error while getting new orders" followed by SQL, Parameters,
    // Database and Inner Exception lines, each only when present.
    var fullMessage = $"[{ErrorCode}] {Message}";
            
         if (!string.IsNullOrEmpty(SqlQuery))
            {
     fullMessage += $"\nSQL: {SqlQuery}";
            }
            
            if (!string.IsNullOrEmpty(SqlParameters))
        {
      fullMessage += $"\nParameters: {SqlParameters}";
            }
   
            if (!string.IsNullOrEmpty(DatabasePath))
            {
       fullMessage += $"\nDatabase: {DatabasePath}";
            }
            
            if (InnerException != null)
            {
      // Only the inner message is added, not its stack trace or nested inner exceptions.
      fullMessage += $"\nInner Exception: {InnerException.Message}";
   }
            
            return fullMessage;
        }
    }
}
