/*
 * Turns MLLP-framed HL7 bytes from the C10A analyzer into plain result objects: ParseOrlO34 reads
 * the order response and ParseOulR22 reads an observation result. Both first call
 * RemoveMllpWrapper, which strips the frame bytes and decodes UTF-8, then split the text into
 * segments and each segment into '|' fields, switching on the segment name. Fields are read by raw
 * index, so fields[n] is HL7 field n except in MSH, where the separator itself is MSH-1 and every
 * index shifts down by one. Unknown segments are ignored. A later segment overwrites values from
 * an earlier one unless a UritId == 0 guard stops it.
 */
using System;
using System.Text;
using System.Collections.Generic;
using AnalyzerGateway.C10.Constants;

namespace AnalyzerGateway.C10.Hl7
{
    /// <summary>
    /// Парсер HL7 сообщений для C10A Urit
    /// </summary>
    public static class C10Hl7Parser
    {
        /// <summary>
        /// Парсинг ORL_O34 (Order Response)
        /// </summary>
        public static OrlO34Response ParseOrlO34(byte[] message)
        {
            // Null or empty input throws here; a one- or two-byte message passes this check, but
            // RemoveMllpWrapper then throws because it is shorter than three bytes.
            if (message == null || message.Length == 0)
                throw new ArgumentException("Message is empty", nameof(message));

            var content = RemoveMllpWrapper(message);
            // Only '\r' separates segments here, unlike ParseOulR22; with '\n' separators, the
            // later segments stay inside the fields of the first one and are never matched by
            // name.
            var segments = content.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);

            var response = new OrlO34Response();

            foreach (var seg in segments)
            {
                if (string.IsNullOrWhiteSpace(seg)) continue;

                var fields = seg.Split('|');
                if (fields.Length == 0) continue;

                switch (fields[0])
                {
                    case "MSA":
                        // MSA|AA|{urit_id_hex}
                        if (fields.Length >= 2)
                        {
                            // The MSA-1 acknowledgement code, such as AA or AE, is stored as given
                            // without validation.
                            response.Status = fields[1]; // AA или AE
                            // MSA-2 is tried as hex first, so "1A" gives 26, and an all-digit
                            // value is also read as hex, so "26" gives 38. The decimal branch runs
                            // only when the hex parse fails, for example on a signed value such as
                            // "+5". If both parses fail, UritId stays 0.
                            if (fields.Length >= 3)
                            {
                                // Парсим uritId из второго поля MSA
                                // Формат: "{urit_id_hex}" (hex формат)
                                if (long.TryParse(fields[2], System.Globalization.NumberStyles.HexNumber, null, out var uritIdHex))
                                {
                                    response.UritId = uritIdHex;
                                }
                                // Если не hex, пробуем как запасной вариант
                                else if (long.TryParse(fields[2], out var uritIdDec))
                                {
                                    response.UritId = uritIdDec;
                                }
                            }
                        }
                        break;

                    case "ORC":
                        // ORC|{status}|{uritId}|...
                        if (fields.Length >= 3)
                        {
                            // ORC-2 is read as decimal here, unlike the hex MSA-2, and only while
                            // UritId is still 0. Segments are handled in order, so an ORC placed
                            // before MSA sets the value and a parsable MSA then overwrites it.
                            if (response.UritId == 0 && long.TryParse(fields[2], out var uritId2))
                            {
                                response.UritId = uritId2;
                            }
                        }
                        break;

                    case "ERR":
                        // ERR-3 goes to ErrorCode and ERR-8 to ErrorMessage, which stays empty
                        // when the segment has fewer than nine fields; a later ERR segment
                        // replaces an earlier one.
                        if (fields.Length >= 4)
                        {
                            response.ErrorCode = fields.Length > 3 ? fields[3] : "";
                            response.ErrorMessage = fields.Length > 8 ? fields[8] : "";
                        }
                        break;
                }
            }

            // When segments are missing, Status, ErrorCode and ErrorMessage stay null and UritId
            // stays 0; no exception reports a missing MSA.
            return response;
        }

