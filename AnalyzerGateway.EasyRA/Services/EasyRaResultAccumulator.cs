/*
 * Collects test results that arrive one fragment at a time for a specimen and decides when that
 * specimen can be flushed as one combined result. AddFragmentAsync normalizes the specimen key and
 * stores one buffer row for each distinct received instrument code. TryCompleteAfterFragmentAsync
 * and CollectIdleReadyAsync check the order's ResearchRequest codes against those rows, or look at
 * idle time, and BuildCandidateAsync merges the rows into one AnalysisResult. After a candidate
 * has been delivered, MarkFlushedAsync must be called: it marks the key as sent and removes its
 * rows, so later fragments and checks for that key are ignored. All buffered state lives in the
 * buffer repository.
 */
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;
using AnalyzerGateway.EasyRA.Data;
using AnalyzerGateway.EasyRA.Models;
using AnalyzerGateway.EasyRA.Parsers;

namespace AnalyzerGateway.EasyRA.Services
{
    /// <summary>
    /// Накопление фрагментов результатов по специмену (пробирке) до полного набора кодов из заказа.
    /// ВАЖНО: анализатор отправляет каждый результат отдельным пакетом E1394 (по одному R-тесту),
    /// поэтому одно получение фрагмента не завершает тест заказа. Сборка начинается с таймаута
    /// тишины.
    /// </summary>
    public class EasyRaResultAccumulator
    {
        private readonly EasyRaResultBufferRepository _buffer;
        private readonly IOrderRepository _orders;
        /// <summary>
        /// Exposed through SyncRoot. No method in this class locks it, so callers that need add,
        /// complete and flush to run as one step must lock on it themselves.
        /// </summary>
        private readonly object _sync = new object();

        public object SyncRoot { get { return _sync; } }

        public EasyRaResultAccumulator(EasyRaResultBufferRepository buffer, IOrderRepository orders)
        {
            _buffer = buffer ?? throw new System.ArgumentNullException(nameof(buffer));
            // May be null. GetOrderAsync then returns null, so a specimen never counts as complete
            // and is flushed only by the idle timeout.
            _orders = orders;
        }

        /// <summary>
        /// Numeric keys lose leading zeros so that one specimen keys the same way however it was
        /// sent. For example, " 000123 " becomes "123". "0", "-5", "AB12" and values too large for
        /// a long are returned only trimmed, and null or whitespace becomes "".
        /// </summary>
        public static string NormalizeSpecimenKey(string specimenId)
        {
            if (string.IsNullOrWhiteSpace(specimenId))
                return "";
            string s = specimenId.Trim();
            long n;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0)
                return n.ToString(CultureInfo.InvariantCulture);
            return s;
        }

