using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AnalyzerGateway.NX500i.Constants;
using AnalyzerGateway.NX500i.Models;

namespace AnalyzerGateway.NX500i.Protocol
{
    /// <summary>
    /// Строит ответные кадры для анализатора FujiDRI-CHEM NX500i:
    ///  - Индекс (ответ на Index Request — блоки выборки заказов)
    ///  - Образец (ответ на Sample Information Request — W-блок с пробирным номером,
    ///    номером пациента, именем и числом запрошенных тестов).
    /// 
    /// Поля:
    ///  Index: "I", count(2), затем для каждого заказа sampleNo(13), patientID(13), patientName(13), speciesCode(2), sexCode(1), age(3)
    ///  Sample W: "W", sampleNo(13), patientID(13), patientName(13), testCount(2), testCode(8)*N
    /// </summary>
    public static class Nx500iWorklistBuilder
    {
        /// <summary>
        /// Upper bound on index blocks per reply, applied even when the caller asks for more.
        /// </summary>
        private const int MaxIndexRecords = Nx500iConstants.MAX_WORKLIST_INDEXES_PER_REPLY;

        /// <summary>
        /// Формирует ответ на Index Request.
        /// searchSampleNo — пробирный номер с анализатора; если пусто, отдаются первые N.
        /// </summary>
        public static byte[] BuildWorklistReply(IReadOnlyList<RequestPost> orders, string searchSampleNo, int maxIndexes)
        {
            // количество отдаваемых индексов ограничено вместимостью буфера анализатора.
            List<RequestPost> selected = SelectWorklistIndexes(orders, searchSampleNo, maxIndexes);

            var sb = new StringBuilder();
            sb.Append("I").Append(',');
            AppendIndexCount(sb, selected.Count).Append(',');

            // Blocks after the first are preceded by an ETB control character and a comma.
            for (int i = 0; i < selected.Count; i++)
            {
                if (i > 0)
                    sb.Append('\u0017').Append(',');
                AppendIndexBlock(sb, selected[i]);
            }

            return Nx500iFrameWriter.BuildFrame(sb.ToString());
        }

        /// <summary>
        /// Формирует ответ на Sample Information Request для одного образца (W-блок).
        /// sampleNo/patientId/patientName — пробирный номер, номер пациента и имя,
        /// которые передал анализатор; если они пусты, берутся из заказа.
        /// </summary>
        public static byte[] BuildSampleInfoReply(RequestPost order, string sampleNo, string patientId, string patientName)
        {
            // Blank codes are removed both before and after truncation to 8 characters, and at
            // most 20 codes go out, so the 2-digit count never exceeds 20.
            var testCodes = (order?.ResearchRequest ?? new List<string>())
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Select(NormalizeTestCode)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Take(Nx500iConstants.MAX_TESTS_PER_SAMPLE)
                .ToList();

            var sb = new StringBuilder();
            sb.Append("W").Append(',');
            sb.Append(Nx500iFrameWriter.PadField(string.IsNullOrWhiteSpace(sampleNo) ? GetSampleNo(order) : sampleNo, Nx500iConstants.FIELD_SAMPLE_NO)).Append(',');
            sb.Append(Nx500iFrameWriter.PadField(string.IsNullOrWhiteSpace(patientId) ? GetPatientId(order) : patientId, Nx500iConstants.FIELD_PATIENT_ID)).Append(',');
            sb.Append(Nx500iFrameWriter.PadField(string.IsNullOrWhiteSpace(patientName) ? GetPatientName(order) : patientName, Nx500iConstants.FIELD_PATIENT_NAME)).Append(',');
            sb.Append(Nx500iFrameWriter.PadField(testCodes.Count.ToString(), Nx500iConstants.FIELD_NUMBER_OF_TESTS));

            foreach (string code in testCodes)
            {
                sb.Append(',');
                sb.Append(Nx500iFrameWriter.PadField(code, Nx500iConstants.FIELD_TEST_NAME));
            }

            return Nx500iFrameWriter.BuildFrame(sb.ToString());
        }

        /// <summary>
        /// A zero count is followed by the echoed search number padded to 13 characters rather than
        /// by any index block.
        /// </summary>
        public static byte[] BuildEmptyWorklistReply(string searchSampleNo)
        {
            var sb = new StringBuilder();
            sb.Append("I").Append(',');
            AppendIndexCount(sb, 0).Append(',');
            sb.Append(Nx500iFrameWriter.PadField(searchSampleNo ?? string.Empty, Nx500iConstants.FIELD_SAMPLE_NO));
            return Nx500iFrameWriter.BuildFrame(sb.ToString());
        }

