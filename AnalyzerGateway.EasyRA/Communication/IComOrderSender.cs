/*
 * Sends an order through a handshake: ENQ awaiting ACK, blocks awaiting ACK, then EOT, each
 * reporting success as a bool.
 */
using System.Threading.Tasks;

namespace AnalyzerGateway.EasyRA.Communication
{
    public interface IComOrderSender
    {
        Task<bool> SendEnqAndWaitForAckAsync(int timeoutMs);
        Task<bool> SendBlockAndWaitForAckAsync(byte[] block, int timeoutMs);
        Task<bool> SendEotAsync();
        bool IsAvailable { get; }
    }
}