        public async Task AddFragmentAsync(AnalysisResult parsed, string rawFragment)
        {
            if (parsed == null) return;
            string key = NormalizeSpecimenKey(parsed.SpecimenId);
            if (string.IsNullOrEmpty(key)) return;
            // Fragments for a key that is already flushed are dropped, so no second partial result
            // is built for it.
            if (await _buffer.WasSentAsync(key)) return;

            // All rows from this fragment share one local timestamp. CollectIdleReadyAsync
            // compares it with DateTime.Now to measure silence.
            var now = System.DateTime.Now;
            // Repeated codes inside one fragment differ only by case, as in "GLU" and "glu", so
            // they produce a single row.
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            if (parsed.ReceivedInstrumentCodes != null)
            {
                foreach (var code in parsed.ReceivedInstrumentCodes)
                {
                    if (string.IsNullOrWhiteSpace(code) || !seen.Add(code)) continue;
                    bool unreportable = parsed.UnreportableCodes != null &&
                        parsed.UnreportableCodes.Exists(c => string.Equals(c, code, System.StringComparison.OrdinalIgnoreCase));
                    string adapterKey = EasyRaAstmParser.MapToAdapterKey(code);
                    string value = null;
                    // An unreportable code gets no value. Otherwise the value is first looked up
                    // directly under the adapter key, and failing that the keys are scanned,
                    // ignoring case, for either the adapter key or the raw instrument code.
                    if (!unreportable && parsed.Results != null)
                    {
                        parsed.Results.TryGetValue(adapterKey, out value);
                        if (value == null)
                        {
                            foreach (var kvp in parsed.Results)
                            {
                                if (string.Equals(kvp.Key, adapterKey, System.StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(kvp.Key, code, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    value = kvp.Value;
                                    break;
                                }
                            }
                        }
                    }
                    // A code with a blank value is still stored, flagged as unreportable. The row
                    // still counts toward completeness in IsOrderedCodeCovered.
                    await _buffer.UpsertFragmentAsync(new EasyRaResultBufferRow
                    {
                        SpecimenId = key,
                        TestCode = code,
                        AdapterKey = adapterKey,
                        Value = value,
                        IsUnreportable = unreportable || string.IsNullOrWhiteSpace(value),
                        RawFragment = rawFragment,
                        ReceivedAt = now
                    });
                }
            }
        }

        /// <summary>
        /// Подготовить пробирку к отправке, если все коды из заказа собраны.
        /// </summary>
        public async Task<EasyRaFlushCandidate> TryCompleteAfterFragmentAsync(string specimenId, int idleTimeoutMinutes)
        {
            string key = NormalizeSpecimenKey(specimenId);
            if (string.IsNullOrEmpty(key)) return null;
            if (await _buffer.WasSentAsync(key)) return null;

            // Only completeness is checked here. Specimens that go quiet before every code arrives
            // are picked up by CollectIdleReadyAsync.
            bool complete = await IsOrderCompleteAsync(key);
            if (complete)
                return await BuildCandidateAsync(key);

            return null;
        }

        /// <summary>
        /// Пробирки для отправки: набор кодов полон ИЛИ истёк idle-таймаут от последнего фрагмента.
        /// По умолчанию: анализатор шлёт отдельным E-пакетом на каждый R-тест — собираем все фрагменты по uritId.
        /// </summary>
        public async Task<System.Collections.Generic.List<EasyRaFlushCandidate>> CollectIdleReadyAsync(int idleTimeoutMinutes)
        {
            var ready = new System.Collections.Generic.List<EasyRaFlushCandidate>();
            // A non-positive timeout returns an empty list without cleanup, so even complete
            // specimens are not flushed by this method.
            if (idleTimeoutMinutes <= 0) return ready;

            await _buffer.CleanupOldSentAsync();

            var specimens = await _buffer.GetSpecimenLastReceivedAsync();
            // With a 5-minute timeout at 10:00 the cutoff is 9:55. A specimen whose last fragment
            // came at 9:55 or earlier counts as idle.
            var cutoff = System.DateTime.Now.AddMinutes(-idleTimeoutMinutes);

            foreach (var item in specimens)
            {
                if (await _buffer.WasSentAsync(item.Item1)) continue;

                bool complete = await IsOrderCompleteAsync(item.Item1);
                bool idle = item.Item2 <= cutoff;
                if (!complete && !idle) continue;

                // A null candidate, which happens when no row has a value, leaves the rows
                // buffered, and they are checked again on the next call.
                var candidate = await BuildCandidateAsync(item.Item1);
                if (candidate != null)
                    ready.Add(candidate);
            }

            return ready;
        }

        public async Task MarkFlushedAsync(string specimenKey)
        {
            if (string.IsNullOrEmpty(specimenKey)) return;
            // The key is marked as sent before its rows are deleted. If the delete fails,
            // WasSentAsync still stops the leftover rows from being flushed again.
            await _buffer.MarkSentAsync(specimenKey);
            await _buffer.DeleteFragmentsAsync(specimenKey);
        }

        private async Task<bool> IsOrderCompleteAsync(string specimenKey)
        {
            var order = await GetOrderAsync(specimenKey);
            // Without an order, or with an empty code list, a specimen is never complete here, and
            // only the idle path can flush it.
            if (order == null || order.ResearchRequest == null || order.ResearchRequest.Count == 0)
                return false;

            var fragments = await _buffer.GetFragmentsAsync(specimenKey);
            if (fragments.Count == 0) return false;

            foreach (string ordered in order.ResearchRequest)
            {
                // Blank ordered codes are skipped. Every remaining trimmed code must be matched by
                // some row, and one missing code makes the result false.
                if (string.IsNullOrWhiteSpace(ordered)) continue;
                var trimmed = ordered.Trim();
                if (!IsOrderedCodeCovered(trimmed, fragments))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A row covers an ordered code when its TestCode or AdapterKey equals that code, or when
        /// its stored or mapped key equals the code's mapped key, all ignoring case. For example,
        /// ordered "glu" is covered by a row with TestCode "GLU". Unreportable rows count as well.
        /// </summary>
        private static bool IsOrderedCodeCovered(string orderedCode, System.Collections.Generic.List<EasyRaResultBufferRow> fragments)
        {
            string adapterKey = EasyRaAstmParser.MapToAdapterKey(orderedCode);

            foreach (var row in fragments)
            {
                if (string.Equals(row.TestCode, orderedCode, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(row.AdapterKey, orderedCode, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(row.AdapterKey, adapterKey, System.StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(EasyRaAstmParser.MapToAdapterKey(row.TestCode), adapterKey, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private async Task<RequestPost> GetOrderAsync(string specimenKey)
        {
            if (_orders == null) return null;
            long uritId;
            // Only keys that parse as a positive long are looked up as an order id. For keys such
            // as "AB12", null is returned.
            if (!long.TryParse(specimenKey, System.Globalization.NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out uritId) || uritId <= 0)
                return null;
            return await _orders.GetOrderByUritIdAsync(uritId);
        }

        private async Task<EasyRaFlushCandidate> BuildCandidateAsync(string specimenKey)
        {
            var fragments = await _buffer.GetFragmentsAsync(specimenKey);
            if (fragments == null || fragments.Count == 0) return null;

            var results = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var unreportable = new System.Collections.Generic.List<string>();
            var instrumentCodes = new System.Collections.Generic.List<string>();
            var raw = new StringBuilder();
            // Becomes the latest ReceivedAt of the fragments.
            var analysisTime = System.DateTime.MinValue;
            string sampleType = "";

            foreach (var row in fragments)
            {
                // Distinct codes are kept in the order they were first seen, ignoring case.
                if (!instrumentCodes.Exists(c => string.Equals(c, row.TestCode, System.StringComparison.OrdinalIgnoreCase)))
                    instrumentCodes.Add(row.TestCode);

                if (row.IsUnreportable || string.IsNullOrWhiteSpace(row.Value))
                {
                    if (!unreportable.Exists(c => string.Equals(c, row.TestCode, System.StringComparison.OrdinalIgnoreCase)))
                        unreportable.Add(row.TestCode);
                }
                else
                {
                    string ak = string.IsNullOrWhiteSpace(row.AdapterKey)
                        ? EasyRaAstmParser.MapToAdapterKey(row.TestCode)
                        : row.AdapterKey;
                    // When rows share an adapter key, ignoring case, the value from the later row
                    // overwrites the earlier one.
                    results[ak] = row.Value;
                }

                if (!string.IsNullOrEmpty(row.RawFragment))
                {
                    // Raw fragments are joined with CRLF, and empty ones are skipped.
                    if (raw.Length > 0) raw.Append("\r\n");
                    raw.Append(row.RawFragment);
                }
                if (row.ReceivedAt > analysisTime || analysisTime == System.DateTime.MinValue)
                    analysisTime = row.ReceivedAt;
            }

            // A specimen whose rows are all unreportable yields no candidate, so it stays in the
            // buffer.
            if (results.Count == 0) return null;

            var order = await GetOrderAsync(specimenKey);
            long? uritId = null;
            long parsed;
            if (long.TryParse(specimenKey, System.Globalization.NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out parsed) && parsed > 0)
                uritId = parsed;

            // OrderUritId comes from the stored order when that order has a positive UritId, and
            // otherwise from the numeric specimen key. A non-numeric key with no order leaves it
            // null.
            return new EasyRaFlushCandidate
            {
                SpecimenKey = specimenKey,
                Result = new AnalysisResult
                {
                    SpecimenId = specimenKey,
                    Uuid = order != null ? order.Uuid : null,
                    AnalysisDateTime = analysisTime,
                    SampleType = sampleType,
                    Results = results,
                    UnreportableCodes = unreportable,
                    ReceivedInstrumentCodes = instrumentCodes
                },
                CombinedRaw = raw.ToString(),
                OrderUritId = order != null && order.UritId > 0 ? order.UritId : uritId,
                OrderUuid = order != null ? order.Uuid : null
            };
        }
    }
}
