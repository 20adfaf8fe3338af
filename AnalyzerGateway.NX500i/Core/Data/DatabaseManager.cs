namespace AnalyzerGateway.NX500i.Core.Data
{
    /// <summary>
    /// Общий менеджер SQLite под именем NX500i
    /// </summary>
    public class DatabaseManager : EasyAnalyzerGateway.Core.Data.DatabaseManager
    {
        public DatabaseManager(string dbPath) : base(dbPath)
        {
        }
    }
}
