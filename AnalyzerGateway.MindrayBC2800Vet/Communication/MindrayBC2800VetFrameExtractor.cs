/*
 * Buffers raw bytes from a BC-2800 serial link and cuts completed message bodies out of them as
 * ASCII strings. Callers pass incoming chunks to Append, then call ExtractCompletedFrames, which
 * repeats one of two strategies until no full body remains; ConfirmationEnabled picks the
 * strategy. In confirmation mode the extractor itself sends ACK through the sendControl delegate,
 * both for leading ENQ bytes and for each completed body. In the other mode it cuts STX...EOF
 * frames without replying. The byte buffer persists across calls, so a partial frame waits there
 * until more data arrives.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AnalyzerGateway.MindrayBC2800Vet.Communication
{
    /// <summary>
    /// Извлекает байты ответа BC-2800 из входящего потока с учётом handshake-подтверждений.
    /// </summary>
    public sealed class MindrayBC2800VetFrameExtractor
    {
        /// <summary>
        /// Sends one control byte back to the analyzer. It must not be null, because both
        /// extraction paths that reply call it without a check.
        /// </summary>
        private readonly Action<byte> _sendControl;
        private readonly Action<string> _log;
        /// <summary>
        /// Holds unconsumed bytes between Append calls; each extraction removes bytes only from the
        /// front.
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>
        /// Поведение по умолчанию: на ENQ от анализатора отвечает ACK, читает тело до EOT+ETX
        /// и подтверждает его ACK. При установке в false читает [STX]...[EOF] без подтверждений.
        /// </summary>
        public bool ConfirmationEnabled { get; set; } = true;

        public MindrayBC2800VetFrameExtractor(Action<byte> sendControl, Action<string> log = null)
        {
            _sendControl = sendControl ?? throw new ArgumentNullException("sendControl");
            _log = log;
        }

        public int Count
        {
            get { return _buffer.Count; }
        }

        public void Clear()
        {
            _buffer.Clear();
        }

        public void Append(byte[] data)
        {
            if (data == null || data.Length == 0)
                return;

            _buffer.AddRange(data);
        }

        public List<string> ExtractCompletedFrames()
        {
            List<string> completed = new List<string>();

            // ConfirmationEnabled is re-read on each pass. A null result means no complete frame
            // is buffered yet, so every body already received is returned in one call.
            while (true)
            {
                string body = ConfirmationEnabled ? TryExtractWithConfirmation() : TryExtractWithoutConfirmation();
                if (body == null)
                    break;

                completed.Add(body);
            }

            return completed;
        }

        private string TryExtractWithConfirmation()
        {
            // Only ENQ bytes at the very front are answered and consumed here.
            while (_buffer.Count > 0 && _buffer[0] == MindrayBC2800VetSerial.Enq)
            {
                _sendControl(MindrayBC2800VetSerial.Ack);
                _buffer.RemoveAt(0);
                Log("[BC-2800] ENQ -> ACK");
            }

            // ACK/NAK от анализатора на наши кадры и мусор вне протокола - в сторону.
            while (_buffer.Count > 0 && (_buffer[0] == MindrayBC2800VetSerial.Ack
                                         || _buffer[0] == MindrayBC2800VetSerial.Nack
                                         || _buffer[0] == 0x00))
            {
                _buffer.RemoveAt(0);
            }

            // A body runs from the buffer start to the first EOT that is directly followed by ETX.
            int eotIndex = IndexOf(_buffer, MindrayBC2800VetSerial.Eot);
            if (eotIndex < 0)
                return null;

            // EOT is the last byte, so the next byte is needed before deciding whether it
            // terminates a body.
            if (eotIndex + 1 >= _buffer.Count)
                return null;

            // Example: the bytes A, EOT, B, EOT, ETX. The first EOT is followed by B, so that EOT
            // is removed and the search resumes at index 1. It finds EOT at 2 with ETX at 3, which
            // yields the body "AB".
            while (_buffer[eotIndex + 1] != MindrayBC2800VetSerial.Etx)
            {
                // EOT без ожидаемого за ним ETX - не наш кадр, выкидываем EOT.
                _buffer.RemoveAt(eotIndex);
                // The search goes on after the stray EOT, so a complete body already buffered
                // behind it is cut and acknowledged in this pass.
                eotIndex = IndexOf(_buffer, MindrayBC2800VetSerial.Eot, eotIndex);
                // Any stray EOT removed before this point stays removed, even when the method
                // returns null.
                if (eotIndex < 0 || eotIndex + 1 >= _buffer.Count)
                    return null;
            }

            byte[] body = _buffer.GetRange(0, eotIndex).ToArray();
            // The +2 also drops the EOT and ETX, which are not part of the body.
            _buffer.RemoveRange(0, eotIndex + 2);
            _sendControl(MindrayBC2800VetSerial.Ack);

            Log("[BC-2800] EOT+ETX -> ACK, body " + body.Length.ToString() + " bytes");
            // Encoding.ASCII turns bytes above 0x7F into '?'.
            return body.Length == 0 ? string.Empty : Encoding.ASCII.GetString(body);
        }

        private string TryExtractWithoutConfirmation()
        {
            int stx = IndexOf(_buffer, MindrayBC2800VetSerial.Stx, 0);
            if (stx < 0)
            {
                // Without any STX, bytes are kept until the buffer exceeds 4096, then all of them
                // are dropped, which bounds growth from noise.
                if (_buffer.Count > 4096)
                    _buffer.Clear();

                return null;
            }

            // Drops leading noise so that STX sits at index 0.
            if (stx > 0)
                _buffer.RemoveRange(0, stx);

            // Starts at 1 to skip the STX. Example: STX, a, b, EOF gives eof = 3, so the body is
            // the two bytes "ab" and four bytes are removed.
            int eof = IndexOf(_buffer, MindrayBC2800VetSerial.Eof, 1);
            if (eof < 0)
                return null;

            byte[] body = _buffer.GetRange(1, eof - 1).ToArray();
            _buffer.RemoveRange(0, eof + 1);

            Log("[BC-2800] STX...EOF frame, body " + body.Length.ToString() + " bytes");
            return body.Length == 0 ? string.Empty : Encoding.ASCII.GetString(body);
        }

        private static int IndexOf(List<byte> buffer, byte value, int startIndex = 0)
        {
            for (int i = startIndex; i < buffer.Count; i++)
            {
                if (buffer[i] == value)
                    return i;
            }

            return -1;
        }

        private void Log(string message)
        {
            if (_log != null)
                _log(message);
        }

        /// <summary>
        /// Renders bytes for logs. Named protocol bytes are matched before the default branch, so
        /// they appear as bracketed names; other printable ASCII appears as itself and everything
        /// else as [0xNN].
        /// </summary>
        public static string FormatBytesForDisplay(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            StringBuilder builder = new StringBuilder(data.Length * 2);

            foreach (byte value in data)
            {
                switch (value)
                {
                    case MindrayBC2800VetSerial.Stx: builder.Append("[STX]"); break;
                    case MindrayBC2800VetSerial.Etx: builder.Append("[ETX]"); break;
                    case MindrayBC2800VetSerial.Eot: builder.Append("[EOT]"); break;
                    case MindrayBC2800VetSerial.Enq: builder.Append("[ENQ]"); break;
                    case MindrayBC2800VetSerial.Ack: builder.Append("[ACK]"); break;
                    case MindrayBC2800VetSerial.Nack: builder.Append("[NAK]"); break;
                    case MindrayBC2800VetSerial.Eof: builder.Append("[EOF]"); break;
                    case MindrayBC2800VetSerial.Cr: builder.Append("[CR]"); break;
                    case MindrayBC2800VetSerial.Lf: builder.Append("[LF]"); break;
                    default:
                        if (value >= 32 && value <= 126)
                            builder.Append((char)value);
                        else
                            builder.AppendFormat("[0x{0:X2}]", value);
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
