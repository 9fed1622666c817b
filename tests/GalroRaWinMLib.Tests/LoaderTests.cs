/*
 * Tests MMARM7ISPLoader by writing Intel HEX text to a temporary file, downloading it with a
 * loader built from (1, 20), and recording each progress callback as "percent%:done/total". The
 * cases are a good file, a missing file and a bad checksum, each with its error code, plus the
 * argument checks of Download and the range checks of PortNumber and InterPacketDelay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalroRa.WinMLib.Loaders;
using Xunit;

namespace GalroRaWinMLib.Tests
{
    public class LoaderTests
    {
        /// <summary>
        /// There are two data records of 0x10 = 16 bytes each, then the end-of-file record, so 32
        /// data bytes in all. That total is the 32 in the expected progress strings.
        /// </summary>
        private const string GoodHex = ":10000000000102030405060708090A0B0C0D0E0F78\n:10001000424D41525333206669726D77617265219A\n:00000001FF\n";

        private static int Download(string hex, List<string> seen)
        {
            string path = Path.Combine(Path.GetTempPath(), "lm-" + Guid.NewGuid() + ".hex");
            // A null text writes no file, which gives the missing-file case.
            if (hex != null)
            {
                File.WriteAllText(path, hex);
            }
            try
            {
                MMARM7ISPLoader loader = new MMARM7ISPLoader(1, 20);
                loader.CallbackLoader = (int progress, ref LoaderCallback data) =>
                    seen.Add(progress + "%:" + data.bytesDone + "/" + data.bytesTotal);
                loader.Download(path, out int errorCode);
                return errorCode;
            }
            finally
            {
                // The file is deleted even when Download throws, so temporary files do not pile
                // up.
                File.Delete(path);
            }
        }

        [Fact]
        public void HexFileIsDownloadedWithProgressTo100()
        {
            List<string> seen = new List<string>();
            Assert.Equal(0, Download(GoodHex, seen));
            // Progress is reported at the start and after each record: 0 of 32, then 16 of 32 =
            // 50%, then 32 of 32 = 100%.
            Assert.Equal(new[] { "0%:0/32", "50%:16/32", "100%:32/32" }, seen);
        }

        /// <summary>
        /// The bad-checksum record carries the same data as GoodHex's first record but ends in 79
        /// instead of 78.
        /// </summary>
        [Theory]
        [InlineData(null, 1)]                                                       // missing file
        [InlineData(":10000000000102030405060708090A0B0C0D0E0F79\n:00000001FF\n", 2)] // bad checksum
        public void BadFileGivesItsErrorCode(string hex, int errorCode)
        {
            Assert.Equal(errorCode, Download(hex, new List<string>()));
        }

        [Fact]
        public void DownloadNeedsAFileAndPropertiesCheckTheirRanges()
        {
            MMARM7ISPLoader loader = new MMARM7ISPLoader(65000, 50);
            Assert.Throws<ArgumentException>(() => loader.Download(null, out int e1));
            Assert.Throws<ArgumentException>(() => loader.Download("", out int e2));
            // Each value sits one step outside 1..65000 for PortNumber or 10..50 for
            // InterPacketDelay, so only the edges are checked.
            Assert.Throws<ArgumentOutOfRangeException>(() => loader.PortNumber = 0);
            Assert.Throws<ArgumentOutOfRangeException>(() => loader.PortNumber = 65001);
            Assert.Throws<ArgumentOutOfRangeException>(() => loader.InterPacketDelay = 9);
            Assert.Throws<ArgumentOutOfRangeException>(() => loader.InterPacketDelay = 51);
        }
    }
}
