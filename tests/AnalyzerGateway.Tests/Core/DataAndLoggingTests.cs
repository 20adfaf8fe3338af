using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Models;
using Xunit;

namespace AnalyzerGateway.Tests.Core
{
    public class DataAndLoggingTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "agw-core-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public async System.Threading.Tasks.Task ResultIsSavedWithItemsAndReadBackPaged()
        {
            var db = new DatabaseManager(Path.Combine(_dir, "data", "test.db"));
            db.InitializeDatabase();
            var repository = new AnalysisResultRepository(db);
            for (int i = 1; i <= 3; i++)
            {
                var result = new AnalysisResult { SpecimenId = "S" + i, SampleType = "Serum", AnalysisDateTime = DateTime.Now.AddMinutes(i) };
                result.Results["GLU"] = "5." + i;
                result.Results["ALT"] = "3" + i;
                await repository.SaveAnalysisResultAsync(result, new SendResult { Success = i != 2, Status = AckStatus.AA, RawAck = "MSA|AA" }, "EQ-1", "raw" + i, "MSH|" + i);
            }

            db.InitializeDatabase();
            Assert.Equal(3, await repository.GetTotalCountAsync());
            var secondPage = await repository.GetAnalysisResultsAsync(2, 2);
            Assert.Equal("S1", Assert.Single(secondPage).SpecimenId);
            var newest = (await repository.GetAnalysisResultsAsync(1, 2)).First();
            Assert.Equal("S3", newest.SpecimenId);
            Assert.Equal("MSA|AA", newest.AckResponse);
            Assert.NotNull(newest.SentDateTime);

            var notSent = (await repository.GetAnalysisResultsAsync(1, 3))[1];
            Assert.Null(notSent.SentDateTime);
            var byId = await repository.GetAnalysisResultByIdAsync(notSent.Id);
            Assert.Equal(new[] { "GLU", "ALT" }, byId.Items.Select(x => x.AnalyteCode));
            Assert.Equal(new int?[] { 1, 2 }, (await repository.GetAnalysisResultItemsAsync(notSent.Id)).Select(x => x.SequenceNumber));
            Assert.Null(await repository.GetAnalysisResultByIdAsync(999));
        }

        [Fact]
        public void ErrorLoggerWritesCodedEntriesAndRemovesExpiredFiles()
        {
            var old = Path.Combine(_dir, "pridetra_EQ-1_20000101.log");
            Directory.CreateDirectory(_dir);
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
            var logger = new ErrorLogger("EQ-1", _dir, 30);

            logger.LogError("Нет связи", "RAErr015");
            logger.LogError("ACK failed", new SendResult { Status = AckStatus.AE, Message = "bad", RawAck = "\x0bMSH|^~\\&\rMSA|AE|42\r\x1c\r" }, "S1", "127.0.0.1", 2575);

            var today = File.ReadAllText(Path.Combine(_dir, $"pridetra_EQ-1_{DateTime.Now:yyyyMMdd}.log"));
            Assert.Contains("[ERROR] [RAErr015] Нет связи", today);
            Assert.Contains("<VT>MSH|^~\\&<CR>MSA|AE|42<CR><FS><CR>", today);
            Assert.False(File.Exists(old));
        }
    }
}
