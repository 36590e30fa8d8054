using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using Melnotro.Cryptography;

namespace RaltaDex
{
    /// <summary>
    /// Преобразования данных для подписи и отображения.
    /// </summary>
    public static class MyConverter
    {
        /// <summary>
        /// Байты в hex-строку (две цифры на байт: конкатенация строк соответствует конкатенации байтов).
        /// </summary>
        public static string BytesToString(byte[] data)
        {
            return SOLVIZAHash.ConvertHash(data);
        }

        /// <summary>
        /// Hex-строка в байты.
        /// </summary>
        public static byte[] StringToBytes(string hex)
        {
            return SOLVIZAHash.ConvertHash(hex);
        }

        /// <summary>
        /// Строка (имя файла) в байты.
        /// </summary>
        public static byte[] StrToByteArray(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// Дата в формате "dd.MM.yyyy H:mm:ss" в секунды от 01.01.1970.
        /// </summary>
        public static double ConvertToUnixTimestamp(string date)
        {
            DateTime value = DateTime.ParseExact(date, "dd.MM.yyyy H:mm:ss", CultureInfo.InvariantCulture);
            // The date is parsed with no time zone conversion. Example: "02.01.1970 0:00:01" gives
            // 86401. Any other layout throws FormatException.
            return Math.Floor((value - new DateTime(1970, 1, 1)).TotalSeconds);
        }

        public static byte[] ConvertDoubleToByteArray(double value)
        {
            // Gives 8 bytes in the machine's byte order, which is little-endian on x86 and x64.
            return BitConverter.GetBytes(value);
        }

        public static byte[] ConvertBitmapToBytes(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // PNG is lossless, so equal pixels give equal bytes.
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
