/*
 * Adds an NX500i-named exception type with no behaviour of its own; the constructor passes every
 * argument straight to the shared base DatabaseException.
 */
using System;

namespace AnalyzerGateway.NX500i.Core.Data
{
    /// <summary>
    /// Исключение базы данных NX500i (общее EasyAnalyzerGateway.Core.Data.DatabaseException)
    /// </summary>
    public class DatabaseException : EasyAnalyzerGateway.Core.Data.DatabaseException
    {
        public DatabaseException(string errorCode, string message, string sqlQuery, string sqlParameters, string databasePath, Exception innerException)
            : base(errorCode, message, sqlQuery, sqlParameters, databasePath, innerException)
        {
        }
    }
}