        /// <summary>
        /// Пустой ответ «нет информации по образцу» (Sample-блок с числом тестов 0).
        /// Ключевые поля (номер образца, пациента) пробрасываются как есть.
        /// </summary>
        public static byte[] BuildEmptySampleInfoReply(string sampleNo, string patientId, string patientName)
        {
            var sb = new StringBuilder();
            sb.Append("W").Append(',');
            sb.Append(Nx500iFrameWriter.PadField(sampleNo, Nx500iConstants.FIELD_SAMPLE_NO)).Append(',');
            sb.Append(Nx500iFrameWriter.PadField(patientId, Nx500iConstants.FIELD_PATIENT_ID)).Append(',');
            sb.Append(Nx500iFrameWriter.PadField(patientName, Nx500iConstants.FIELD_PATIENT_NAME)).Append(',');
            sb.Append(Nx500iFrameWriter.PadField("0", Nx500iConstants.FIELD_NUMBER_OF_TESTS));
            return Nx500iFrameWriter.BuildFrame(sb.ToString());
        }

        /// <summary>
        /// Ищет заказ, соответствующий образцу, пришедшему в Sample Information Request.
        ///
        /// Порядок сопоставления:
        ///  a) sampleNo как numeric UritId;
        ///  b) sampleNo как текстовый номер образца (UritId или UUID);
        ///  c) patientId;
        ///  d) patientName.
        ///
        /// Возвращает null, если ни один критерий не сработал.
        /// </summary>
        public static RequestPost FindOrderForSampleRequest(IReadOnlyList<RequestPost> orders,
            string sampleNo, string patientId, string patientName)
        {
            if (orders == null || orders.Count == 0) return null;

            string sample = (sampleNo ?? string.Empty).Trim();

            // 1. sampleNo как numeric UritId (основной путь).
            if (!string.IsNullOrEmpty(sample))
            {
                long numericId;
                if (long.TryParse(sample, out numericId))
                {
                    // When several orders share the same UritId, the first in list order wins.
                    var exact = orders.FirstOrDefault(o => o.UritId == numericId);
                    if (exact != null) return exact;
                }

                // Текстовое совпадение (анализатор вернул UUID вместо числа)
                var textMatch = orders.FirstOrDefault(o =>
                    string.Equals(GetSampleNo(o).Trim(), sample, StringComparison.OrdinalIgnoreCase));
                if (textMatch != null) return textMatch;
            }

            // 2. patientId
            string pid = (patientId ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(pid))
            {
                // GetPatientId returns the same value as GetSampleNo, so this step only matches
                // what the sample number could also have matched.
                var byPid = orders.FirstOrDefault(o =>
                    string.Equals(GetPatientId(o).Trim(), pid, StringComparison.OrdinalIgnoreCase));
                if (byPid != null) return byPid;
            }

            // 3. patientName
            string pname = (patientName ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(pname))
            {
                // Returns null when no name matches; there is no further fallback.
                return orders.FirstOrDefault(o =>
                    string.Equals(GetPatientName(o).Trim(), pname, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }

        /// <summary>
        /// Пытается получить UritId из поля SampleNo; при неудаче возвращает 0.
        /// </summary>
        public static long TryResolveUritId(string sampleId)
        {
            // Zero means unresolved; a non-numeric or blank ID and the literal "0" look the same
            // to the caller.
            if (string.IsNullOrWhiteSpace(sampleId)) return 0;
            long result;
            return long.TryParse(sampleId.Trim(), out result) ? result : 0;
        }

        private static List<RequestPost> SelectWorklistIndexes(IReadOnlyList<RequestPost> orders,
            string searchSampleNo, int maxIndexes)
        {
            if (orders == null || orders.Count == 0)
                return new List<RequestPost>();

            // A non-positive maxIndexes means use the cap of 20; a larger request is clamped to
            // 20.
            int limit = maxIndexes > 0 ? Math.Min(maxIndexes, MaxIndexRecords) : MaxIndexRecords;

            // Ordering by UritId makes continuation from a given sample stable between requests;
            // orders without an ID (0) sort first.
            var ordered = orders.OrderBy(o => o.UritId).ToList();
            int start = 0;
            string search = (searchSampleNo ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(search))
            {
                // выдача продолжается с образца, номер которого передан в Index Request
                start = ordered.FindIndex(o => string.Equals(GetSampleNo(o).Trim(), search, StringComparison.OrdinalIgnoreCase));
                if (start < 0)
                {
                    // fallback: number search (если sampleNo не совпал текстово, ищем по UritId числовому)
                    long numericStart;
                    if (long.TryParse(search, out numericStart))
                        start = ordered.FindIndex(o => o.UritId == numericStart);
                }
                // An unknown search number restarts the list from the beginning instead of
                // returning nothing.
                if (start < 0) start = 0;
            }

            var selected = new List<RequestPost>();
            for (int i = start; i < ordered.Count && selected.Count < limit; i++)
                selected.Add(ordered[i]);

            return selected;
        }

        private static StringBuilder AppendIndexCount(StringBuilder sb, int count)
        {
            sb.Append(Nx500iFrameWriter.PadField(count.ToString(), Nx500iConstants.FIELD_NUMBER_OF_INDEXES));
            return sb;
        }

        private static void AppendIndexBlock(StringBuilder sb, RequestPost order)
        {
            sb.Append(Nx500iFrameWriter.PadField(GetSampleNo(order), Nx500iConstants.FIELD_SAMPLE_NO)).Append(',');
            sb.Append(Nx500iFrameWriter.PadField(GetPatientId(order), Nx500iConstants.FIELD_PATIENT_ID)).Append(',');
            sb.Append(Nx500iFrameWriter.PadField(GetPatientName(order), Nx500iConstants.FIELD_PATIENT_NAME)).Append(',');
            sb.Append(Nx500iFrameWriter.PadNumericField(GetSpeciesCode(order), Nx500iConstants.FIELD_SPECIES)).Append(',');
            sb.Append(Nx500iFrameWriter.PadNumericField(GetSexCode(order), Nx500iConstants.FIELD_SEX)).Append(',');
            sb.Append(Nx500iFrameWriter.PadNumericField(GetAgeCode(order), Nx500iConstants.FIELD_AGE));
        }

        public static string GetSampleNo(RequestPost order)
        {
            if (order == null)
                return string.Empty;
            return order.UritId > 0 ? order.UritId.ToString() : (order.Uuid ?? string.Empty);
        }

        private static string GetPatientId(RequestPost order)
        {
            if (order == null)
                return string.Empty;
            return order.UritId > 0 ? order.UritId.ToString() : (order.Uuid ?? string.Empty);
        }

        private static string GetPatientName(RequestPost order)
        {
            if (order == null)
                return string.Empty;
            // Falls back from the animal name to the owner name and then to the Uuid, then
            // transliterates the result.
            string raw = !string.IsNullOrWhiteSpace(order.NameOfAnimal)
                ? order.NameOfAnimal
                : !string.IsNullOrWhiteSpace(order.NameOfOwner)
                    ? order.NameOfOwner
                    : (order.Uuid ?? string.Empty);
            return Hl7.UtilsTranslit.Translit(raw);
        }

        // Код вида животного: всегда отдаётся 0.
        private static string GetSpeciesCode(RequestPost order)
        {
            return "0";
        }

        // Код пола: 0=самец, 1=самка, 9=неизвестно.
        private static string GetSexCode(RequestPost order)
        {
            string sex = (order?.Gender ?? string.Empty).Trim();
            if (sex.Length == 0)
                return "9";
            string upper = sex.ToUpperInvariant();
            // Accepts English initials and numeric codes; anything else, including other
            // languages, maps to 9.
            if (upper.StartsWith("M") || upper == "0") return "0";
            if (upper.StartsWith("F") || upper == "1") return "1";
            return "9";
        }

        private static string GetAgeCode(RequestPost order)
        {
            string ageText = (order?.Age ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(ageText))
                return "999";
            // Only leading digits are kept, so "3y" gives "3" and "y3" gives "999". The value is
            // passed to PadNumericField with width 3.
            string digits = new string(ageText.TakeWhile(char.IsDigit).ToArray());
            return string.IsNullOrEmpty(digits) ? "999" : digits;
        }

        // Код теста в ответе Sample Information — не более 8 символов.
        private static string NormalizeTestCode(string code)
        {
            string trimmed = (code ?? string.Empty).Trim();
            return trimmed.Length <= Nx500iConstants.FIELD_TEST_NAME ? trimmed : trimmed.Substring(0, Nx500iConstants.FIELD_TEST_NAME);
        }
    }
}
