using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using AnalyzerGateway.C10.Hl7;
using AnalyzerGateway.C10.Configuration;
using AnalyzerGateway.C10.Constants;

namespace AnalyzerGateway.C10.Communication
{
    /// <summary>
    /// Opens a new TcpClient for every call and keeps no socket between calls, so Dispose has
    /// nothing to release.
    /// </summary>
    public class C10AnalyzerClient : IDisposable
    {
        private readonly C10Configuration _config;

        public C10AnalyzerClient(C10Configuration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Тест подключения к анализатору
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            TcpClient tcpClient = null;
            try
            {
                string hostLower = _config.AnalyzerHost?.ToLowerInvariant() ?? "";
                // Any successful connect to one of these loopback or wildcard names is reported as
                // not connected (see below). Matching is case-insensitive, and a null host becomes
                // an empty string.
                bool isLocalhost = hostLower == "localhost" || hostLower == "127.0.0.1" || hostLower == "::1" || hostLower == "0.0.0.0";
                const int timeoutMs = 2000;
                
                tcpClient = new TcpClient();
                tcpClient.SendTimeout = timeoutMs;
                tcpClient.ReceiveTimeout = timeoutMs;
                
                var connectTask = tcpClient.ConnectAsync(_config.AnalyzerHost, _config.AnalyzerPort);
                // The delay caps the connect wait at 2000 ms. If it wins, connectTask is left
                // running and the finally block closes the client under it.
                var timeoutTask = Task.Delay(timeoutMs);

                var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                if (completedTask == connectTask)
                {
                    // Получаем результат подключения (может выбросить исключение)
                    await connectTask;
                    bool isConnected = tcpClient.Connected;
                    
                    // ВАЖНО: успешное подключение к localhost может быть подключением к самому себе
                    // или к другому процессу. В этом случае считаем, что подключения нет
                    if (isConnected && isLocalhost)
                    {
                        return false;
                    }
                    
                    return isConnected;
                }

                // Таймаут подключения (не ошибка, а просто недоступен)
                return false;
            }
            catch (SocketException)
            {
                // Ошибка SocketException - анализатор недоступен или не отвечает
                // Это нормально при проверке подключения, не показываем ошибку
                return false;
            }
            catch (Exception)
            {
                // Все остальные ошибки - анализатор недоступен
                // Это нормально при проверке подключения, не показываем ошибку
                return false;
            }
            finally
            {
                try
                {
                    tcpClient?.Close();
                }
                catch
                {
                    // Игнорируем ошибки закрытия
                }
            }
        }

        /// <summary>
        /// Отправка OML/O29 сообщения на анализатор
        /// </summary>
        public async Task<OrlO34Response> SendOrderAsync(byte[] omlMessage)
        {
            TcpClient tcpClient = null;
            NetworkStream stream = null;

            try
            {
                tcpClient = new TcpClient();
                // Sending uses AnalyzerTimeoutMs, while receiving and the reply wait below use
                // AnalyzerReadTimeoutMs.
                tcpClient.SendTimeout = _config.AnalyzerTimeoutMs;
                tcpClient.ReceiveTimeout = _config.AnalyzerReadTimeoutMs;

                await tcpClient.ConnectAsync(_config.AnalyzerHost, _config.AnalyzerPort);
                stream = tcpClient.GetStream();

                // Обёртываем сообщение в MLLP
                byte[] mllpMessage = WrapWithMllp(omlMessage);
                
                // Отправляем
                await stream.WriteAsync(mllpMessage, 0, mllpMessage.Length);
                await stream.FlushAsync();

                // Читаем ответ от анализатора (ORL^O34) с таймаутом
                // Используем таймаут для предотвращения зависания на медленном анализаторе
                byte[] responseBuffer = new byte[4096];
                // ReceiveTimeout does not apply to ReadAsync, so the wait is bounded by racing it
                // against Task.Delay.
                var readTask = stream.ReadAsync(responseBuffer, 0, responseBuffer.Length);
                var readTimeoutTask = Task.Delay(_config.AnalyzerReadTimeoutMs); // Таймаут ожидания ответа
                                
                var completedReadTask = await Task.WhenAny(readTask, readTimeoutTask);
                if (completedReadTask != readTask)
                {
                    // This throw is inside the try, so the generic catch below rewraps it with the
                    // CACErr004 prefix.
                    throw new Exception($"[CACErr001] Не получен ответ от анализатора (таймаут {_config.AnalyzerReadTimeoutMs} мс). Возможно, анализатор недоступен или перегружен.");
                }
                
                int bytesRead = await readTask;

                // Ответ в MLLP-кадре может прийти несколькими TCP-сегментами: дочитываем до EB (0x1C)
                int chunk = bytesRead;
                // Reading continues only while the reply starts with SB and no EB has arrived yet.
                // A reply without SB is taken from the first read alone. A full buffer doubles,
                // for example 4096 to 8192. A zero-byte read, meaning the peer closed, ends the
                // loop.
                while (chunk > 0 && responseBuffer[0] == C10Constants.MLLP_START && Array.IndexOf(responseBuffer, C10Constants.MLLP_END, 0, bytesRead) < 0)
                {
                    if (bytesRead == responseBuffer.Length)
                        Array.Resize(ref responseBuffer, responseBuffer.Length * 2);
                    chunk = stream.Read(responseBuffer, bytesRead, responseBuffer.Length - bytesRead);
                    bytesRead += chunk;
                }

                if (bytesRead > 0)
                {
                    // Копируем только полученные данные
                    byte[] response = new byte[bytesRead];
                    Array.Copy(responseBuffer, response, bytesRead);
                    // The parser receives the reply bytes including any MLLP framing.
                    return C10Hl7Parser.ParseOrlO34(response);
                }
                else
                {
                    throw new Exception("[CACErr002] Не получен ответ от анализатора (пустой ответ)");
                }
            }
            catch (SocketException ex)
            {
                throw new Exception($"[CACErr003] Ошибка подключения к анализатору {_config.AnalyzerHost}:{_config.AnalyzerPort}: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new Exception($"[CACErr004] Ошибка при отправке заказа на анализатор: {ex.Message}", ex);
            }
            finally
            {
                stream?.Close();
                tcpClient?.Close();
            }
        }

        /// <summary>
        /// Обёртывание HL7-сообщения в MLLP (Minimal Lower Layer Protocol)
        /// Формат: <SB> <сообщение> <EB><CR>, где SB = 0x0B, EB = 0x1C
        /// </summary>
        private static byte[] WrapWithMllp(byte[] hl7Message)
        {
            // Empty input is rejected here, so the length check below never sees zero.
            if (hl7Message == null || hl7Message.Length == 0)
                throw new ArgumentException("HL7 message is empty", nameof(hl7Message));

            var result = new System.Collections.Generic.List<byte>();

            // SB - Start Block (0x0B)
            result.Add(C10Constants.MLLP_START);

            // Добавляем само HL7-сообщение
            result.AddRange(hl7Message);

            // Если в конце сообщения нет CR, добавляем его
            if (hl7Message.Length == 0 || hl7Message[hl7Message.Length - 1] != C10Constants.MLLP_CR)
            {
                result.Add(C10Constants.MLLP_CR); // CR
            }

            // EB - End Block (0x1C)
            result.Add(C10Constants.MLLP_END);

            // CR - Carriage Return (0x0D)
            result.Add(C10Constants.MLLP_CR);

            return result.ToArray();
        }

        public void Dispose()
        {
            // Ресурсы закрываются в методах
        }
    }
}
