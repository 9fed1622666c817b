/*
 * Event argument classes carry cell-scan data: one voltage for a whole scan, the number of the
 * cell being scanned, and a per-cell result with communication status, readings and time of
 * update. The result class works out its scaled and converted values on each read rather than
 * storing them.
 */
using System;

namespace Bmars3Console.BMARS3
{
    public class AllCellsScanEventArgs : EventArgs
    {
        public double Voltage;

        public AllCellsScanEventArgs(double voltage)
        {
            Voltage = voltage;
        }
    }

    public class CellScanCurrentCellEventArgs : EventArgs
    {
        public int CellNumber;

        public CellScanCurrentCellEventArgs(int cellNumber)
        {
            CellNumber = cellNumber;
        }
    }
    public class CellScanResultEventArgs : EventArgs
    {
        public int CellNumber;

        public CellStatus.CommStatus Status;

        public double Voltage;

        public double Temperature;

        public bool IsRead => Status == CellStatus.CommStatus.Read;
        public bool IsFailed => Status == CellStatus.CommStatus.Failed;

        /// <summary>
        /// Voltage is divided by 1000 here, so a stored 3650 reads as 3.65.
        /// </summary>
        public double VoltageAsVolt => Voltage / 1000d;
        public double TemperatureAsC => Temperature;
        /// <summary>
        /// Fahrenheit is computed from the stored Celsius value, so 25 gives 25 * 9 / 5 + 32 = 77.
        /// </summary>
        public double TemperatureAsF => Temperature * 9d / 5d + 32d;

        public DateTime LastUpdateTime;

        /// <summary>
        /// This overload sets no readings, so Voltage and Temperature stay at zero, and the status
        /// defaults to Failed.
        /// </summary>
        public CellScanResultEventArgs(int cellNumber, DateTime lastUpdateTime, CellStatus.CommStatus status= CellStatus.CommStatus.Failed)
        {
            Status = status;
            CellNumber = cellNumber;
            LastUpdateTime = lastUpdateTime;
        }
        /// <summary>
        /// With readings supplied, the status defaults to Read.
        /// </summary>
        public CellScanResultEventArgs(int cellNumber, double voltage, double temperature, DateTime lastUpdateTime, CellStatus.CommStatus status = CellStatus.CommStatus.Read)
        {
            Status = status;
            CellNumber = cellNumber;
            Voltage = voltage;
            Temperature = temperature;
            LastUpdateTime = lastUpdateTime;
        }
    }
}
