/*
 * Fills empty fields of a RequestPost from its stored raw HL7 text. EnrichFromHl7Message first
 * notes which of animal name, owner name, test codes and request date are missing. It then picks
 * OML or DSR handling by searching the text, splits it into segments, and passes the need-flags
 * on. ParseOml or ParseDsr write directly into the order, leaving fields that were already set
 * alone. Progress goes to Trace and to the optional Log callback.
 */
using System;
using System.Diagnostics;
using System.Linq;
using AnalyzerGateway.NX500i.Models;

namespace AnalyzerGateway.NX500i.Hl7
{
    /// <summary>
    /// Парсинг HL7-сообщений OML^O33 и DSR^Q03 от HC.
    /// Извлекает Имя животного, Имя владельца и список тестов из сохранённого hl7Message.
    /// Не зависит от WinForms.
    /// </summary>
    public static class OmlDsrParser
    {
        /// <summary>
        /// Optional extra sink for the same lines written to Trace; when null, only Trace receives
        /// them.
        /// </summary>
        public static Action<string> Log { get; set; }

        public static void EnrichFromHl7Message(RequestPost order)
        {
            if (order == null || string.IsNullOrWhiteSpace(order.Hl7Message))
                return;

            bool needAnimal = string.IsNullOrEmpty(order.NameOfAnimal);
            bool needOwner = string.IsNullOrEmpty(order.NameOfOwner);
            bool needResearch = order.ResearchRequest == null || order.ResearchRequest.Count == 0;
            bool needRequestDate = string.IsNullOrEmpty(order.RequestDate);

            // When all four fields are already filled, nothing is parsed or logged.
            if (!needAnimal && !needOwner && !needResearch && !needRequestDate)
                return;

            string hl7 = order.Hl7Message;
            // The type is found by a case-insensitive substring search anywhere in the text. OML
            // is tested first, so text containing both markers is handled as OML.
            string messageType = hl7.IndexOf("OML^O33", StringComparison.OrdinalIgnoreCase) >= 0 ? "OML"
                : hl7.IndexOf("DSR^Q03", StringComparison.OrdinalIgnoreCase) >= 0 ? "DSR" : null;

            LogMsg($"[OmlDsrParser] uritId={order.UritId}: парсинг hl7Message (тип={messageType ?? "неизвестен"}), needAnimal={needAnimal}, needOwner={needOwner}, needResearch={needResearch}, needRequestDate={needRequestDate}");

            // Splitting on both CR and LF with RemoveEmptyEntries copes with CR, LF or CRLF line
            // ends without producing empty segments.
            var segments = hl7.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (messageType == "OML")
                ParseOml(segments, order, needAnimal, needOwner, needResearch, needRequestDate);
            else if (messageType == "DSR")
                ParseDsr(segments, order, needAnimal, needOwner, needResearch, needRequestDate);
        }

        private static void LogMsg(string msg)
        {
            Trace.WriteLine(msg);
            // Exceptions thrown by the callback are swallowed so that logging cannot abort
            // enrichment.
            try { Log?.Invoke(msg); } catch { }
        }