        /// <summary>
        /// Парсинг OUL_R22 (Unsolicited Observation Result)
        /// </summary>
        public static OulR22Result ParseOulR22(byte[] message)
        {
            // Same input guard as ParseOrlO34: null or empty throws here, and input shorter than
            // three bytes throws inside RemoveMllpWrapper.
            if (message == null || message.Length == 0)
                throw new ArgumentException("Message is empty", nameof(message));

            var content = RemoveMllpWrapper(message);
            
            // Логируем первые 500 символов для отладки
            var preview = content.Length > 500 ? content.Substring(0, 500) + "..." : content;
            // Debug.WriteLine is compiled only when DEBUG is defined, so in release builds none of
            // the tracing in this method produces output.
            System.Diagnostics.Debug.WriteLine($"=== ParseOulR22: Content preview (first 500 chars) ===");
            System.Diagnostics.Debug.WriteLine(preview);
            System.Diagnostics.Debug.WriteLine($"=== Content length: {content.Length} ===");
            
            // HL7 сегменты должны быть разделены \r, но проверяем и \n
            var segments = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            
            // Если не нашли сегменты, попробуем только \r
            if (segments.Length == 0 || (segments.Length == 1 && segments[0].Length == content.Length))
            {
                segments = content.Split('\r');
            }

            System.Diagnostics.Debug.WriteLine($"=== ParseOulR22: Found {segments.Length} segments ===");

            // Results starts as an empty map, not null, so callers get an empty map when no OBX
            // qualifies; MessageControlId and Uuid stay null and UritId stays 0 when their
            // segments are absent.
            var result = new OulR22Result
            {
                Results = new Dictionary<string, string>()
            };

            foreach (var seg in segments)
            {
                if (string.IsNullOrWhiteSpace(seg)) continue;

                // The first three characters are used only in the trace line below; the switch
                // matches on fields[0] instead.
                var segmentType = seg.Length > 3 ? seg.Substring(0, 3) : seg;
                System.Diagnostics.Debug.WriteLine($"Processing segment: {segmentType} (length: {seg.Length})");

                var fields = seg.Split('|');
                if (fields.Length == 0) continue;
                
                System.Diagnostics.Debug.WriteLine($"  Fields count: {fields.Length}");
                if (fields.Length > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"  First field: '{fields[0]}'");
                }

                switch (fields[0])
                {
                    case "MSH":
                        // MSH|...|{message_control_id}
                        // В OUL_R22 MSH-10 может содержать ID сообщения
                        if (fields.Length >= 10)
                        {
                            // fields[9] is MSH-10, because the '|' after "MSH" is itself MSH-1 and
                            // does not show up as an element; at least ten elements are needed.
                            result.MessageControlId = fields[9];
                        }
                        break;

                    case "PID":
                        // PID|||{uuid}^^^^^Hospital||{name}...
                        System.Diagnostics.Debug.WriteLine($"PID segment found, fields count: {fields.Length}");
                        for (int i = 0; i < Math.Min(fields.Length, 5); i++)
                        {
                            System.Diagnostics.Debug.WriteLine($"  PID-{i}: '{fields[i]}'");
                        }
                        
                        if (fields.Length >= 4)
                        {
                            // PID-3 (индекс 3) - Patient ID
                            // Формат из эмулятора Urit: PID|||{UUID}^^^^^Hospital
                            // UUID может содержать дефисы и быть длинным (например, "dda72fad-8db2-468f-ab14-..." или "test-uuid-{hex}")
                            var pid3 = fields[3];
                            System.Diagnostics.Debug.WriteLine($"  Checking PID-3: '{pid3}'");
                            
                            if (!string.IsNullOrEmpty(pid3))
                            {
                                // Ищем первый компонент до первого ^ (формат: UUID^^^^^Hospital)
                                var uuidIndex = pid3.IndexOf('^');
                                // Without '^' the whole field is the candidate; an empty first
                                // component gives an empty candidate.
                                var uuidCandidate = uuidIndex >= 0 ? pid3.Substring(0, uuidIndex) : pid3;
                                // Taken together, the two checks below accept a candidate that
                                // starts with "test-uuid-" or is longer than 10 characters, since
                                // any string passing the first check also passes the second. For
                                // example, "dda72fad-8db2^^^^^Hospital" yields the 13-character
                                // "dda72fad-8db2", while "12345" is rejected and Uuid keeps its
                                // earlier value; a later PID overwrites it.
                                System.Diagnostics.Debug.WriteLine($"  PID-3 candidate: '{uuidCandidate}'");
                                
                                // Проверяем, что это похоже на UUID (содержит дефисы или длинное)
                                if (uuidCandidate.Contains("-") && uuidCandidate.Length > 20)
                                {
                                    result.Uuid = uuidCandidate;
                                    System.Diagnostics.Debug.WriteLine($"✅ Extracted UUID from PID-3: {result.Uuid}");
                                }
                                // Также принимаем test-uuid-* формат (для нашего эмулятора)
                                else if (uuidCandidate.StartsWith("test-uuid-") || uuidCandidate.Length > 10)
                                {
                                    result.Uuid = uuidCandidate;
                                    System.Diagnostics.Debug.WriteLine($"✅ Extracted UUID from PID-3 (test format): {result.Uuid}");
                                }
                                else
                                {
                                    System.Diagnostics.Debug.WriteLine($"  PID-3 candidate does not match UUID format: length={uuidCandidate.Length}, startsWith test-uuid-={uuidCandidate.StartsWith("test-uuid-")}");
                                }
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine($"  PID-3 is empty");
                            }
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"  PID segment too short: {fields.Length} < 4");
                        }
                        break;

                    // The guard skips ORC once UritId is set; ORC-2 is the hex written by BuildOmlO33.
                    case "ORC" when result.UritId == 0:
                        // ORC|AF|{urit_id_hex}|12345^IHE_OM_OP^1.3.6.1.4.1.12559.11.1.2.2.4.4^ISO|||jt5||||05B12200
                        // ORC-3 (индекс 2) содержит URIT_ID
                        System.Diagnostics.Debug.WriteLine($"ORC segment found, fields count: {fields.Length}");
                        for (int i = 0; i < Math.Min(fields.Length, 4); i++)
                        {
                            System.Diagnostics.Debug.WriteLine($"  ORC-{i}: '{fields[i]}'");
                        }
                        
                        if (fields.Length >= 3)
                        {
                            // Парсим uritId из ORC-3 (индекс 2)
                            var orc3 = fields[2];
                            System.Diagnostics.Debug.WriteLine($"  Checking ORC-3: '{orc3}'");
                            
                            // All-digit values are read as hex too, so "100" gives 256. A value
                            // that is not hex, such as "12-3", leaves UritId at 0, so a later ORC
                            // or the OBR fallbacks can still set it.
                            if (!string.IsNullOrEmpty(orc3) && long.TryParse(orc3, System.Globalization.NumberStyles.HexNumber, null, out var uritId))
                            {
                                result.UritId = uritId;
                                System.Diagnostics.Debug.WriteLine($"✅ Extracted uritId from ORC-3: {result.UritId}");
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine($"  ORC-3 is empty or not a number");
                            }
                        }
                        break;

                    case "OBR":
                        // OBR|...|{urit_id} (OBR-4, индекс 3)
                        // В OUL_R22 OBR может не содержать URIT_ID, тогда используем ORC или Timestamp
                        if (fields.Length >= 4 && result.UritId == 0)
                        {
                            // OBR-4 is read as decimal, so a hex value like "1A" fails here and
                            // control moves to the OBR-3 fallback below.
                            var obr4 = fields[3];
                            if (!string.IsNullOrEmpty(obr4) && long.TryParse(obr4, out var uritId))
                            {
                                result.UritId = uritId;
                            }
                        }
                        
                        // Fallback: OBR-3 (индекс 2) - Timestamp в миллисекундах (если это большое число)
                        if (fields.Length >= 3 && result.UritId == 0)
                        {
                            var obr3 = fields[2];
                            if (!string.IsNullOrEmpty(obr3))
                            {
                                if (long.TryParse(obr3, out var ts))
                                {
                                    // A value above 10^12 is treated as Unix milliseconds and
                                    // becomes the UTC+3 wall-clock time written as a 14-digit
                                    // yyyyMMddHHmmss number, which fits in a long. Smaller values,
                                    // including zero and negative numbers, are used as they are,
                                    // and zero leaves the order number unset.
                                    if (ts > 1000000000000) // Timestamp in milliseconds (13 digits)
                                    {
                                        // Конвертируем timestamp (мс) в UTC+3, format yyyyMMddHHmmss
                                        var dt = System.DateTimeOffset.FromUnixTimeMilliseconds(ts).ToOffset(TimeSpan.FromHours(3));
                                        var timestampStr = dt.ToString("yyyyMMddHHmmss");
                                        result.UritId = long.Parse(timestampStr);
                                    }
                                    else
                                    {
                                        result.UritId = ts;
                                    }
                                }
                            }
                        }
                        break;

                    case "OBX":
                        // OBX|{seq}|{type}|{code}^{name}^VCHECK||{value}|{unit}|...
                        System.Diagnostics.Debug.WriteLine($"OBX segment found, fields count: {fields.Length}");
                        if (fields.Length >= 6)
                        {
                            var rawCode = fields[3];
                            var value = fields[5];
                            
                            System.Diagnostics.Debug.WriteLine($"  OBX-3='{rawCode}', OBX-5='{value}'");
                            
                            // Код теста: из формата "WBC^WBC^VCHECK" берём вторую компоненту (после первого "^")
                            // fields[3] = "WBC^WBC^VCHECK" → извлекаем "WBC"
                            var testCode = rawCode;
                            // The test code is the second component of OBX-3 when that component
                            // is non-empty; otherwise the whole field is used. For example,
                            // "WBC^WBC^VCHECK" gives "WBC", "^Age" gives "Age", "GLU" stays "GLU",
                            // and "GLU^" stays "GLU^".
                            if (rawCode != null && rawCode.Contains("^"))
                            {
                                var codeParts = rawCode.Split('^');
                                if (codeParts.Length > 1 && !string.IsNullOrEmpty(codeParts[1]))
                                {
                                    testCode = codeParts[1]; // Берём вторую часть — это код теста
                                    System.Diagnostics.Debug.WriteLine($"  Extracted test code: '{rawCode}' -> '{testCode}'");
                                }
                            }

                            if (!string.IsNullOrEmpty(testCode) && !string.IsNullOrEmpty(value))
                            {
                                // The indexer overwrites, so when two OBX segments share a code
                                // the last one wins. Values are kept as raw strings, and the unit
                                // in OBX-6 is not stored.
                                result.Results[testCode] = value;
                                System.Diagnostics.Debug.WriteLine($"  ✅ Added result: {testCode} = {value}");
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine($"  Skipped OBX: testCode='{testCode}', value='{value}'");
                            }
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"  OBX segment too short: {fields.Length} < 6");
                        }
                        break;
                }
            }

            System.Diagnostics.Debug.WriteLine($"=== ParseOulR22 result: UUID='{result.Uuid}', uritId={result.UritId}, Results count={result.Results.Count} ===");
            
            // The result may be partly filled; the caller has to check Uuid, UritId and Results
            // itself.
            return result;
        }

        /// <summary>
        /// Удаление MLLP обертки
        /// </summary>
        public static string RemoveMllpWrapper(byte[] message)
        {
            // Requires at least three bytes, a full frame around an empty body, and throws
            // otherwise. Each marker is removed only if present, so unframed input is decoded
            // whole.
            if (message == null || message.Length < 3)
                throw new ArgumentException("Message too short", nameof(message));

            // Удалить начало: 0x0B (VT)
            int start = 0;
            if (message[0] == C10Constants.MLLP_START)
            {
                start = 1;
            }

            // Удалить конец: 0x1C + 0x0D (FS + CR)
            int length = message.Length;
            // FS and CR must be exactly the last two bytes; a lone FS, or FS CR followed by more
            // bytes, stays in the returned text.
            if (message.Length >= 2 &&
                message[message.Length - 2] == C10Constants.MLLP_END &&
                message[message.Length - 1] == C10Constants.MLLP_CR)
            {
                length = message.Length - 2;
            }

            // Example: VT 'A' FS CR (4 bytes) gives start 1 and length 2, so one byte is decoded
            // to "A". Invalid UTF-8 sequences decode to replacement characters rather than
            // throwing.
            return Encoding.UTF8.GetString(message, start, length - start);
        }
    }
}
