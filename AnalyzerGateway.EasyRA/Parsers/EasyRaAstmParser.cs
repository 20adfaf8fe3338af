using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.EasyRA.Parsers
{
    /// <summary>
    /// EasyRA ASTM result record parser.
    /// Handles:
    /// - Parameter code extraction from Radiance format (^^^CODE^num^1)
    /// - Unreportable values ("---", "-E-", empty)
    /// - Cassette Reading Time extraction from header H|\^&|||...|datetime
    /// - Skipping QC and calibration samples
    /// </summary>
    public class EasyRaAstmParser : IEasyRaAstmParser
    {
        /// <summary>Field delimiter (|).</summary>
        private const string FieldDelimiter = "|";

        /// <summary>Component delimiter (^).</summary>
        private const string ComponentDelimiter = "^";

        /// <summary>
        /// Instrument parameter codes accepted from R records.
        /// </summary>
        private static readonly HashSet<string> ValidParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ALB", "ALB-U", "ALP", "ALT", "AMMON", "AMP", "AMY", "AP", "APOA", "APOB",
            "ASO", "AST", "BAR", "BileA", "BUN", "BUP", "BZO", "C4c", "Ca", "CARI",
            "CHOL", "CK", "CKMB", "Cl-", "CO2", "COC", "COT", "CREA", "CRP", "DBIL",
            "ETG", "ETOH", "FA", "FE", "FENT", "FERR", "FruAm", "GGT", "GLU-H", "GLU-T",
            "HBA1c", "IgG", "IgA", "IgM", "INS", "K+", "LDL", "Li+", "LIP", "LSD",
            "mAMP", "Mg", "MTD", "MTQ", "Na+", "OPI", "OXY", "PCP", "PHOS", "PPX",
            "PreALB", "PROT-U", "RF", "T4", "TBIL", "TCA", "Tf", "THC", "TIBC", "TP",
            "TP-U", "TRAM", "TRIG", "uALB", "UCREA", "UIBC", "UREA-U", "URIC", "XTC"
        };

        /// <summary>
        /// Maps Radiance instrument codes to the EasyRA adapter-key convention.
        /// Codes not listed pass through unchanged (the instrument code IS the adapter key).
        /// </summary>
        private static readonly Dictionary<string, string> ToAdapterKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Na+", "Na" },
            { "K+", "K" },
            { "Cl-", "Cl" },
            { "Ca", "Ca" },
            { "Li+", "Li" },
            { "Mg", "Mg" },
            { "CO2", "TCO2" },
        };

        /// <summary>
        /// Parses ASTM data with EasyRA-specific parameter and status extraction.
        /// </summary>
        /// <param name="data">Raw ASTM data from Radiance analyzer</param>
        /// <returns>Parsed analysis result with extracted metadata, or null if parsing fails</returns>
        public AnalysisResult Parse(string data)
        {
            // Null, empty and whitespace-only input all yield null, the same as a QC/Cal sample or
            // a message with no usable R records, so callers cannot tell these cases apart.
            if (string.IsNullOrWhiteSpace(data)) return null;

            // Split records by \r\n (or \n)
            var records = Regex.Split(data, @"\r?\n");

            // Extract Accession ID from first O| record
            string accessionId = "";
            // Stays empty when the O record has no field[15] or no O record exists; IsSampleType
            // treats empty as a patient sample.
            string sampleType = "";
            bool isSampleType = true;
            // Cassette Reading Time from header H|\^&|||...|timestamp
            DateTime analysisDateTime = DateTime.Now;
            // Case-insensitive keys, so a later R record for the same adapter key overwrites the
            // earlier value instead of adding a second entry.
            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var unreportableCodes = new List<string>();
            // Every received R-record code (reportable and unreportable).
            var receivedInstrumentCodes = new List<string>();

            // Header pass: only the first H record is read, and the loop breaks after it even when
            // its timestamp is unusable.
            foreach (var rec in records)
            {
                if (string.IsNullOrWhiteSpace(rec)) continue;
                var f = rec.Split(new[] { '|' });
                if (f.Length == 0) continue;
                if (ExtractRecordType(f[0]) == "H" && f.Length > 1)
                {
                    // The timestamp is taken from the last field of the header, not a fixed index,
                    // so trailing fields shift which value is read.
                    var ts = f[f.Length - 1].Trim();
                    // Only 12 to 14 digit values are tried; anything else leaves analysisDateTime
                    // at the local receive time.
                    if (ts.Length >= 12 && ts.Length <= 14 && ts.All(char.IsDigit))
                    {
                        DateTime parsed;
                        if (TryParseAstmTimestamp(ts, out parsed)) analysisDateTime = parsed;
                    }
                    break;
                }
            }

            // First pass: Find O record for Accession ID
            foreach (var rec in records)
            {
                if (string.IsNullOrWhiteSpace(rec)) continue;
                var f = rec.Split(new[] { '|' });
                if (f.Length == 0) continue;
                string recordType = ExtractRecordType(f[0]);

                // Only the first O record counts; later O records in the same message are ignored
                // for the ID and the QC/Cal check.
                if (recordType == "O")
                {
                    // Extract SampleID: field[2] primarily; fall back to field[3] if field[2] is empty
                    accessionId = ExtractSampleId(f);
                    sampleType = ExtractSampleType(f);
                    isSampleType = IsSampleType(sampleType);
                    // Returning null here drops the whole message, including any R records that
                    // appear before the O record.
                    if(!isSampleType)
                        return null; // Skip non-sample types (QC, Cal) entirely
                    break;
                }
            }

            // ExtractSampleId returns null when fields 2 and 3 are blank; this turns that into "",
            // so SpecimenId is never null.
            if(string.IsNullOrEmpty(accessionId))
                accessionId = ""; // Ensure empty string if still not found
            
            // Second pass: Extract R records
            foreach (var rec in records)
            {
                if (string.IsNullOrWhiteSpace(rec)) continue;
                var f = rec.Split(new[] { '|' });

                // Skip empty or too-short R records
                if (f.Length <= 4) continue;

                // Extract record type (handle byte prefix from USB)
                string recordType = ExtractRecordType(f[0]);

                // An R record with five or more fields passes the length check above;
                // TryExtractResult itself needs only four, so the earlier check is the one that
                // applies.
                if (recordType != "R") continue;

                // Extract parameter and value
                string parameterCode;
                string value;
                bool isUnreportable;
                // Records with codes outside ValidParams are skipped here and do not appear in any
                // of the three output collections.
                if (!TryExtractResult(f, out parameterCode, out value, out isUnreportable)) continue;
                // Record every received R-record code, reportable or not.
                if (!receivedInstrumentCodes.Contains(parameterCode)) receivedInstrumentCodes.Add(parameterCode);

                // An unreportable code is listed separately and never enters results, so it cannot
                // overwrite a value already stored for that code.
                if (isUnreportable)
                {
                    if (!unreportableCodes.Contains(parameterCode)) unreportableCodes.Add(parameterCode);
                    continue;
                }

                // Translate instrument code → adapter key
                string adapterKey = MapToAdapterKey(parameterCode);

                // Keyed by the mapped name: "CO2" is stored as "TCO2", "Na+" as "Na".
                results[adapterKey] = value;
            }

            // Return null if no valid results and no unreportable codes to act
            if (results.Count == 0 && unreportableCodes.Count == 0)
                return null;

            // Either results or unreportableCodes is non-empty here, but SpecimenId may still be
            // "".
            return new AnalysisResult
            {
                SpecimenId = accessionId,
                AnalysisDateTime = analysisDateTime,
                SampleType = sampleType,
                Results = results,
                UnreportableCodes = unreportableCodes,
                ReceivedInstrumentCodes = receivedInstrumentCodes
            };
        }

        /// <summary>
        /// Public helper to map an instrument parameter code to the adapter key.
        /// </summary>
        public static string MapToAdapterKey(string instrumentCode)
        {
            // Null or blank codes pass through unchanged rather than throwing.
            if (string.IsNullOrWhiteSpace(instrumentCode)) return instrumentCode;
            string mapped;
            return ToAdapterKey.TryGetValue(instrumentCode, out mapped) ? mapped : instrumentCode;
        }

        /// <summary>
        /// Extracts a record type from first field, handling byte prefixes.
        /// Leading digits and control characters are stripped before the record letter.
        /// </summary>
        /// <param name="firstField">First field from a record</param>
        /// <returns>Record type character (e.g., "R", "O"), or the raw field</returns>
        private static string ExtractRecordType(string firstField)
        {
            // Null input returns null; callers compare the result with "H", "O" or "R", so null
            // simply matches none of them.
            if (string.IsNullOrEmpty(firstField)) return firstField;

            // Strip leading byte sequences (any control characters and digits), then extract final letter
            string stripped = Regex.Replace(firstField, @"^[\d\x00-\x1F]+", "");
            // If what remains is a single uppercase letter, return it
            if (stripped.Length == 1 && Regex.IsMatch(stripped, @"[A-Z]"))
                return stripped;

            // A field with more than one letter left after stripping, or with a lowercase letter,
            // is returned unstripped and matches no record type.
            return firstField; // Return raw field if pattern doesn't match
        }

        /// <summary>
        /// Extracts SampleID from O record with fallback: field[2], then field[3] if field[2] is empty.
        /// </summary>
        /// <param name="orderFields">Fields from O record</param>
        /// <returns>SampleID or null if not found</returns>
        private static string ExtractSampleId(string[] orderFields)
        {
            // Try field[2] first
            if (orderFields.Length > 2 && !string.IsNullOrWhiteSpace(orderFields[2]))
                return orderFields[2].Trim();

            // Fallback to field[3]
            if (orderFields.Length > 3 && !string.IsNullOrWhiteSpace(orderFields[3]))
                return orderFields[3].Trim();

            return null;
        }

        /// <summary>
        /// Extracts Type from O record field[15], defaulting to empty string if not present.
        /// </summary>
        /// <param name="orderFields">Fields from O record</param>
        /// <returns>Type field value or empty string</returns>
        private static string ExtractSampleType(string[] orderFields)
        {
            // Field 15 is returned untrimmed, so a leading space before "QC" makes IsSampleType
            // treat it as a sample.
            if (orderFields.Length > 15 && !string.IsNullOrEmpty(orderFields[15]))
                return orderFields[15];

            return "";
        }

        /// <summary>
        /// Determines if a sample type should be processed (filters out QC and Cal).
        /// </summary>
        /// <param name="sampleType">Type field value</param>
        /// <returns>True if this is a sample, false for QC/Cal</returns>
        private static bool IsSampleType(string sampleType)
        {
            if (string.IsNullOrEmpty(sampleType))
                return true; // No type specified = treat as sample

            // Prefix match: "QC1" or "Calibrator" count as non-sample, but so would any other type
            // starting with these letters.
            if (sampleType.StartsWith("QC", System.StringComparison.OrdinalIgnoreCase) ||
                sampleType.StartsWith("Cal", System.StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Extracts parameter code and value from R record.
        /// The code must be one of the valid parameters.
        /// </summary>
        /// <param name="resultFields">Fields from R record</param>
        /// <param name="instrumentCode">Output: Extracted parameter code</param>
        /// <param name="value">Output: Extracted result value</param>
        /// <param name="isUnreportable">Output: True when the value is empty, "---" or "-E-"</param>
        /// <returns>True if the code is valid, false otherwise</returns>
        private static bool TryExtractResult(string[] resultFields, out string instrumentCode, out string value, out bool isUnreportable)
        {
            instrumentCode = "";
            value = "";
            isUnreportable = false;

            // The caller's check is stricter; this guard protects direct access to
            // resultFields[3].
            if (resultFields.Length <= 3) return false;

            // Extract parameter code with fallback logic
            string rawCode = ExtractParamCode(resultFields[2]);

            // Validate: must be non-empty and in our valid parameter set
            if (string.IsNullOrEmpty(rawCode) || !ValidParams.Contains(rawCode))
                return false;

            // instrumentCode keeps the case found in the message, while ValidParams matches it
            // case-insensitively.
            instrumentCode = rawCode;

            // Extract value from field[3]
            string rawValue = resultFields[3];
            
            // Unreportable Result: empty, "---" (off-measuring-range) or "-E-" (invalid sample).
            // Signalled via isUnreportable instead of discarding the record.
            if (string.IsNullOrWhiteSpace(rawValue) || rawValue == "---" || rawValue == "-E-")
            {
                // value stays "" for unreportable results; the code is still reported as found.
                isUnreportable = true;
                return true;
            }

            // Trim happens only after the unreportable test, so " --- " with spaces counts as a
            // reportable value.
            value = rawValue.Trim();

            return true;
        }

        /// <summary>
        /// Extracts parameter code from R3 field with fallback.
        /// Radiance format (preferred): ^^^CODE^num^1 → split by ^ and take component[3]
        /// Fallback: first non-empty component
        /// </summary>
        /// <param name="r3Field">Raw R3 field from ASTM</param>
        /// <returns>Extracted parameter code (e.g., "ALB" or "T4")</returns>
        private static string ExtractParamCode(string r3Field)
        {
            if (string.IsNullOrEmpty(r3Field))
                return "";

            // Split by ^ delimiter
            var parts = r3Field.Split(new[] { '^' });

            // Method 1: Check Radiance format position [3]
            // ^^^CODE^num^1 splits to: ["", "", "", "CODE", "num", "1"] (0-indexed)
            if (parts.Length > 3 && !string.IsNullOrEmpty(parts[3]))
            {
                // Example: "^^^ALB^1^1" gives "ALB". A code without carets, such as "ALB", falls
                // through to the loop below and is returned whole.
                return parts[3];
            }

            // Method 2: Fallback - return first non-empty component
            foreach (var part in parts)
            {
                if (!string.IsNullOrEmpty(part))
                    return part;
            }

            return "";
        }

        /// <summary>
        /// Parses an ASTM YYYYMMDDHHMM[SS] timestamp (local analyzer time).
        /// </summary>
        private static bool TryParseAstmTimestamp(string s, out DateTime result)
        {
            // On failure result is left as the current time, but the caller ignores it unless true
            // is returned.
            result = DateTime.Now;
            if (string.IsNullOrEmpty(s) || s.Length < 12) return false;
            int y, mo, d, h, mi, sec;
            if (!(int.TryParse(s.Substring(0, 4), out y) &&
                  int.TryParse(s.Substring(4, 2), out mo) &&
                  int.TryParse(s.Substring(6, 2), out d) &&
                  int.TryParse(s.Substring(8, 2), out h) &&
                  int.TryParse(s.Substring(10, 2), out mi))) return false;
            sec = 0;
            // A 13-digit value has no full seconds pair, so seconds stay 0; an unparsable seconds
            // pair also leaves 0.
            if (s.Length >= 14) int.TryParse(s.Substring(12, 2), out sec);
            try
            {
                // Out-of-range parts such as month 13 throw here and are reported as false.
                result = new DateTime(y, mo, d, h, mi, sec);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
