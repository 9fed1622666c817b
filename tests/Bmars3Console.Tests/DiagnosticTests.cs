/*
 * Checks that CellsScanner.ResetStatistic, called from an AllCellsScan handler while polling three
 * simulated cells, clears every cell's passed and failed counts before the next request goes out.
 */
using System.Linq;
using System.Threading;
using Bmars3Console.BMARS3;
using Xunit;

namespace Bmars3Console.Tests
{
    public class DiagnosticTests
    {
        [Fact]
        public void ResetStatisticWhileScanningZeroesTheCounts()
        {
            using (DeviceStandIn devices = new DeviceStandIn("cell 1 2100 250\ncell 2 2100 250\ncell 3 2100 250\n"))
            {
                TestProgram.Setup(o => { o.SerialPortName = devices.CellsPort; o.MonitorType = Configuration.MonitorHardware.OneEighty; o.CellsCount = 3; });
                CellsScanner scanner = new CellsScanner { CellsCount = 3 };
                TestProgram.Set(nameof(Program.CellsScannerDevice), scanner);
                int passes = 0;
                long passedBeforeReset = 0;
                long[] passedAfterReset = null, failedAfterReset = null;
                ManualResetEventSlim resetSeen = new ManualResetEventSlim();
                // Both handlers run on the scanner's thread: the reset asked after the second pass is
                // applied before the next request, so the first result after it sees only that request.
                scanner.AllCellsScan += (s, e) =>
                {
                    // After two full passes, each of the three cells has passed two requests, 6 in
                    // all, which the first assertion expects.
                    if (++passes == 2)
                    {
                        passedBeforeReset = scanner.CellsStatus.Sum(c => c.PassedRequests);
                        scanner.ResetStatistic();
                    }
                };
                scanner.CellScanResult += (s, e) =>
                {
                    // Only the first result after the reset is kept. Cell 1 has answered one
                    // request since then, so the counts are {1, 0, 0} passed and none failed.
                    if (passes == 2 && passedAfterReset == null)
                    {
                        passedAfterReset = scanner.CellsStatus.Select(c => c.PassedRequests).ToArray();
                        failedAfterReset = scanner.CellsStatus.Select(c => c.FailedRequests).ToArray();
                        resetSeen.Set();
                    }
                };

                scanner.StartPolling();
                try
                {
                    // Polling stops in finally even if the reset is not seen within 30 s.
                    Assert.True(resetSeen.Wait(30000));
                }
                finally
                {
                    scanner.StopPolling();
                }

                Assert.Equal(6, passedBeforeReset);
                Assert.Equal(new long[] { 1, 0, 0 }, passedAfterReset);
                Assert.Equal(new long[] { 0, 0, 0 }, failedAfterReset);
            }
        }
    }
}
