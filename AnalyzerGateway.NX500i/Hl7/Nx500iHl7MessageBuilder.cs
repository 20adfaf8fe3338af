/*
 * Turns a parsed analyzer message into HL7 2.5.1 ORU^R01 text and returns it as UTF-8 bytes framed
 * for MLLP. BuildOruR01 writes the segments in this order: MSH, an optional PID, one OBR, then one
 * OBX for each test that has a non-blank code. Each segment ends in a carriage return. The private
 * helpers supply the specimen id, the OBR-2 value and the one-letter abnormal flag.
 */
using System;
using System.Text;
using AnalyzerGateway.NX500i.Protocol;

namespace AnalyzerGateway.NX500i.Hl7
{
    /// <summary>
    /// Строит ORU^R01 HL7-сообщения с MLLP-обёрткой (VT payload FS CR).
    /// </summary>
    public static class Nx500iHl7MessageBuilder
    {
        private const char MllpStart = '\x0B';
        private const char MllpEnd = '\x1C';
        private const char Cr = '\r';

        public static byte[] BuildOruR01(Nx500iAnalysisMessage message, string equipmentId)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));

            string sampleId = (message.SampleId ?? string.Empty).Trim();
            // The control id depends only on the sample id and the analysis time, so building the
            // same analysis twice repeats it.
            string messageControlId = sampleId + "_" + message.AnalysisDateTime.ToString("yyyyMMddHHmmss");
            string specimenId = BuildSpecimenId(equipmentId, sampleId);

            // MSH-7 is the local clock at build time, not the analysis time used in OBR-7.
            string msgDate = DateTime.Now.ToString("yyyyMMddHHmmss");

            var sb = new StringBuilder();

            sb.AppendFormat("MSH|^~\\&|NX500i|Gateway|hl7hc|Adapter|{0}||ORU^R01|{1}|P|2.5.1", msgDate, messageControlId);
            sb.Append(Cr);

            // With a blank patient name the message carries no PID segment at all.
            if (!string.IsNullOrWhiteSpace(message.PatientName))
            {
                sb.AppendFormat("PID|||{0}^^^^^Hospital||{1}^^^^^^^L|||||||||||||||||||||||||||||||||||Canine|Mixed",
                    sampleId, message.PatientName.Trim());
                sb.Append(Cr);
            }

            sb.AppendFormat("OBR|1|{0}|{1}|||{2}|||||||||||||||F",
                TryParseNumericSampleId(sampleId), specimenId, message.AnalysisDateTime.ToString("yyyyMMddHHmmss"));
            sb.Append(Cr);

            // The set id is advanced only for emitted OBX segments, so tests skipped for a blank
            // code leave no gap in numbering.
            int setId = 1;
            foreach (var test in message.Tests)
            {
                if (string.IsNullOrWhiteSpace(test.TestCode))
                    continue;

                // OBX-3 becomes code^unit when a unit is known, for example "GLU^mmol/L";
                // otherwise it is the bare code.
                string observationIdentifier = string.IsNullOrWhiteSpace(test.Unit)
                    ? test.TestCode.Trim()
                    : test.TestCode.Trim() + "^" + test.Unit;

                sb.AppendFormat("OBX|{0}|NM|{1}||{2}|{3}|{4}-{5}|{6}|||F",
                    setId,
                    observationIdentifier,
                    test.Value,
                    test.Unit,
                    test.ReferenceLow,
                    test.ReferenceHigh,
                    NormalizeFlags(test.Flags));
                sb.Append(Cr);
                setId++;
            }

            string rawPayload = sb.ToString();
            // The payload already ends in CR, so the bytes run VT, segments, CR, FS, CR.
            return Encoding.UTF8.GetBytes(MllpStart + rawPayload + MllpEnd + Cr);
        }

        /// <summary>
        /// For example, equipment "NX1" and sample "42" give "NX1_42". A blank sample yields the
        /// equipment id, or empty if that is null.
        /// </summary>
        private static string BuildSpecimenId(string equipmentId, string sampleId)
        {
            if (string.IsNullOrWhiteSpace(sampleId))
                return equipmentId ?? string.Empty;
            return string.IsNullOrWhiteSpace(equipmentId) ? sampleId : equipmentId + "_" + sampleId;
        }

        /// <summary>
        /// В OBR-2 передаётся числовой UritId, если sampleId — положительное число;
        /// иначе sampleId остаётся как есть.
        /// </summary>
        private static string TryParseNumericSampleId(string sampleId)
        {
            if (string.IsNullOrWhiteSpace(sampleId))
                return string.Empty;
            long uritId;
            // For example, " 0042 " becomes "42", while "0", "-5" and "A12" fall through and are
            // returned trimmed.
            return long.TryParse(sampleId.Trim(), out uritId) && uritId > 0
                ? uritId.ToString()
                : sampleId.Trim();
        }

        /// <summary>
        /// Checks for H before L, so "HL" or "hl" gives "H" and "LL" gives "L". Any other text is
        /// passed back trimmed.
        /// </summary>
        private static string NormalizeFlags(string flags)
        {
            if (string.IsNullOrWhiteSpace(flags))
                return string.Empty;
            string upper = flags.ToUpperInvariant();
            if (upper.IndexOf('H') >= 0) return "H";
            if (upper.IndexOf('L') >= 0) return "L";
            return flags.Trim();
        }
    }
}
