/*
 * Splits an incoming byte stream into STX…ETX frames and builds outgoing frames in the same shape,
 * with an XOR check byte after ETX. Nx500iFrameReader joins chunks in one buffer, drops bytes
 * before STX and returns each complete frame with its ASCII payload and the byte after ETX.
 * Nx500iFrameWriter does the reverse and pads text fields to fixed widths. The message and result
 * classes are plain property holders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AnalyzerGateway.NX500i.Constants;

namespace AnalyzerGateway.NX500i.Protocol
{
    public sealed class Nx500iAnalysisMessage
    {
        public IList<Nx500iTestResult> Tests { get; } = new List<Nx500iTestResult>();

        public string MessageType { get; set; }
        public string Status { get; set; }
        public DateTime AnalysisDateTime { get; set; }
        public string SampleId { get; set; }
        public string PatientName { get; set; }
        public string ReservedField { get; set; }

        public string Field7 { get; set; }
        public string Field8 { get; set; }
        public string Field9 { get; set; }
        public string Field10 { get; set; }
        public string Field11 { get; set; }
    }

    public sealed class Nx500iTestResult
    {
        public string TestCode { get; set; }
        public string Comparator { get; set; }
        public string RawValueWithUnit { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public string Field4 { get; set; }
        public string ReferenceLow { get; set; }
        public string ReferenceHigh { get; set; }
        public string Flags { get; set; }
    }

    public sealed class Nx500iFrameReader
    {
        /// <summary>
        /// Bytes received but not yet taken as a frame; the buffer persists between Push calls, so
        /// a frame split over several chunks is joined here.
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>
        /// Push is an iterator, so the chunk is appended only once the caller enumerates the
        /// result; frames left unread when enumeration stops stay buffered for a later Push that
        /// carries data.
        /// </summary>
        public IEnumerable<Nx500iFrame> Push(byte[] chunk)
        {
            if (chunk == null || chunk.Length == 0)
                yield break;

            _buffer.AddRange(chunk);

            while (TryExtractFrame(out var frame))
            {
                yield return frame;
            }
        }

        private bool TryExtractFrame(out Nx500iFrame frame)
        {
            frame = null;

            var stxIndex = _buffer.IndexOf(Nx500iConstants.STX);
            // With no STX anywhere, every buffered byte is treated as noise and dropped.
            if (stxIndex < 0)
            {
                _buffer.Clear();
                return false;
            }

            // Bytes before the first STX are discarded, so a frame always starts at index 0.
            if (stxIndex > 0)
                _buffer.RemoveRange(0, stxIndex);

            // The search for ETX starts at index 1 so that the STX at 0 is skipped; the frame is
            // taken only once the BCC after its ETX has arrived too.
            var etxIndex = _buffer.IndexOf(Nx500iConstants.ETX, 1);
            if (etxIndex < 0 || etxIndex + 1 >= _buffer.Count)
                return false;

            // Example: buffer STX 'A' 'B' ETX x gives etxIndex 3 and frameLength 4; STX A B ETX is
            // removed and x becomes the trailing byte.
            var frameLength = etxIndex + 1;

            var rawFrame = _buffer.GetRange(0, frameLength).ToArray();
            _buffer.RemoveRange(0, frameLength);

            // The byte after ETX, taken here as the BCC, is already buffered, even when it came in
            // the next chunk.
            byte? trailingByte = null;
            if (_buffer.Count > 0)
            {
                trailingByte = _buffer[0];
                _buffer.RemoveAt(0);
            }

            // Skips STX and ETX, so the example above yields "AB"; non-ASCII bytes decode as '?'.
            var payload = Encoding.ASCII.GetString(rawFrame, 1, rawFrame.Length - 2);
            frame = new Nx500iFrame(rawFrame, payload, trailingByte);
            return true;
        }
    }

    public sealed class Nx500iFrame
    {
        public Nx500iFrame(byte[] rawFrame, string payload, byte? trailingByte)
        {
            RawFrame = rawFrame ?? throw new ArgumentNullException(nameof(rawFrame));
            Payload = payload ?? throw new ArgumentNullException(nameof(payload));
            TrailingByte = trailingByte;
        }

        public byte[] RawFrame { get; }
        public string Payload { get; }
        public byte? TrailingByte { get; }
    }

    public static class Nx500iFrameWriter
    {
        public static byte[] BuildFrame(string payload)
        {
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));

            var payloadBytes = Encoding.ASCII.GetBytes(payload);
            var frame = new List<byte>(payloadBytes.Length + 3)
    {
      Nx500iConstants.STX
    };

            frame.AddRange(payloadBytes);
            frame.Add(Nx500iConstants.ETX);
            // frame.Count - 1 is the ETX index here, so the check covers payload and ETX but not
            // STX: for "AB" it is 'A' XOR 'B' XOR ETX.
            frame.Add(ComputeBcc(frame, 1, frame.Count - 1));
            return frame.ToArray();
        }

        public static byte ComputeBcc(IReadOnlyList<byte> bytes, int start, int endInclusive)
        {
            byte xor = 0;
            // Both bounds are inclusive; when start > endInclusive the result is 0.
            for (var i = start; i <= endInclusive; i++)
                xor ^= bytes[i];
            return xor;
        }

        public static string PadField(string value, int length)
        {
            // Null becomes empty; longer values are cut to length, shorter ones space-padded on
            // the right: ("ABC", 5) gives "ABC  ", ("ABCDEF", 4) gives "ABCD".
            var normalized = value ?? string.Empty;
            if (normalized.Length > length)
                normalized = normalized.Substring(0, length);

            return normalized.PadRight(length, ' ');
        }

        public static string PadNumericField(string value, int length)
        {
            // Gives the same left-aligned, space-padded result as PadField.
            return PadField(value ?? string.Empty, length);
        }
    }
}
