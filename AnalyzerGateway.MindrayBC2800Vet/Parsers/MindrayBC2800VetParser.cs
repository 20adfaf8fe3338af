/*
 * Turns one text result block into an AnalysisResult. Parse cuts the text at the first 'A' and
 * reads the 21-character header after it through a FieldCursor. It then chooses a body layout by
 * peeking where the species code would sit, and that layout's reader continues with the same
 * cursor, so each field width must match the block exactly for later fields to land correctly.
 * Numeric fields are rescaled by their implied decimals and stored as text in Results under their
 * codes. Too short a block, or one yielding no values, gives null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EasyAnalyzerGateway.Core.Models;

namespace AnalyzerGateway.MindrayBC2800Vet.Parsers
{
    // Разбор блока результата 'A' анализатора BC-2800Vet.
    //
    // Блок — последовательные ASCII-поля фиксированной ширины. Первые 22 знака —
    // шапка (маркер 'A', Sample ID, режим пробы, дата и время), за ней тело
    // одной из трёх раскладок, которая выбирается по коду вида животного:
    //   - Diff    — с WBC-дифференциалом;
    //   - Reduced — без WBC-дифференциала;
    //   - Goat    — коза: свой состав RBC-полей, без PLT и WBC-дифференциала.
    public class MindrayBC2800VetParser : IMindrayBC2800VetParser
    {
        /// <summary>
        /// One channel row is 256 channels of 3 characters, 768 in all, and the 2304-character
        /// histogram block is three times that width.
        /// </summary>
        private const int HistogramChannels = 256;
        private const int HistogramChannelWidth = 3;
        // Общая ширина блока гистограмм в знаках.
        private const int HistogramsTotalWidth = 2304;

        // Ширина шапки: маркер 'A', Sample ID, режим, дата и время.
        private const int HeaderWidth = 22;

        // Ширина полей тела до кода вида, по раскладке.
        private const int DiffParamsBeforeSpecies = 77;
        /// <summary>
        /// These counts must equal what each body reader consumes before taking the species code.
        /// Diff is 16 + 9 + 25 + 13 + 4 + 3 + 7 = 77. Reduced is WBC 4, gap 21, RBC group 25, PLT
        /// group 13 and gap 14, also 77. Goat is 4 + 21 + 26 + 27 = 78, because its RDW is one
        /// character wider and it has no PLT group.
        /// </summary>
        private const int ReducedParamsBeforeSpecies = 77;
        private const int GoatParamsBeforeSpecies = 78;

        // Коды видов с раскладкой Diff.
        private static readonly HashSet<string> DiffSpeciesCodes = new HashSet<string>(StringComparer.Ordinal)
        {
            "00", // Dog
            "01", // Cat
            "02", // Horse
            "04", // Cow
            "11", // Rat
            "12", // Mouse
            "13", // Rabbit
            "16", // Monkey
        };

        // Коды видов с раскладкой Reduced.
        private static readonly HashSet<string> ReducedSpeciesCodes = new HashSet<string>(StringComparer.Ordinal)
        {
            "03", // Pig
            "05", // Buffalo
            "07", // Custom1
            "08", // Custom2
            "09", // Custom3
            "14", // Camel
            "15", // Sheep
        };

        // Названия видов по коду вида.
        private static readonly Dictionary<string, string> SpeciesNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "00", "Dog" },
            { "01", "Cat" },
            { "02", "Horse" },
            { "03", "Pig" },
            { "04", "Cow" },
            { "05", "Buffalo" },
            { "06", "Goat" },
            { "07", "Custom1" },
            { "08", "Custom2" },
            { "09", "Custom3" },
            { "11", "Rat" },
            { "12", "Mouse" },
            { "13", "Rabbit" },
            { "14", "Camel" },
            { "15", "Sheep" },
            { "16", "Monkey" },
        };

        public AnalysisResult Parse(string rawMessage)
        {
            // Null, empty and all-whitespace input gives null without further checks.
            if (string.IsNullOrWhiteSpace(rawMessage)) return null;

            string text = rawMessage.Trim();
            // Маркер результата — 'A'; ищем его, а не берём text[0].
            int markerIndex = text.IndexOf('A');
            if (markerIndex < 0) return null;
            // Dropping everything before the first 'A' puts the marker at index 0, which the fixed
            // offsets in DetectLayout rely on.
            if (markerIndex > 0) text = text.Substring(markerIndex);
            if (text.Length < 1) return null;
            // Разбираются только блоки 'A'.
            char blockType = text[0];
            if (blockType == 'B' || blockType == 'C') return null;
            if (blockType != 'A') return null;
            // Starting at 1 skips the marker, so after the header the cursor stands at 22.
            FieldCursor cursor = new FieldCursor(text, 1); // пропустить 'A'

            string specimenId;
            string sampleMode;
            DateTime analysisDateTime;
            // The header fails only when the text is too short for its 21 characters; unreadable
            // date digits do not fail it.
            if (!TryParseCommonHeader(cursor, out specimenId, out sampleMode, out analysisDateTime))
                return null;

            // Раскладка определяется по коду вида на известных смещениях.
            LayoutKind layout = DetectLayout(text, cursor.Position);
            // Unknown means fewer than 79 characters follow the header. The Diff reader needs 79
            // characters to reach and include the species code, so this path ends with the body
            // failing and Parse returning null.
            if (layout == LayoutKind.Unknown)
            {
                // Раскладка не определена — по умолчанию Diff.
                layout = LayoutKind.Diff;
            }

            string speciesCode;
            // The result is created before the body is read because each body reader adds its
            // values straight into result.Results.
            AnalysisResult result = new AnalysisResult
            {
                SpecimenId = specimenId,
                AnalysisDateTime = analysisDateTime,
            };
            bool bodyOk;
            switch (layout)
            {
                case LayoutKind.Diff:
                    bodyOk = TryParseDiffBody(cursor, result, out speciesCode);
                    break;
                case LayoutKind.Reduced:
                    bodyOk = TryParseReducedBody(cursor, result, out speciesCode);
                    break;
                case LayoutKind.Goat:
                    bodyOk = TryParseGoatBody(cursor, result, out speciesCode);
                    break;
                default:
                    return null;
            }
            if (!bodyOk) return null;

            // Режим пробы и вид животного записываются в SampleType.
            string speciesName;
            // An unlisted code is shown as-is. For example, code "01" with mode "1" gives
            // "Mode=1;Species=Cat", while code "10" gives "Species=10".
            if (!SpeciesNames.TryGetValue(speciesCode ?? string.Empty, out speciesName))
                speciesName = speciesCode ?? "Unknown";
            result.SampleType = string.Format("Mode={0};Species={1}", sampleMode ?? "?", speciesName);

            // A block where every field was blank, asterisks or non-numeric yields null rather
            // than an empty result.
            return result.Results.Count > 0 ? result : null;
        }

        /// <summary>
        /// Takes the ID (8), mode (1), month (2), day (2), year (4), hour (2) and minute (2) in
        /// that order, for 21 characters.
        /// </summary>
        private static bool TryParseCommonHeader(FieldCursor cursor, out string specimenId, out string sampleMode, out DateTime analysisDateTime)
        {
            specimenId = null;
            sampleMode = null;
            // DateTime.Now stays as the time when any date part is not a number or the parts form
            // no valid date, such as month 13; seconds are always 0.
            analysisDateTime = DateTime.Now;

            string id;
            if (!cursor.TryTake(8, out id)) return false;
            specimenId = id.Trim();
            // An ID made only of asterisks becomes null, the same as a blank one.
            if (string.IsNullOrEmpty(specimenId) || IsUnavailable(specimenId)) specimenId = null;

            string mode;
            if (!cursor.TryTake(1, out mode)) return false;
            sampleMode = mode.Trim();

            string mm, dd, yyyy, hh, min;
            if (!cursor.TryTake(2, out mm) || !cursor.TryTake(2, out dd) ||
                !cursor.TryTake(4, out yyyy) || !cursor.TryTake(2, out hh) ||
                !cursor.TryTake(2, out min))
                return false;

            int month, day, year, hour, minute;
            if (int.TryParse(mm.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out month) &&
                int.TryParse(dd.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out day) &&
                int.TryParse(yyyy.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out year) &&
                int.TryParse(hh.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out hour) &&
                int.TryParse(min.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out minute))
            {
                try
                {
                    analysisDateTime = new DateTime(year, month, day, hour, minute, 0);
                }
                catch (ArgumentOutOfRangeException)
                {
                    analysisDateTime = DateTime.Now;
                }
            }
            return true;
        }

        /// <summary>
        /// Offsets are counted from the start of the block, including the 'A'. The species code
        /// sits at 22+77=99 for Diff and Reduced, and at 22+78=100 for Goat. A Goat code at 100
        /// wins over a Dog code at 99, which is then the Goat's '0' with a zero before it.
        /// </summary>
        private static LayoutKind DetectLayout(string body, int afterHeaderPosition)
        {
            // For example, code "12" at offset 99 with no "06" at 100 selects Diff.
            string diffSpecies = PeekSpecies(body, HeaderWidth + DiffParamsBeforeSpecies);
            if (diffSpecies != null && DiffSpeciesCodes.Contains(diffSpecies) && PeekSpecies(body, HeaderWidth + GoatParamsBeforeSpecies) != "06") return LayoutKind.Diff;
            // Reduced reads the same offset as Diff, so the two layouts are told apart only by
            // which code set contains the pair.
            string reducedSpecies = PeekSpecies(body, HeaderWidth + ReducedParamsBeforeSpecies);
            if (reducedSpecies != null && ReducedSpeciesCodes.Contains(reducedSpecies)) return LayoutKind.Reduced;
            string goatSpecies = PeekSpecies(body, HeaderWidth + GoatParamsBeforeSpecies);
            if (goatSpecies != null && goatSpecies == "06") return LayoutKind.Goat;

            // Запасной вариант по длине: хватает ли знаков до кода вида включительно.
            int remainingWidth = body.Length - afterHeaderPosition;
            // remainingWidth counts from the end of the header at 22. With 79 or more characters
            // the fallback picks Diff, and fewer gives Unknown.
            if (remainingWidth >= DiffParamsBeforeSpecies + 2) return LayoutKind.Diff;
            if (remainingWidth >= ReducedParamsBeforeSpecies + 2) return LayoutKind.Reduced;
            if (remainingWidth >= GoatParamsBeforeSpecies + 2) return LayoutKind.Goat;
            return LayoutKind.Unknown;
        }

        private static string PeekSpecies(string body, int offset)
        {
            // Returns null when the two characters do not fit. The pair is not trimmed, so a
            // space-padded code matches no set here, unlike the trimmed code the body readers
            // return.
            if (body == null || offset < 0 || offset + 2 > body.Length) return null;
            return body.Substring(offset, 2);
        }

        /// <summary>
        /// AddNumeric never fails the body; a field that does not fit is simply skipped. Only the
        /// TrySkip gaps and the species TryTake turn a short block into a failure.
        /// </summary>
        private static bool TryParseDiffBody(FieldCursor cursor, AnalysisResult result, out string speciesCode)
        {
            speciesCode = null;
            AddNumeric(result, "WBC", cursor, 4, 1);
            AddNumeric(result, "LYM#", cursor, 4, 1);
            AddNumeric(result, "MON#", cursor, 4, 1);
            AddNumeric(result, "GRA#", cursor, 4, 1);
            AddNumeric(result, "LYM%", cursor, 3, 1);
            AddNumeric(result, "MON%", cursor, 3, 1);
            AddNumeric(result, "GRA%", cursor, 3, 1);
            // RBC, HGB, MCHC, MCV, MCH, RDW, HCT
            AddNumeric(result, "RBC", cursor, 4, 2);
            AddNumeric(result, "HGB", cursor, 3, 0);
            AddNumeric(result, "MCHC", cursor, 4, 0);
            AddNumeric(result, "MCV", cursor, 4, 1);
            AddNumeric(result, "MCH", cursor, 4, 1);
            AddNumeric(result, "RDW", cursor, 3, 1);
            AddNumeric(result, "HCT", cursor, 3, 1);
            // PLT, MPV, PDW, PCT
            AddNumeric(result, "PLT", cursor, 4, 0);
            AddNumeric(result, "MPV", cursor, 3, 1);
            AddNumeric(result, "PDW", cursor, 3, 1);
            AddNumeric(result, "PCT", cursor, 3, 3);
            // The unread 4- and 7-character gaps keep Eos% and the species code at their fixed
            // offsets 67 and 77 within the body.
            if (!cursor.TrySkip(4)) return false;
            AddNumeric(result, "Eos%", cursor, 3, 1);
            if (!cursor.TrySkip(7)) return false;

            if (!cursor.TryTake(2, out speciesCode)) return false;
            speciesCode = speciesCode.Trim();

            // Пропуск 48 знаков и блока гистограмм.
            if (!cursor.TrySkip(48)) return true;
            cursor.TrySkip(HistogramsTotalWidth);
            return true;
        }

        private static bool TryParseReducedBody(FieldCursor cursor, AnalysisResult result, out string speciesCode)
        {
            speciesCode = null;
            // WBC, затем 21 знак на месте WBC-дифференциала.
            AddNumeric(result, "WBC", cursor, 4, 1);
            // 21 is three 4-wide counts plus three 3-wide percentages, so RBC starts at body
            // offset 25, the same as in Diff.
            if (!cursor.TrySkip(21)) return false;
            AddNumeric(result, "RBC", cursor, 4, 2);
            AddNumeric(result, "HGB", cursor, 3, 0);
            AddNumeric(result, "MCHC", cursor, 4, 0);
            AddNumeric(result, "MCV", cursor, 4, 1);
            AddNumeric(result, "MCH", cursor, 4, 1);
            AddNumeric(result, "RDW", cursor, 3, 1);
            AddNumeric(result, "HCT", cursor, 3, 1);
            AddNumeric(result, "PLT", cursor, 4, 0);
            AddNumeric(result, "MPV", cursor, 3, 1);
            AddNumeric(result, "PDW", cursor, 3, 1);
            AddNumeric(result, "PCT", cursor, 3, 3);
            // 14 equals Diff's 4-character gap, the 3-character Eos% and the 7-character gap,
            // which puts the species code at 77 as in Diff; Eos% is not read in this layout.
            if (!cursor.TrySkip(14)) return false;

            if (!cursor.TryTake(2, out speciesCode)) return false;
            speciesCode = speciesCode.Trim();
            // Пропуск 48 знаков и блока гистограмм.
            if (!cursor.TrySkip(48)) return true;
            cursor.TrySkip(HistogramsTotalWidth);
            return true;
        }

        /// <summary>
        /// Reads only WBC and the RBC group, so a Goat result never contains PLT, MPV, PDW, PCT or
        /// differential values.
        /// </summary>
        private static bool TryParseGoatBody(FieldCursor cursor, AnalysisResult result, out string speciesCode)
        {
            speciesCode = null;
            AddNumeric(result, "WBC", cursor, 4, 1);
            if (!cursor.TrySkip(21)) return false;
            AddNumeric(result, "RBC", cursor, 4, 2);
            AddNumeric(result, "HGB", cursor, 3, 0);
            AddNumeric(result, "MCHC", cursor, 4, 0);
            AddNumeric(result, "MCV", cursor, 4, 1);
            AddNumeric(result, "MCH", cursor, 4, 1);
            // RDW here is 4 wide with two implied decimals, for example "1534" becomes 15.34; in
            // the other layouts it is 3 wide with one decimal.
            AddNumeric(result, "RDW", cursor, 4, 2);
            AddNumeric(result, "HCT", cursor, 3, 1);
            // Оставшиеся 27 знаков до кода вида.
            if (!cursor.TrySkip(27)) return false;

            if (!cursor.TryTake(2, out speciesCode)) return false;
            speciesCode = speciesCode.Trim();

            // Пропуск 48 знаков и блока гистограмм.
            if (!cursor.TrySkip(48)) return true;
            cursor.TrySkip(HistogramsTotalWidth);
            return true;
        }

        // --- numeric field helpers ---

        private static void AddNumeric(AnalysisResult result, string code, FieldCursor cursor, int width, int decimalPlaces)
        {
            string raw;
            // A failed TryTake does not move the cursor, so once one field overruns the text every
            // later field in that body is skipped too.
            if (!cursor.TryTake(width, out raw)) return;
            string trimmed = raw.Trim();
            // Blank and all-asterisk fields add no entry, so Results holds only codes that had a
            // value.
            if (string.IsNullOrEmpty(trimmed) || IsUnavailable(trimmed)) return;
            // Анализатор шлёт числа без десятичной точки: целое значение
            // делится на 10 в степени decimalPlaces.
            long integerValue;
            if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out integerValue))
            {
                // Example: WBC "0123" with one decimal gives 123 / 10 = 12.3, stored as "12.3",
                // and PCT "025" with three decimals gives "0.025". A leading sign is accepted, so
                // "-12" with one decimal gives "-1.2".
                double scaledValue = decimalPlaces > 0 ? integerValue / Math.Pow(10, decimalPlaces) : integerValue;
                result.Results[code] = FormatValue(scaledValue, decimalPlaces);
                return;
            }

            if (trimmed.StartsWith(".", StringComparison.Ordinal) && trimmed.Length > 1 && char.IsDigit(trimmed[1]))
            {
                // ".29" — анализатор иногда пропускает ведущий 0.
                trimmed = "0" + trimmed;
            }
            // Text that is not an integer, such as "1.5", is taken as already scaled and only
            // reformatted, for example "1.50" with two decimals; anything else unparsable adds no
            // entry.
            double value;
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                result.Results[code] = FormatValue(value, decimalPlaces);
        }

        /// <summary>
        /// With no decimals Math.Round applies its default to-even rounding, so 134.5 becomes
        /// "134". Otherwise exactly decimalPlaces digits are printed, so 12.3 with two decimals
        /// becomes "12.30".
        /// </summary>
        private static string FormatValue(double value, int decimalPlaces)
        {
            if (decimalPlaces <= 0)
                return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
            return value.ToString("0." + new string('0', decimalPlaces), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True for an empty string or one made only of '*' such as "****". "*1" is false, and
        /// AddNumeric then drops it because it cannot be parsed as a number.
        /// </summary>
        private static bool IsUnavailable(string value)
        {
            if (string.IsNullOrEmpty(value)) return true;
            foreach (char ch in value)
                if (ch != '*') return false;
            return true;
        }

        // Читатель кадра с позицией: каждая TryTake(width) продвигает
        // позицию на width знаков.
        private sealed class FieldCursor
        {
            private readonly string _text;
            private int _position;

            /// <summary>
            /// The position is an absolute index into text, which Parse starts at 1.
            /// </summary>
            public FieldCursor(string text, int position)
            {
                _text = text ?? string.Empty;
                _position = position;
            }

            public int Position => _position;

            /// <summary>
            /// A negative width or a read past the end returns false with value null and the
            /// position unchanged.
            /// </summary>
            public bool TryTake(int width, out string value)
            {
                value = null;
                if (width < 0 || _position + width > _text.Length) return false;
                value = _text.Substring(_position, width);
                _position += width;
                return true;
            }

            /// <summary>
            /// Moves forward without returning characters, under the same bounds rule as TryTake.
            /// </summary>
            public bool TrySkip(int width)
            {
                if (width < 0 || _position + width > _text.Length) return false;
                _position += width;
                return true;
            }
        }

        /// <summary>
        /// Unknown is returned by DetectLayout only when no species code and no length rule
        /// matches, and Parse replaces it with Diff.
        /// </summary>
        private enum LayoutKind
        {
            Unknown = 0,
            Diff,
            Reduced,
            Goat
        }
    }
}
