namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    /// <summary>
    /// Уведомление сервера для клиента. Id задаёт сервер; по нему уведомление хранится один раз.
    /// </summary>
    public sealed class ClientNotification
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string CreatedAt { get; set; }
        /// <summary>Невизуальные уведомления хранятся, но не показываются и не считаются непрочитанными.</summary>
        public bool IsVisual { get; set; } = true;
        public bool IsRead { get; set; }
    }
}
