using System;
using System.Text;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Строит ORU^R01 HL7-сообщения для адаптера с MLLP-обёрткой (VT payload FS CR).
    /// </summary>
    public static class Hl7MessageBuilder
    {
        private const char MllpStart = '\x0B';
        private const char MllpEnd = '\x1C';
        private const char Cr = '\r';

        /// <summary>
        /// MSH-3 = код оборудования, одна OBX на каждый показатель Results; PID только при заданном имени пациента.
        /// </summary>
        public static byte[] BuildHl7Message(AnalysisResult result, string specimenId, string equipmentId, string patientName = null)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));

            specimenId = (specimenId ?? string.Empty).Trim();
            string analysisDate = result.AnalysisDateTime.ToString("yyyyMMddHHmmss");
            // Как в Nx500i: повторный анализ той же пробы получает новый control ID
            string messageControlId = specimenId + "_" + analysisDate;

            var sb = new StringBuilder();
            sb.AppendFormat("MSH|^~\\&|{0}|Gateway|hl7hc|Adapter|{1}||ORU^R01|{2}|P|2.5.1", equipmentId, DateTime.Now.ToString("yyyyMMddHHmmss"), messageControlId);
            sb.Append(Cr);
            if (!string.IsNullOrWhiteSpace(patientName))
            {
                sb.AppendFormat("PID|||{0}||{1}", specimenId, patientName.Trim());
                sb.Append(Cr);
            }
            sb.AppendFormat("OBR|1|{0}||||{1}|||||||||||||||F", specimenId, analysisDate);
            sb.Append(Cr);

            int setId = 1;
            foreach (var item in result.Results)
            {
                sb.AppendFormat("OBX|{0}|NM|{1}||{2}||||||F", setId++, item.Key, item.Value);
                sb.Append(Cr);
            }

            return Encoding.UTF8.GetBytes(MllpStart + sb.ToString() + MllpEnd + Cr);
        }

        /// <summary>
        /// Тестовое сообщение для проверки соединения: ORU^R01 без показателей.
        /// </summary>
        public static byte[] BuildTestHl7Message(string equipmentId)
        {
            return BuildHl7Message(new AnalysisResult { SpecimenId = "TEST", AnalysisDateTime = DateTime.Now }, "TEST", equipmentId);
        }
    }
}
