/*
 * Gives the C10 project its own database exception type, which adds no members and passes every
 * error detail on to the shared gateway base class.
 */
using System;

namespace AnalyzerGateway.C10.Core.Data
{
    /// <summary>
    /// Исключение базы данных C10 (общее EasyAnalyzerGateway.Core.Data.DatabaseException)
    /// </summary>
    public class DatabaseException : EasyAnalyzerGateway.Core.Data.DatabaseException
    {
        /// <summary>
        /// Every argument is forwarded unchanged to the base constructor.
        /// </summary>
        public DatabaseException(string errorCode, string message, string sqlQuery, string sqlParameters, string databasePath, Exception innerException)
            : base(errorCode, message, sqlQuery, sqlParameters, databasePath, innerException)
        {
        }
    }
}
