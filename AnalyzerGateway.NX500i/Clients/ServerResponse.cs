/*
 * Generic envelope pairing a payload of type T with a success flag, status code and message.
 */
namespace AnalyzerGateway.NX500i.Clients
{
    // Модель ответа сервера
    public class ServerResponse<T>
    {
        public T Data { get; set; }
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
