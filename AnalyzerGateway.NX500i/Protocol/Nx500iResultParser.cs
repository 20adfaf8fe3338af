/*
 * Parses one comma-separated analyzer result record into an Nx500iAnalysisMessage. ParsePayload
 * maps the fixed header fields first, then reads consecutive fixed-size test blocks through
 * ParseTestBlock. That method separates the combined value-and-unit text with a regex, while
 * ParseDateTime joins the separate date and time fields. An empty payload, a short header, an
 * unreadable date or time, or a record with no test block throws FormatException instead of
 * returning a partial message.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using AnalyzerGateway.NX500i.Constants;
using AnalyzerGateway.NX500i.Models;

namespace AnalyzerGateway.NX500i.Protocol
{
    public static class Nx500iResultParser
    {
        /// <summary>
        /// Value is the shortest text before whitespace followed by a unit starting with a letter,
        /// / or %. For example, "5.6 mmol/L" splits into "5.6" and "mmol/L", while "120" has no
        /// match.
        /// </summary>
        private static readonly Regex ValueUnitRegex = new Regex(@"^(?<value>.+?)\s+(?<unit>[A-Za-z/%].*)$", RegexOptions.Compiled);

        public static Nx500iAnalysisMessage ParsePayload(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                throw new FormatException("Empty Fujifilm payload.");

            // This is a plain split, so a comma inside any field shifts every later field.
            string[] fields = payload.Split(',');
            if (fields.Length < Nx500iConstants.HEADER_FIELD_COUNT)
                throw new FormatException(string.Format(CultureInfo.InvariantCulture, "Expected at least {0} header fields, got {1}.", Nx500iConstants.HEADER_FIELD_COUNT, fields.Length));

            // The header mapping reads positions 0 to 11 directly, so the header count checked
            // above must cover them.
            var message = new Nx500iAnalysisMessage
            {
                MessageType = TrimField(fields[0]),
                Status = TrimField(fields[1]),
                AnalysisDateTime = ParseDateTime(fields[2], fields[3]),
                SampleId = TrimField(fields[4]),
                PatientName = TrimField(fields[5]),
                ReservedField = TrimField(fields[6]),
                Field7 = TrimField(fields[7]),
                Field8 = TrimField(fields[8]),
                Field9 = TrimField(fields[9]),
                Field10 = TrimField(fields[10]),
                Field11 = TrimField(fields[11]),
            };

            // Only whole blocks are read, so leftover fields fewer than one block size at the end
            // are silently ignored.
            var index = Nx500iConstants.HEADER_FIELD_COUNT;
            while (index + Nx500iConstants.TEST_BLOCK_FIELD_COUNT <= fields.Length)
            {
                message.Tests.Add(ParseTestBlock(fields, index));
                index += Nx500iConstants.TEST_BLOCK_FIELD_COUNT;
            }

            // A header that parses but has no complete test block is still rejected.
            if (message.Tests.Count == 0)
                throw new FormatException("No test blocks found in Fujifilm payload.");

            return message;
        }

        /// <summary>
        /// Reads block offsets 0 to 6: code, comparator, value with unit, an extra field, reference
        /// low, reference high, flags.
        /// </summary>
        private static Nx500iTestResult ParseTestBlock(string[] fields, int index)
        {
            var rawValueWithUnit = TrimField(fields[index + 2]);
            string value, unit;
            SplitValueAndUnit(rawValueWithUnit, out value, out unit);

            return new Nx500iTestResult
            {
                TestCode = TrimField(fields[index + 0]),
                Comparator = TrimField(fields[index + 1]),
                RawValueWithUnit = rawValueWithUnit,
                Value = value,
                Unit = unit,
                Field4 = TrimField(fields[index + 3]),
                ReferenceLow = TrimField(fields[index + 4]),
                ReferenceHigh = TrimField(fields[index + 5]),
                Flags = TrimField(fields[index + 6]),
            };
        }

        private static void SplitValueAndUnit(string rawValueWithUnit, out string value, out string unit)
        {
            value = rawValueWithUnit;
            unit = string.Empty;

            if (string.IsNullOrWhiteSpace(rawValueWithUnit))
                return;

            var match = ValueUnitRegex.Match(rawValueWithUnit.Trim());
            // Without a match the whole trimmed input stays as the value and the unit stays empty,
            // as with "120".
            if (!match.Success)
                return;

            value = match.Groups["value"].Value.Trim();
            unit = match.Groups["unit"].Value.Trim();
        }

        private static DateTime ParseDateTime(string dateField, string timeField)
        {
            string datePart = TrimField(dateField);
            string timePart = TrimField(timeField);
            DateTime result;
            // Dates must be day-month-year with dashes. Hours may have one or two digits, minutes
            // need two, and seconds are not accepted.
            if (!DateTime.TryParseExact(
                datePart + " " + timePart,
                new[] { "dd-MM-yyyy H:mm", "dd-MM-yyyy HH:mm" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result))
            {
                throw new FormatException("Invalid Fujifilm date/time: '" + datePart + "' '" + timePart + "'.");
            }
            return result;
        }

        /// <summary>
        /// Turns null into empty so callers and the regex never see null.
        /// </summary>
        private static string TrimField(string field)
        {
            return field == null ? string.Empty : field.Trim();
        }
    }
}
