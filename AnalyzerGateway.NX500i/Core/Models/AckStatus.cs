namespace AnalyzerGateway.NX500i.Core.Models
{
    /// <summary>
    /// Статус ответа на QCK/QBP запрос
    /// </summary>
    public enum AckStatus
    {
        /// <summary>
        /// Unknown comes first, so it is the default value of an uninitialised AckStatus.
        /// </summary>
        Unknown,
        Accept,
        Error,
        Reject
    }
}
