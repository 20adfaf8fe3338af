/*
 * Writes timestamped WARNING and ERROR lines to one text file per day, named from a prefix, the
 * equipment id and the local date. The public overloads only build message text: a plain message,
 * a message with an error code, a send result with its ACK, a general exception, or a database
 * failure with optional connection details. Every overload ends in WriteLog. On ERROR entries,
 * WriteLog first runs a retention cleanup, which does real work at most once per local day. HL7
 * byte payloads are decoded and their control characters shown as visible markers. Failures while
 * writing are caught and sent only to debug output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Logging
{
    public class ErrorLogger
    {
        private readonly string _logDirectory;
        private readonly int _retentionDays;
        private readonly string _equipmentId;
        private readonly string _filePrefix;
        /// <summary>
        /// Serializes the file appends made through this instance.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// MinValue never matches today's date, so the first ERROR written by a new instance always
        /// triggers a cleanup pass.
        /// </summary>
        private DateTime _lastCleanupDate = DateTime.MinValue;

        /// <summary>
        /// Unlike the logging methods, the constructor does not catch failures, so an exception
        /// from creating the directory reaches the caller. The default "logs" is a relative path,
        /// so it resolves against the process's current directory.
        /// </summary>
        public ErrorLogger(string equipmentId, string logDirectory = "logs", int retentionDays = 90, string filePrefix = "pridetra")
        {
            _filePrefix = filePrefix;
            // A null id still yields a valid file name such as pridetra_UNKNOWN_20240101.log
            // instead of pridetra__....
            _equipmentId = equipmentId ?? "UNKNOWN";
            _logDirectory = logDirectory;
            _retentionDays = retentionDays;
            
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }
        }

        /// <summary>
        /// Logs a warning message
        /// </summary>
        public void LogWarning(string message)
        {
            WriteLog("WARNING", message);
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        public void LogError(string message)
        {
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// Logs a warning message with its error code
        /// </summary>
        public void LogWarning(string message, string errorCode)
        {
            // Produces text such as "[E12] text". A null code still prints its brackets, giving
            // "[] text".
            WriteLog("WARNING", $"[{errorCode}] {message}");
        }

        /// <summary>
        /// Logs an error message with its error code
        /// </summary>
        public void LogError(string message, string errorCode)
        {
            WriteLog("ERROR", $"[{errorCode}] {message}");
        }

        /// <summary>
        /// Logs an error with TCP ACK failure details (sent message and raw ACK)
        /// </summary>
        public void LogError(string message, SendResult sendResult, string specimenId, 
            string adapterHost, int adapterPort, byte[] hl7Message = null)
        {
            var errorMessage = new StringBuilder();
            errorMessage.AppendLine(message);
            errorMessage.AppendLine($"Specimen ID: {specimenId ?? "N/A"}");
            errorMessage.AppendLine($"Adapter: {adapterHost ?? "N/A"}:{adapterPort}");
            
            if (sendResult != null)
            {
                errorMessage.AppendLine($"Status: {sendResult.Status}");
                
                // If we received a raw ACK, include it
                if (!string.IsNullOrEmpty(sendResult.RawAck))
                {
                    errorMessage.AppendLine($"ACK Message: {sendResult.Message ?? "N/A"}");
                    if (!string.IsNullOrEmpty(sendResult.AckControlId))
                    {
                        errorMessage.AppendLine($"ACK Control ID: {sendResult.AckControlId}");
                    }
                    
                    // Format raw ACK response
                    errorMessage.AppendLine();
                    errorMessage.AppendLine("Raw ACK Response:");
                    errorMessage.AppendLine(FormatHl7Message(sendResult.RawAck));
                }
                else
                {
                    errorMessage.AppendLine($"Error Message: {sendResult.Message ?? "N/A"}");
                    errorMessage.AppendLine("Raw ACK Response: Not received (connection error or timeout)");
                }
            }
            
            // Include the HL7 message that was sent
            if (hl7Message != null && hl7Message.Length > 0)
            {
                errorMessage.AppendLine();
                errorMessage.AppendLine("Sent HL7 Message:");
                errorMessage.AppendLine(FormatHl7Message(hl7Message));
            }
            
            WriteLog("ERROR", errorMessage.ToString());
        }

        /// <summary>
        /// Logs an error with exception details and optionally the sent message
        /// </summary>
        public void LogError(string message, Exception ex, string specimenId, 
            string adapterHost, int adapterPort, byte[] hl7Message = null)
        {
            var errorMessage = new StringBuilder();
            errorMessage.AppendLine(message);
            errorMessage.AppendLine($"Specimen ID: {specimenId ?? "N/A"}");
            errorMessage.AppendLine($"Adapter: {adapterHost ?? "N/A"}:{adapterPort}");
            
            if (ex != null)
            {
                errorMessage.AppendLine($"Exception Type: {ex.GetType().Name}");
                errorMessage.AppendLine($"Exception Message: {ex.Message}");
                if (ex.InnerException != null)
                {
                    errorMessage.AppendLine($"Inner Exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
                }
            }
            
            if (hl7Message != null && hl7Message.Length > 0)
            {
                errorMessage.AppendLine();
                errorMessage.AppendLine("Sent HL7 Message:");
                errorMessage.AppendLine(FormatHl7Message(hl7Message));
            }
            
            WriteLog("ERROR", errorMessage.ToString());
        }

        /// <summary>
        /// Logs a database error with enhanced error code and details
        /// </summary>
        public void LogError(string message, Exception ex, string errorCode = null, 
            string uuid = null, long? uritId = null, 
            string serverHost = null, int? serverPort = null,
            string analyzerHost = null, int? analyzerPort = null,
            byte[] hl7Message = null)
        {
            var errorMessage = new StringBuilder();
            
            // If it's a DatabaseException, use its error code and extended message
            if (ex is DatabaseException dbEx)
            {
                errorCode = dbEx.ErrorCode;
                errorMessage.AppendLine($"[{errorCode}] {dbEx.GetExtendedMessage()}");
            }
            else if (!string.IsNullOrEmpty(errorCode))
            {
                errorMessage.AppendLine($"[{errorCode}] {message}");
            }
            else
            {
                errorMessage.AppendLine(message);
            }
            
            // Add exception details
            if (ex != null)
            {
                errorMessage.AppendLine($"Exception Type: {ex.GetType().Name}");
                errorMessage.AppendLine($"Exception Message: {ex.Message}");
                if (ex.InnerException != null)
                {
                    errorMessage.AppendLine($"Inner Exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
                }
            }
            
            // Add UUID if provided
            if (!string.IsNullOrEmpty(uuid))
            {
                errorMessage.AppendLine($"UUID: {uuid}");
            }
            
            // Add uritId if provided
            if (uritId.HasValue && uritId.Value > 0)
            {
                errorMessage.AppendLine($"uritId: {uritId.Value}");
            }
            
            // Add server connection details if provided
            if (!string.IsNullOrEmpty(serverHost))
            {
                var serverInfo = serverHost;
                if (serverPort.HasValue && serverPort.Value > 0)
                {
                    serverInfo += $":{serverPort.Value}";
                }
                errorMessage.AppendLine($"Server: {serverInfo}");
            }
            
            // Add analyzer connection details if provided
            if (!string.IsNullOrEmpty(analyzerHost))
            {
                var analyzerInfo = analyzerHost;
                if (analyzerPort.HasValue && analyzerPort.Value > 0)
                {
                    analyzerInfo += $":{analyzerPort.Value}";
                }
                errorMessage.AppendLine($"Analyzer: {analyzerInfo}");
            }
            
            // Add HL7 message if provided
            if (hl7Message != null && hl7Message.Length > 0)
            {
                errorMessage.AppendLine();
                errorMessage.AppendLine("HL7 Message:");
                errorMessage.AppendLine(FormatHl7Message(hl7Message));
            }
            
            WriteLog("ERROR", errorMessage.ToString());
        }

        /// <summary>
        /// Removes log files whose last write time is more than _retentionDays before now. For
        /// example, with 90 days, a file last written 91 days ago is deleted and one written 89
        /// days ago is kept. The search pattern matches only the prefix, so files for every
        /// equipment id that share this prefix in the directory are pruned too.
        /// </summary>
        private void CleanOldLogsIfNeeded()
        {
            // Skip cleanup if retention is set to 0 (N/A - keep logs indefinitely)
            if (_retentionDays == 0)
            {
                return;
            }
            
            // Only cleanup once per day
            if (_lastCleanupDate.Date == DateTime.Now.Date)
            {
                return;
            }

            try
            {
                var cutoffDate = DateTime.Now.AddDays(-_retentionDays);
                var logFiles = Directory.GetFiles(_logDirectory, $"{_filePrefix}_*.log");
                int deletedCount = 0;

                foreach (var logFile in logFiles)
                {
                    var fileInfo = new FileInfo(logFile);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        // A failed delete is reported and skipped, so one locked file does not
                        // stop the rest of the pass.
                        try
                        {
                            File.Delete(logFile);
                            deletedCount++;
                            Debug.WriteLine($"Deleted old log file: {fileInfo.Name}");
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"Failed to delete log file {fileInfo.Name}: {ex.Message}");
                        }
                    }
                }

                // Set only after enumeration succeeds. If GetFiles throws, the date stays old and
                // the next ERROR tries again, while individual delete failures still count the day
                // as done.
                _lastCleanupDate = DateTime.Now;

                if (deletedCount > 0)
                {
                    Debug.WriteLine($"Cleaned up {deletedCount} old log files");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to clean old logs: {ex.Message}");
            }
        }

        private string FormatHl7Message(byte[] hl7Bytes)
        {
            if (hl7Bytes == null || hl7Bytes.Length == 0)
                return "N/A";
            
            // The bytes are decoded as UTF-8, so the logged text depends on the sender's bytes
            // being valid in that encoding.
            var hl7String = Encoding.UTF8.GetString(hl7Bytes);
            return FormatHl7Message(hl7String);
        }
        
        private string FormatHl7Message(string hl7String)
        {
            if (string.IsNullOrEmpty(hl7String))
                return "N/A";
            
            // Replace MLLP framing characters with readable markers
            return hl7String
                .Replace("\x0B", "<VT>")   // Start block
                .Replace("\x1C", "<FS>")   // End block
                .Replace("\r", "<CR>")       // Segment terminator
                .Replace("\n", "<LF>");      // Line feed (if any)
        }

        private void WriteLog(string level, string message)
        {
            try
            {
                // Clean old logs if needed
                if (level == "ERROR")
                {
                    CleanOldLogsIfNeeded();
                }

                // The date is taken at write time, so entries after midnight go into a new file
                // without any rollover logic.
                var logFileName = $"{_filePrefix}_{_equipmentId}_{DateTime.Now:yyyyMMdd}.log";
                var logFilePath = Path.Combine(_logDirectory, logFileName);
                
                // Only the first line gets the timestamp and level. The extra lines from the
                // multi-line overloads follow on their own lines without a prefix.
                var logLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
                
                lock (_lockObject)
                {
                    File.AppendAllText(logFilePath, logLine + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // Fail silently to not break the application
                Debug.WriteLine($"Failed to write log: {ex.Message}");
            }
        }
    }
}
