/*
 * Checks ErrorLogger against a temp directory: each entry carries its level and error code,
 * control bytes in a raw ACK are written as named tags, and log files older than the retention
 * period are deleted when the logger is built.
 */
using System;
using System.IO;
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
        public void ErrorLoggerWritesCodedEntriesAndRemovesExpiredFiles()
        {
            var old = Path.Combine(_dir, "pridetra_EQ-1_20000101.log");
            Directory.CreateDirectory(_dir);
            File.WriteAllText(old, "old");
            // 40 days old against a 30-day retention, so the file must be gone after the logger is
            // created.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
            var logger = new ErrorLogger("EQ-1", _dir, 30);

            logger.LogError("Нет связи", "RAErr015");
            logger.LogError("ACK failed", new SendResult { Status = AckStatus.AE, Message = "bad", RawAck = "\x0bMSH|^~\\&\rMSA|AE|42\r\x1c\r" }, "S1", "127.0.0.1", 2575);

            var today = File.ReadAllText(Path.Combine(_dir, $"pridetra_EQ-1_{DateTime.Now:yyyyMMdd}.log"));
            Assert.Contains("[ERROR] [RAErr015] Нет связи", today);
            // The bytes VT, CR and FS in RawAck appear as <VT>, <CR> and <FS>.
            Assert.Contains("<VT>MSH|^~\\&<CR>MSA|AE|42<CR><FS><CR>", today);
            Assert.False(File.Exists(old));
        }
    }
}
