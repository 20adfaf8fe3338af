/*
 * Checks how RemoteAdapterClient reports failures that come with no usable acknowledgement:
 * sending to a port where nothing listens, and parsing a reply that has no MSA segment. In both
 * cases the result must be unsuccessful with AckStatus.Unknown.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Models;
using Xunit;

namespace AnalyzerGateway.Tests.Adapters
{
    // The adapter's AA and AE answers, its monitor and the serial manager run in the Mindray and EasyRA job tests.
    public class AdapterTests
    {
        [Fact]
        public async Task NoAdapterOrNoMsaGivesAnUnknownFailure()
        {
            // Binding to port 0 makes the system pick a free port; stopping the listener right
            // away leaves that port closed, so the client's connection attempt fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var config = new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = port, EquipmentId = "EQ-00001", TimeoutMs = 5000 };

            var sent = await new RemoteAdapterClient(config).SendResultAsync(new AnalysisResult { SpecimenId = "S1" });
            Assert.False(sent.Success);
            Assert.Equal(AckStatus.Unknown, sent.Status);
            Assert.False(string.IsNullOrEmpty(sent.Message));

            // Text with no MSA segment gives no acknowledgement code, so it maps to Unknown rather
            // than AE or AR.
            var parsed = RemoteAdapterClient.ParseAckResponse("no ack");
            Assert.False(parsed.Success);
            Assert.Equal(AckStatus.Unknown, parsed.Status);
        }
    }
}
