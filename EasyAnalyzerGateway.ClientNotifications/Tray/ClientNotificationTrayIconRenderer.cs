/*
 * Draws a 16×16 notification-area icon: a circle coloured by server status, plus an orange badge
 * in the top-right corner when hasUnread is true. CreateTrayIcon then packs the pixels into a
 * one-image ICO file in memory. The bitmap is disposed as soon as ToIcon has copied its pixels
 * into the stream the Icon is built from.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace EasyAnalyzerGateway.ClientNotifications.Tray
{
    public enum ClientNotificationTrayServerStatus
    {
        Unknown,
        Online,
        Offline
    }

    /// <summary>
    /// Значок в трее: круг цвета состояния сервера, оранжевая метка в углу при непрочитанных.
    /// </summary>
    public static class ClientNotificationTrayIconRenderer
    {
        /// <summary>
        /// Also written into the ICO headers, where the directory entry stores it as a single byte.
        /// </summary>
        private const int Size = 16;

        public static Icon CreateTrayIcon(ClientNotificationTrayServerStatus status, bool hasUnread)
        {
            var color = status == ClientNotificationTrayServerStatus.Online ? Color.ForestGreen
                : status == ClientNotificationTrayServerStatus.Offline ? Color.Firebrick
                : Color.Gray;
            using (var bitmap = new Bitmap(Size, Size))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var brush = new SolidBrush(color))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.FillEllipse(brush, 1, 1, 13, 13);
                    if (hasUnread)
                    {
                        g.FillEllipse(Brushes.Orange, 9, 0, 7, 7);
                        g.DrawEllipse(Pens.White, 9, 0, 6, 6);
                    }
                }
                return ToIcon(bitmap);
            }
        }

        /// <summary>
        /// Собирает ICO (32 бит, BMP) в памяти: Icon из потока владеет своими данными, без HICON.
        /// </summary>
        private static Icon ToIcon(Bitmap bitmap)
        {
            // 16 × 16 × 4 = 1024 bytes of 32-bit pixels, plus a 64-byte AND mask: one bit per
            // pixel, with each of the 16 rows padded to 4 bytes.
            const int pixelBytes = Size * Size * 4, maskBytes = Size * 4;
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write((short)0); w.Write((short)1); w.Write((short)1);
            w.Write((byte)Size); w.Write((byte)Size); w.Write((short)0); w.Write((short)1); w.Write((short)32);
            // The image is 40 + 1024 + 64 = 1128 bytes, starting at offset 22, right after the
            // 6-byte header and the 16-byte entry.
            w.Write(40 + pixelBytes + maskBytes); w.Write(22);
            // The DIB height is 32 because it counts the pixel rows and the mask rows together.
            w.Write(40); w.Write(Size); w.Write(Size * 2); w.Write((short)1); w.Write((short)32);
            w.Write(0); w.Write(pixelBytes + maskBytes); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            // Rows are written bottom-up, as DIBs require; ToArgb written little-endian gives the
            // B, G, R, A byte order of a 32-bit DIB.
            for (int y = Size - 1; y >= 0; y--)
                for (int x = 0; x < Size; x++)
                    w.Write(bitmap.GetPixel(x, y).ToArgb());
            // An all-zero mask leaves transparency to the alpha channel.
            w.Write(new byte[maskBytes]);
            w.Flush();
            stream.Position = 0;
            return new Icon(stream);
        }
    }
}
