/*
 * Checks Numbers' size formatting: where the unit changes, how bytes are divided by the unit asked
 * for, and how download speeds are shown under the UI culture.
 */
using System.Globalization;
using System.Threading;

namespace WELLELIN.Tests
{
    public class NumbersTests
    {
        public NumbersTests()
        {
            // Reset for each test because the speed test switches the thread to fr-FR.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        }

        [Fact]
        public void SizeFormatSwitchesAtPowersOf1024()
        {
            // Negative sizes fall in Bytes; the thresholds are 1024, 1024 squared and 1024 cubed.
            Assert.Equal(Numbers.SizeFormat.Bytes, Numbers.GetSizeFormat(-5));
            Assert.Equal(Numbers.SizeFormat.Bytes, Numbers.GetSizeFormat(1023));
            Assert.Equal(Numbers.SizeFormat.KiloBytes, Numbers.GetSizeFormat(1024));
            Assert.Equal(Numbers.SizeFormat.KiloBytes, Numbers.GetSizeFormat(1048575));
            Assert.Equal(Numbers.SizeFormat.MegaBytes, Numbers.GetSizeFormat(1048576));
            Assert.Equal(Numbers.SizeFormat.GigaBytes, Numbers.GetSizeFormat(1073741824));
        }

        [Fact]
        public void BytesAreDividedByTheGivenFormatNotBySize()
        {
            // 1572864 / 1048576 = 1.5, shown with two decimals and the unit; the false argument
            // below drops the unit.
            Assert.Equal("1.50 MB", Numbers.FormatBytes(1572864, Numbers.SizeFormat.MegaBytes));
            Assert.Equal("1572864.00 bytes", Numbers.FormatBytes(1572864, Numbers.SizeFormat.Bytes));
            Assert.Equal("0.50", Numbers.FormatBytes(536870912, Numbers.SizeFormat.GigaBytes, false));
            Assert.Equal("1.50 kB", Numbers.FormatBytes(1536, Numbers.SizeFormat.KiloBytes));
        }

        [Fact]
        public void DownloadSpeedTopsOutAtMegabytesAndFollowsTheUiCulture()
        {
            // Speeds use one decimal: 2048 / 1024 = 2.0 kB/s and 1572864 / 1048576 = 1.5 MB/s.
            Assert.Equal("512.0 B/s", Numbers.FormatDownloadSpeed(512));
            Assert.Equal("2.0 kB/s", Numbers.FormatDownloadSpeed(2048));
            Assert.Equal("1.5 MB/s", Numbers.FormatDownloadSpeed(1572864));

            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("fr-FR");
            // The fr-FR UI culture gives a decimal comma.
            Assert.Equal("1,5 MB/s", Numbers.FormatDownloadSpeed(1572864));
        }
    }
}
