using System.Data.SQLite;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// Источник открытых соединений с базой программы; вызывающий закрывает соединение.
    /// </summary>
    public interface IClientNotificationsDatabase
    {
        SQLiteConnection GetConnection();
    }
}
