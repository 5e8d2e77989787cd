/*
 * Turns byte counts and byte-per-second rates into short readable strings, stepping between units
 * by 1024. GetSizeFormat picks a unit for a size, so a caller can choose the unit once and pass it
 * to FormatBytes.
 */
using WELLELIN.Properties;
using System.Threading;
using static WELLELIN.Classes.Launcher;

namespace WELLELIN
{
    static class Numbers
    {
        public enum SizeFormat
        {
            Bytes, KiloBytes, MegaBytes, GigaBytes
        }

        /// <summary>
        /// Picks the largest unit that keeps the value at least 1: 1536 is not under 1024 but is
        /// under 1048576 (1024 × 1024), so it gives KiloBytes.
        /// </summary>
        public static SizeFormat GetSizeFormat(long bytes)
        {
            if (bytes < 1024) return SizeFormat.Bytes;
            if (bytes < 1048576) return SizeFormat.KiloBytes;
            if (bytes < 1073741824) return SizeFormat.MegaBytes;
            return SizeFormat.GigaBytes;
        }

        /// <summary>
        /// Anything from 1048576 B/s upward shows as MB/s: 2621440 B/s becomes 2.5 and prints as
        /// "2.5 MB/s", with the decimal separator taken from the current UI culture.
        /// </summary>
        public static string FormatDownloadSpeed(float downloadSpeed)
        {
            string downloadUnit = "";
            if (downloadSpeed < 1024)
            {
                downloadUnit = "B/s";
            }
            else if (downloadSpeed < 1048576)
            {
                downloadSpeed = downloadSpeed / 1024;
                downloadUnit = "kB/s";
            }
            else
            {
                downloadSpeed = downloadSpeed / 1048576;
                downloadUnit = "MB/s";
            }
            return downloadSpeed.ToString("0.0", System.Threading.Thread.CurrentThread.CurrentUICulture) + " " + downloadUnit;
        }

        public static string FormatBytes(long bytes, SizeFormat format, bool withUnits = true)
        {
            string unitLong = "";
            // Starts as the raw count, so a format value outside the four members falls through
            // unscaled with an empty unit.
            decimal unitedBytes = bytes;
            if (format == SizeFormat.Bytes)
            {
                unitedBytes = (decimal)bytes;
                unitLong = "bytes";
            }
            else if (format == SizeFormat.KiloBytes)
            {
                unitedBytes = ((decimal)bytes / 1024);
                unitLong = "kB";
            }
            else if (format == SizeFormat.MegaBytes)
            {
                unitedBytes = ((decimal)bytes / 1048576);
                unitLong = "MB";
            }
            else if (format == SizeFormat.GigaBytes)
            {
                unitedBytes = ((decimal)bytes / 1073741824);
                unitLong = "GB";
            }

            // Two decimals in the UI culture: 1536 bytes as KiloBytes gives "1.50 kB", or "1,50
            // kB" in a culture that uses a comma.
            if (withUnits)
                return unitedBytes.ToString("0.00", Thread.CurrentThread.CurrentUICulture) + " " + unitLong;
            return unitedBytes.ToString("0.00", Thread.CurrentThread.CurrentUICulture);
        }
    }
}
