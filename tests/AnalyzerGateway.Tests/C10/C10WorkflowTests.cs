/*
 * Runs C10WorkflowService and its clients end to end over real sockets, with the C10Gateway
 * fixture wiring them to a temp SQLite database. Peer plays the lab server (HTTP polling, MLLP
 * forwarding) or the analyzer. Orders go from an HTTP poll into the repository and queue, then out
 * to the analyzer over MLLP, and the analyzer's ORL^O34 acknowledgement sets their status. Results
 * go the other way: an OUL^R22 sent to the gateway's listener is acknowledged, stored, forwarded,
 * and its order removed. Peer.ServeOnce is started before the call under test and read through
 * Within, giving each exchange a 10 s bound.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AnalyzerGateway.C10.Clients;
using AnalyzerGateway.C10.Communication;
using AnalyzerGateway.C10.Models;
using AnalyzerGateway.C10.Services;
using Xunit;
using static AnalyzerGateway.Tests.C10.C10Gateway;

namespace AnalyzerGateway.Tests.C10
{
    public class C10WorkflowTests
    {
        /// <summary>
        /// One value is shared by every test in the class, which is harmless because each test gets
        /// its own temp database.
        /// </summary>
        private static readonly string Uuid = Guid.NewGuid().ToString();

        /// <summary>
        /// The body follows the MSH segment after a CR. MSH-10 carries controlId, which the tests
        /// find again in the gateway's MSA and in the forwarded message.
        /// </summary>
        private static string Oul(string controlId, string body) =>
            $"MSH|^~\\&|VCHECK C10||LAB||20260101120000||OUL^R22^OUL_R22|{controlId}|P|2.5.1\r{body}";

        [Theory] // "check server" = GET /api/research/pending/ with Basic EquipmentId:EquipmentId
        [InlineData(200, "{}", true, null)]
        [InlineData(401, "{\"message\":\"Неверный код оборудования\"}", false, "Неверный код оборудования")]
        public async Task ServerCheck_CallsPendingOrdersWithBasicAuth(int status, string json, bool success, string? message)
        {
            using (var server = new Peer())
            using (var gateway = new C10Gateway(server.Port))
            {
                // Only the request line and headers are read, up to the blank line.
                var request = server.ServeOnce("\r\n\r\n", _ => Http(status, json));
                var response = await new ServerApiClient(gateway.Config).TestConnectionAsync();

                Assert.StartsWith("GET /api/research/pending/ ", Within(request));
                // The expected header is Base64 of the UTF-8 text EquipmentId:EquipmentId.
                Assert.Contains("Authorization: Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(EquipmentId + ":" + EquipmentId)), Within(request));
                Assert.Equal((success, status), (response.IsSuccess, response.StatusCode));
                // An empty Message is mapped to null so that the success row can expect null.
                Assert.Equal(message, response.Message == "" ? null : response.Message);
            }
        }

        [Theory] // polled order stored, queued, its hl7Message sent over MLLP; ORL^O34 AA -> ACKED, AE (NAK) -> ERROR
        [InlineData("AA", "ACKED")]
        [InlineData("AE", "ERROR")]
        public async Task Orders_PolledStoredAndSentToAnalyzer(string ackCode, string expectedStatus)
        {
            using (var server = new Peer())
            using (var analyzer = new Peer())
            using (var gateway = new C10Gateway(server.Port, analyzer.Port))
            {
                // The order carries its own HL7 text, with MSH-10 1234, and the gateway is
                // expected to send it unchanged.
                var hl7 = "MSH|^~\\&||LAB|VCHECK C10||20260101||OML^O33^OML_O33|1234|P|2.5.1\rPID|||" + Uuid + "^^^^^Hospital\r";
                var orders = new JavaScriptSerializer().Serialize(new
                {
                    status = "success", version = "1.6", responseDate = "2026-01-01T12:00:00", message = "",
                    result = new[] { new { uuid = Uuid, uritId = 4660, researchRequest = new[] { "ALB", "GLU" }, hl7Message = hl7 } }
                });
                server.ServeOnce("\r\n\r\n", _ => Http(200, orders));
                // The analyzer answers with an MSA that names control id 1234 and carries the
                // acknowledgement code under test.
                var order = analyzer.ServeOnce("\x1c\r", _ => Mllp($"MSH|^~\\&|VCHECK C10||LAB||20260101||ORL^O34^ORL_O34|9|P|2.5.1\rMSA|{ackCode}|1234\r"));

                var response = await gateway.Workflow.RequestOrdersAsync();

                Assert.True(response.IsSuccess);
                // The leading \v is the MLLP start byte, showing the order's hl7Message went out
                // framed.
                Assert.StartsWith("\vMSH|^~\\&||LAB|VCHECK C10||20260101||OML^O33^OML_O33|1234|", Within(order));
                // The repository is polled rather than read once, until the status reaches the
                // expected value or 10 s pass.
                WaitUntil(() => gateway.Orders.GetOrderByUritIdAsync(4660).Result?.Status == expectedStatus);
                Assert.Equal(new[] { "ALB", "GLU" }, gateway.Orders.GetOrderByUuidAsync(Uuid).Result!.ResearchRequest);
                var statistics = await gateway.Queue.GetStatisticsAsync();
                // Worked for AA: Total 1, Acked 1, Error 0. For AE: Total 1, Acked 0, Error 1.
                Assert.Equal((1, expectedStatus == "ACKED" ? 1 : 0, expectedStatus == "ERROR" ? 1 : 0), (statistics.Total, statistics.Acked, statistics.Error));
            }
        }

        [Fact] // an answer holding only "result" (no status, version, responseDate, message) still gives its orders
        public async Task Orders_AnswerWithResultOnly()
        {
            using (var server = new Peer())
            using (var gateway = new C10Gateway(server.Port))
            {
                // Only uuid and uritId are present; every other field of the answer is missing.
                server.ServeOnce("\r\n\r\n", _ => Http(200, "{\"result\":[{\"uuid\":\"" + Uuid + "\",\"uritId\":4660}]}"));

                var response = await new ServerApiClient(gateway.Config).GetPendingOrdersAsync();

                Assert.True(response.IsSuccess, response.Message);
                // Assert.Single also returns the lone order, so its UritId can be checked in the
                // same line.
                Assert.Equal(4660, Assert.Single(response.Data).UritId);
            }
        }

        [Fact] // the analyzer's ORL^O34 coming in two TCP segments is read to the end of its frame
        public async Task Orders_AnalyzerReplyInTwoSegments()
        {
            using (var analyzer = new Peer())
            using (var gateway = new C10Gateway(analyzerPort: analyzer.Port))
            {
                // The '\f' makes the Peer write the MSH part first and the MSA plus frame end 200
                // ms later, so a client that returned after one read would miss the MSA.
                analyzer.ServeOnce("\x1c\r", _ => "\vMSH|^~\\&|VCHECK C10||LAB||20260101||ORL^O34^ORL_O34|9|P|2.5.1\r\fMSA|AA|1234\r\x1c\r");

                var reply = await new C10AnalyzerClient(gateway.Config).SendOrderAsync(Encoding.UTF8.GetBytes("MSH|^~\\&||LAB|VCHECK C10||20260101||OML^O33^OML_O33|1234|P|2.5.1\r"));

                // 0x1234 is 4660: the control id 1234 named by the MSA comes back as a hexadecimal
                // number.
                Assert.Equal(("AA", 0x1234L), (reply.Status, reply.UritId));
            }
        }

        [Fact] // Start listens on AnalyzerPort; OUL^R22 -> ACK -> saved -> forwarded -> order removed; a repeat is only ACKed; Stop frees the port
        public async Task Results_AckedStoredForwardedAndOrderRemoved()
        {
            using (var resultServer = new Peer())
            using (var gateway = new C10Gateway())
            {
                // Forwarded results go to this Peer, which reads one MLLP frame.
                gateway.Config.ResultServerPort = resultServer.Port;
                // The queued order's UritId 4660 is what the result below must lead to; the result
                // names its Uuid in PID and 1234 in ORC.
                await gateway.Queue.AddOrderAsync(new RequestPost { UritId = 4660, Uuid = Uuid, Hl7Message = "MSH|" });
                var controlId = "R" + Guid.NewGuid().ToString("N");
                // The Peer acknowledges the forward with AA for the same control id.
                var forwarded = resultServer.ServeOnce("\x1c\r", _ => Mllp($"MSH|^~\\&|S|S|||1||ACK|1|P|2.5.1\rMSA|AA|{controlId}\r"));
                var oul = Oul(controlId, $"PID|||{Uuid}^^^^^Hospital\rORC|SC|1234\rOBR|1\rOBX|1|NM|ALB^ALB^VCHECK||3.2|g/dL\rOBX|2|NM|GLU^GLU^VCHECK||98|mg/dL\r");

                // Start binds the result listener on AnalyzerPort, which Exchange connects to.
                gateway.Workflow.Start();
                Assert.Contains($"MSA|AA|{controlId}", await Exchange(gateway.Config.AnalyzerPort, oul));

                // The forwarded MSH has EquipmentId in the sending-application field, where the
                // analyzer's message had VCHECK C10.
                Assert.Contains($"|{EquipmentId}||LAB||20260101120000||OUL^R22^OUL_R22|{controlId}|", Within(forwarded));
                // The order must leave both the repository and the in-memory queue.
                WaitUntil(() => gateway.Orders.GetOrderByUritIdAsync(4660).Result == null && !gateway.Queue.ContainsOrder(4660));
                var saved = Assert.Single(await gateway.Results.GetAnalysisResultsAsync(1, 10));
                Assert.Equal((Uuid, EquipmentId), (saved.SpecimenId, saved.EquipmentId));
                Assert.Equal(new[] { "ALB=3.2", "GLU=98" }, (await gateway.Results.GetAnalysisResultItemsAsync(saved.Id)).Select(i => i.AnalyteCode + "=" + i.AnalyteValue));
                // The metadata row ties the stored result to UritId 4660 and the message's control
                // id.
                using (var connection = gateway.Database.GetConnection())
                using (var command = new System.Data.SQLite.SQLiteCommand("SELECT urit_id || ' ' || message_control_id FROM c10_result_metadata", connection))
                    Assert.Equal("4660 " + controlId, command.ExecuteScalar());

                // The forwarding Peer has already served its one connection, yet the repeat still
                // gets AA, and the count below stays 1.
                Assert.Contains($"MSA|AA|{controlId}", await Exchange(gateway.Config.AnalyzerPort, oul));
                Assert.Equal(1, await gateway.Results.GetTotalCountAsync());

                gateway.Workflow.Stop();
                // After Stop, IsRunning is false and the listener Start below succeeds only if the
                // port was released.
                Assert.False(gateway.Workflow.IsRunning);
                var released = new TcpListener(IPAddress.Any, gateway.Config.AnalyzerPort);
                released.Start();
                released.Stop();
            }
        }

        [Fact] // a result that does not parse -> AE, raw data saved, error raised with its code; sent again, it is parsed again
        public async Task GarbledResult_AnsweredAeAndStoredRaw()
        {
            using (var gateway = new C10Gateway())
            {
                string? errorCode = null;
                // The handler keeps the error code from the event's context so the test can wait
                // for it from another thread.
                gateway.Workflow.ErrorOccurredWithContext += (s, e) => errorCode = e.context.ErrorCode;
                var controlId = "G" + Guid.NewGuid().ToString("N");
                gateway.Workflow.Start();

                // This OBR does not parse into a result, so the gateway answers AE for the
                // message's control id.
                Assert.Contains($"MSA|AE|{controlId}", await Exchange(gateway.Config.AnalyzerPort, Oul(controlId, "OBR|1|99999999999999999|x\r")));

                WaitUntil(() => errorCode != null);
                Assert.Equal("CHPErr001", errorCode);
                var saved = Assert.Single(await gateway.Results.GetAnalysisResultsAsync(1, 10));
                // The unparsed message is stored under a PARSE_ERROR_ specimen id, with its raw
                // text kept.
                Assert.StartsWith("PARSE_ERROR_", saved.SpecimenId);
                Assert.Contains("OBR|1|99999999999999999|x", saved.RawData);

                Assert.Contains($"MSA|AE|{controlId}", await Exchange(gateway.Config.AnalyzerPort, Oul(controlId, "OBR|1|99999999999999999|x\r")));
                // Sending the same control id again adds a second row, so a failed message is not
                // treated as a duplicate.
                WaitUntil(() => gateway.Results.GetTotalCountAsync().Result == 2);
            }
        }

        [Theory] // a result past 10 KB in its MLLP frame, or one without the frame on a line left open (ends at the read timeout), is read whole
        [InlineData(true, 400)]
        [InlineData(false, 2)]
        public async Task Results_LongOrUnframedReadWhole(bool mllp, int count)
        {
            // With a 500 ms read timeout, an unframed message ends when the line stays quiet that
            // long.
            using (var gateway = new C10Gateway(timeoutMs: 500))
            {
                var controlId = "L" + Guid.NewGuid().ToString("N");
                // Each OBX line is at least 30 bytes (the first, OBX|1|NM|A1^A1^VCHECK||1|g/dL
                // plus CR, is exactly 30), so 400 lines pass 12 KB.
                var obx = string.Concat(Enumerable.Range(1, count).Select(i => $"OBX|{i}|NM|A{i}^A{i}^VCHECK||{i}|g/dL\r"));
                gateway.Workflow.Start();

                // With mllp false the bytes go out bare and the connection stays open, while the
                // ACK is still read up to its frame end.
                Assert.Contains($"MSA|AA|{controlId}", Within(Exchange(gateway.Config.AnalyzerPort, Oul(controlId, $"PID|||{Uuid}^^^^^Hospital\rOBR|1\r{obx}"), mllp)));

                WaitUntil(() => gateway.Results.GetTotalCountAsync().Result == 1);
                // All count OBX lines must come back as items of the one stored result.
                Assert.Equal(count, (await gateway.Results.GetAnalysisResultItemsAsync(Assert.Single(await gateway.Results.GetAnalysisResultsAsync(1, 10)).Id)).Count());
            }
        }

        [Fact] // a result server that takes the message but neither answers nor closes: the send ends at TimeoutMs
        public void ResultServerSilent_SendEndsAtTimeout()
        {
            using (var resultServer = new Peer())
            using (var gateway = new C10Gateway(timeoutMs: 500))
            {
                gateway.Config.ResultServerPort = resultServer.Port;
                // A null reply makes the Peer write nothing, then keep reading until a NUL byte or
                // until the gateway closes the line.
                resultServer.ServeOnce("\x1c\r", _ => null);

                // Within allows 10 s, well above the 500 ms TimeoutMs that should end the send
                // first.
                var response = Within(new ServerApiClient(gateway.Config).SendHl7MessageAsync(Encoding.UTF8.GetBytes(Oul("S1", ""))));

                Assert.Equal((false, "Таймаут ожидания ACK от TCP сервера"), (response.IsSuccess, response.Message));
            }
        }

        [Theory] // what UpdateServerStatus reports for 401, 500 and no answer in time
        [InlineData(401, C10WorkflowService.ServerConnectionStatus.Online, "Нет доступа", 401)]
        [InlineData(500, C10WorkflowService.ServerConnectionStatus.Online, null, 500)]
        [InlineData(0, C10WorkflowService.ServerConnectionStatus.Offline, null, null)]
        public async Task ServerStatus_FollowsPollResponse(int status, C10WorkflowService.ServerConnectionStatus expected, string? message, int? code)
        {
            using (var server = new Peer())
            using (var gateway = new C10Gateway(server.Port, timeoutMs: status == 0 ? 500 : 5000))
            {
                C10WorkflowService.ServerStatusInfo? info = null;
                gateway.Workflow.ServerStatusChanged += (s, e) => info = e;
                // Status 0 sends nothing, so the 500 ms timeout ends the poll with no HTTP answer.
                server.ServeOnce("\r\n\r\n", _ => status == 0 ? null : Http(status, "{\"message\":\"Нет доступа\"}"));

                await gateway.Workflow.RequestOrdersAsync();

                // Any HTTP answer, 401 or 500, keeps the status Online; only the 401 row expects
                // the server's message.
                Assert.Equal((expected, message, code), (info!.Status, info.Message, info.StatusCode));
            }
        }

        [Fact] // two polls at once (timer and "Запросить задания") get the same order: it is queued and sent once
        public async Task ConcurrentPolls_QueueAnOrderOnce()
        {
            using (var server = new Peer())
            using (var gateway = new C10Gateway(server.Port))
            {
                var orders = "{\"status\":\"success\",\"version\":\"1.6\",\"responseDate\":\"\",\"message\":\"\",\"result\":[{\"uuid\":\"" + Uuid + "\",\"uritId\":4660,\"hl7Message\":\"MSH|\"}]}";
                // Each reply signals, then waits up to 5 s for the other, so both requests are in
                // flight before either gets an answer.
                var both = new System.Threading.CountdownEvent(2); // each answer waits for the other request
                server.ServeOnce("\r\n\r\n", _ => { both.Signal(); both.Wait(5000); return Http(200, orders); });
                server.ServeOnce("\r\n\r\n", _ => { both.Signal(); both.Wait(5000); return Http(200, orders); });
                var added = 0;
                // Interlocked is used because the handler can run on more than one thread at once.
                gateway.Workflow.StatusChanged += (s, message) => { if (message.StartsWith("Добавлено задание")) System.Threading.Interlocked.Increment(ref added); };

                await Task.WhenAll(gateway.Workflow.RequestOrdersAsync(), gateway.Workflow.RequestOrdersAsync());

                // Both polls return the same order, yet only one add is reported.
                Assert.Equal(1, added);
            }
        }
    }
}
