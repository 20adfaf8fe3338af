namespace AnalyzerGateway.C10.Clients
{
    /// <summary>
    /// Модель ответа сервера
    /// </summary>
    /// <typeparam name="T">Тип данных ответа</typeparam>
    public class ServerResponse<T>
    {
        /// <summary>
        /// Данные ответа
        /// </summary>
        public T Data { get; set; }

        /// <summary>
        /// Успешность запроса (true - если успех, false - если ошибка)
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Код статуса HTTP
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Сообщение об ошибке (если есть)
        /// </summary>
        public string Message { get; set; }
    }
}