        /// <summary>
        /// OML^O33: дата запроса берётся из полей MSH (5–7) и ORC-9 — строка не менее чем из 12 цифр.
        /// </summary>
        private static void ParseOml(string[] segments, RequestPost order,
            bool needAnimal, bool needOwner, bool needResearch, bool needRequestDate)
        {
            foreach (var seg in segments)
            {
                // The first of split positions 5 to 7 that is all digits and at least 12 long
                // becomes the request date.
                if (seg.StartsWith("MSH|") && needRequestDate)
                {
                    var f = seg.Split('|');
                    for (int i = 5; i <= 7 && i < f.Length; i++)
                    {
                        string v = (f[i] ?? "").Trim();
                        if (!string.IsNullOrEmpty(v) && v.Length >= 12 && v.All(char.IsDigit))
                        {
                            order.RequestDate = v;
                            break;
                        }
                    }
                }
                else if (seg.StartsWith("ORC|") && needRequestDate)
                {
                    var f = seg.Split('|');
                    if (f.Length > 9)
                    {
                        string v = (f[9] ?? "").Trim();
                        if (!string.IsNullOrEmpty(v) && v.Length >= 12 && v.All(char.IsDigit))
                            order.RequestDate = v;
                    }
                }
                else if (seg.StartsWith("PID|"))
                {
                    var f = seg.Split('|');
                    if (needAnimal && f.Length > 5 && !string.IsNullOrEmpty(f[5]))
                        order.NameOfAnimal = f[5].Trim();
                    if (needOwner && f.Length > 20 && !string.IsNullOrEmpty(f[20]))
                        order.NameOfOwner = f[20].Trim();
                }
                else if (needResearch && seg.StartsWith("OBR|"))
                {
                    var f = seg.Split('|');
                    if (f.Length > 4 && !string.IsNullOrEmpty(f[4]))
                    {
                        var codes = f[4].Split('^')
                            .Where(c => !string.IsNullOrWhiteSpace(c))
                            .Select(c => c.Trim())
                            .ToList();
                        if (codes.Count > 0)
                        {
                            order.ResearchRequest = order.ResearchRequest ?? new System.Collections.Generic.List<string>();
                            order.ResearchRequest.Clear();
                            order.ResearchRequest.AddRange(codes);
                        }
                    }
                }
            }

            LogMsg($"[OmlDsrParser] uritId={order.UritId}: извлечено из OML: animal='{order.NameOfAnimal ?? ""}', owner='{order.NameOfOwner ?? ""}', requestDate='{order.RequestDate ?? ""}', codes=[{string.Join(", ", order.ResearchRequest ?? new System.Collections.Generic.List<string>())}]");
        }

        private static void ParseDsr(string[] segments, RequestPost order,
            bool needAnimal, bool needOwner, bool needResearch, bool needRequestDate)
        {
            // Codes are gathered here first so the order's list is only replaced if at least one
            // code is found.
            var researchCodes = new System.Collections.Generic.List<string>();

            foreach (var seg in segments)
            {
                if (!seg.StartsWith("DSP|")) continue;

                var f = seg.Split('|');
                if (f.Length < 3) continue;

                int setId;
                if (!int.TryParse(f[1], out setId)) continue;

                // DSP set id 4 holds animal and owner in one text split at the first space. For
                // example, "A B C" gives animal "A" and owner "B C"; a single word sets only the
                // animal.
                if (setId == 4 && (needAnimal | needOwner))
                {
                    string fullName = f.Length > 3 ? (f[3] ?? "").Trim() : "";
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        var parts = fullName.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (needAnimal && parts.Length >= 1) order.NameOfAnimal = parts[0];
                        if (needOwner && parts.Length >= 2) order.NameOfOwner = parts[1];
                    }
                }
                else if (setId >= 18 && needResearch && f.Length > 3)
                {
                    string field = f[3] ?? "";
                    int first = field.IndexOf('^');
                    if (first >= 0)
                    {
                        string code = field.Substring(first + 1);
                        int second = code.IndexOf('^');
                        if (second >= 0) code = code.Substring(0, second);
                        if (!string.IsNullOrWhiteSpace(code)) researchCodes.Add(code.Trim());
                    }
                }
            }

            // An existing list is cleared and refilled only when codes were found; otherwise it
            // stays untouched.
            if (needResearch && researchCodes.Count > 0)
            {
                order.ResearchRequest = order.ResearchRequest ?? new System.Collections.Generic.List<string>();
                order.ResearchRequest.Clear();
                order.ResearchRequest.AddRange(researchCodes);
            }

            LogMsg($"[OmlDsrParser] uritId={order.UritId}: извлечено из DSR: animal='{order.NameOfAnimal ?? ""}', owner='{order.NameOfOwner ?? ""}', codes=[{string.Join(", ", order.ResearchRequest ?? new System.Collections.Generic.List<string>())}]");
        }
    }
}
