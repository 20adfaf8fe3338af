using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AnalyzerGateway.EasyRA.Clients;
using AnalyzerGateway.EasyRA.Data;
using AnalyzerGateway.EasyRA.Models;
using AnalyzerGateway.EasyRA.Services;
using Xunit;
using static AnalyzerGateway.Tests.EasyRA.EasyRaRig;

namespace AnalyzerGateway.Tests.EasyRA
{
    public class EasyRaTests
    {
        private const string Order = "[{\"uuid\":\"u-123\",\"uritId\":123,\"researchRequest\":[\"ALB\",\"Na+\"]}]";

        [Theory]
        [InlineData(true, "ACKED")]
        [InlineData(false, "ERROR")] // the analyzer does not answer the ENQ
        public async Task PolledOrderIsDownloadedToTheAnalyzer(bool analyzerAnswers, string status)
        {
            using (var rig = new EasyRaRig(Order))
            using (var link = rig.Link())
            using (var workflow = new EasyRaWorkflowService(rig.Config, new ServerApiClient(rig.Config), new OrderQueueManager(rig.Orders), link, rig.Orders, rig.Logger))
            {
                var stats = new BlockingCollection<OrderQueueStatistics>();
                workflow.StatisticsChanged += (s, st) => stats.Add(st);
                workflow.Start();
                Assert.True(workflow.IsRunning);
                if (analyzerAnswers)
                    Assert.Matches(@"^H\|\\\^&\|[^\r]*\|\d{14}\rP\|1\rO\|1\|123\|\|\^\^\^ALB\\\^\^\^Na\+\|R[^\r]*\rL\|1\|N\r$", rig.ReceiveOrder());

                WaitFor(() => (rig.Orders.GetOrderByUritIdAsync(123).Result?.Status) == status);
                Assert.True((await workflow.RequestOrdersAsync()).IsSuccess); // "Запросить задания": the order is not queued twice
                WaitFor(() => stats.Any(st => st.Total == 1 && (analyzerAnswers ? st.Acked : st.Error) == 1));
                Assert.Contains("Authorization: Basic RVEtMDAwMDE6RVEtMDAwMDE=", rig.Requests.First());
                Assert.True((await new ServerApiClient(rig.Config).TestConnectionAsync()).IsSuccess); // "check server" in the settings
                if (!analyzerAnswers) Assert.Contains("[RAErr021]", rig.Log);
                workflow.Stop();
                Assert.False(workflow.IsRunning);
            }
        }

        [Fact] // two polls at once (timer and «Запросить задания») get the same order: it is queued and downloaded once
        public async Task ConcurrentPollsQueueAnOrderOnce()
        {
            using (var rig = new EasyRaRig(Order))
            using (var link = rig.Link())
            using (var workflow = new EasyRaWorkflowService(rig.Config, new ServerApiClient(rig.Config), new OrderQueueManager(rig.Orders), link, rig.Orders, rig.Logger))
            {
                var added = 0;
                workflow.StatusChanged += (s, message) => { if (message.StartsWith("Добавлено задание")) System.Threading.Interlocked.Increment(ref added); };

                await Task.WhenAll(workflow.RequestOrdersAsync(), workflow.RequestOrdersAsync());

                Assert.Equal(1, added);
            }
        }

        [Fact]
        public async Task ResultsOfAnOrderedSpecimenGoToTheAdapterAndTheDatabase()
        {
            using (var rig = new EasyRaRig())
            using (rig.Link())
            {
                await rig.Orders.SaveOrderAsync(new RequestPost { UritId = 123, Uuid = "u-123", ResearchRequest = new List<string> { "ALB", "Na" } });
                Assert.All(rig.SendResult("123", "ALB", "3.5"), reply => Assert.Equal(ACK, reply));
                rig.SendResult("00123", "Na+", "140");

                Assert.True(rig.AdapterMessages.TryTake(out var hl7, 10000));
                Assert.Contains("\rOBR|1|123|", hl7);
                Assert.Contains("\rOBX|1|NM|ALB||3.5|", hl7);
                Assert.Contains("\rOBX|2|NM|Na||140|", hl7);
                WaitFor(() => rig.Buffer.WasSentAsync("123").Result);
                var saved = Assert.Single(await rig.Results.GetAnalysisResultsAsync(1, 10));
                Assert.Equal("123", saved.SpecimenId);
                Assert.NotNull(saved.SentDateTime);
                Assert.Equal(new[] { "ALB", "Na" }, (await rig.Results.GetAnalysisResultItemsAsync(saved.Id)).Select(i => i.AnalyteCode));
            }
        }

        [Fact]
        public void FrameWithABadChecksumIsNaked()
        {
            using (var rig = new EasyRaRig())
            using (rig.Link())
            {
                rig.Send(ENQ);
                Assert.Equal(ACK, rig.Next());
                rig.Send(Frame(1, "H|\\^&|||EasyRA", corrupt: true));
                Assert.Equal(NAK, rig.Next());
                rig.Send(Frame(1, "H|\\^&|||EasyRA"));
                Assert.Equal(ACK, rig.Next());
                Assert.Contains("[RAErr004]", rig.Log);
            }
        }

        [Fact] // QC and Cal take the same branch
        public async Task QcAndCalibrationMessagesAreDropped()
        {
            var status = new ConcurrentQueue<string>();
            using (var rig = new EasyRaRig())
            using (rig.Link(status))
            {
                Assert.All(rig.SendResult("555", "ALB", "3.5", "QC"), reply => Assert.Equal(ACK, reply));
                WaitFor(() => status.Any(m => m.Contains("пропущено")));
                Assert.Empty(await rig.Buffer.GetSpecimenLastReceivedAsync());
            }
        }

        [Theory]
        [InlineData("AA", true)]
        [InlineData("AE", false)] // the adapter rejects it: kept for the next attempt
        public async Task IdleSpecimenIsFlushedByTheTimerWhenTheAdapterAccepts(string adapterAck, bool flushed)
        {
            var status = new ConcurrentQueue<string>();
            var receivedAt = DateTime.Now.AddMinutes(-11);
            using (var rig = new EasyRaRig(adapterAck: adapterAck))
            {
                await rig.Buffer.UpsertFragmentAsync(new EasyRaResultBufferRow
                {
                    SpecimenId = "77", TestCode = "ALB", AdapterKey = "ALB", Value = "3.1", RawFragment = "R|1|^^^ALB^1^1|3.1", ReceivedAt = receivedAt
                });
                using (rig.Link(status, idleCheckMs: 100))
                {
                    Assert.True(rig.AdapterMessages.TryTake(out var hl7, 10000));
                    Assert.Contains("\rOBX|1|NM|ALB||3.1|", hl7);
                    Assert.Contains($"\rOBR|1|77||||{receivedAt:yyyyMMddHHmmss}|", hl7); // analysed when its last fragment came, not at the flush
                    WaitFor(() => status.Any(m => m.Contains(flushed ? "отправлены адаптеру" : "[RAErr009]")));
                }
                Assert.Equal(flushed, await rig.Buffer.WasSentAsync("77"));
                Assert.Equal(flushed ? 0 : 1, (await rig.Buffer.GetFragmentsAsync("77")).Count);
                Assert.Equal(flushed, (await rig.Results.GetAnalysisResultsAsync(1, 1)).Single().SentDateTime != null);
            }
        }
    }
}
