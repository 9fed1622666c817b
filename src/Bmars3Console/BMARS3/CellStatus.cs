/*
 * Holds the readings and request statistics of one cell, which the scanner updates while polling.
 * All three constructors go through Init. Reset returns every field except CellNumber to the same
 * starting values. Voltage is kept in thousandths of a volt and Temperature in degrees Celsius,
 * and the derived properties turn these into volts and Fahrenheit and split ServerInfo into its
 * two bytes.
 */
using System;
using System.Collections.Concurrent;

namespace Bmars3Console.BMARS3
{
    public class CellStatus
    {
        /// <summary>
        /// NotRead until the first answer. The scanner sets Read or Failed from the outcome of each
        /// scan.
        /// </summary>
        public enum CommStatus
        {
            NotRead = 0,
            Read,
            Failed
        }

        public int CellNumber;
        public int ServerInfo;
        public double Voltage;
        public double Temperature;
        public CommStatus Status;
        public long PassedRequests;
        public long FailedRequests;
        /// <summary>
        /// These start at int.MaxValue and int.MinValue, so the first measured request time
        /// replaces both through Math.Min and Math.Max.
        /// </summary>
        public double RequestMinTime;
        public double RequestMaxTime;
        /// <summary>
        /// Holds the elapsed milliseconds of each successful request. The scanner caps it by
        /// dropping one entry once it passes 100000.
        /// </summary>
        public ConcurrentQueue<double> RequestTime;
        public int ReachedFailures;
        public DateTime LastSuccessRequest;
        public int HardwareInfo;
        public DateTime WhenLastGoodTemperatureRead;
        public int ZeroTemperatureReads;

        public CellStatus(int cellNumber)
        {
            Init(cellNumber, CommStatus.NotRead, 0, 0);
        }

        public CellStatus(int cellNumber, CommStatus commStatus)
        {
            Init(cellNumber, commStatus, 0, 0);
        }

        public CellStatus(int cellNumber, CommStatus commStatus, double voltage, double temperature)
        {
            Init(cellNumber, commStatus, voltage, temperature);
        }

        void Init(int cellNumber, CommStatus commStatus = CommStatus.NotRead, double voltage = 0, double temperature = 0)
        {
            CellNumber = cellNumber;
            Status = commStatus;       
            Voltage = voltage;
            Temperature = temperature;

            PassedRequests = 0;
            FailedRequests = 0;
            RequestMinTime = int.MaxValue;
            RequestMaxTime = int.MinValue;
            RequestTime = new ConcurrentQueue<double>();
            ReachedFailures = 0;
            // DateTime.MinValue marks a cell that has never answered. The scanner's failure
            // handling and its temperature fallback both test for this value.
            LastSuccessRequest = DateTime.MinValue;
            HardwareInfo = 0;
            ServerInfo = 0;
            ZeroTemperatureReads = 0;
            WhenLastGoodTemperatureRead = DateTime.MinValue;
        }

        internal void Reset()
        {
            Status = CommStatus.NotRead;
            Voltage = 0;
            Temperature = 0;
            PassedRequests = 0;
            FailedRequests = 0;
            RequestMinTime = int.MaxValue;
            RequestMaxTime = int.MinValue;
            RequestTime = new ConcurrentQueue<double>();
            ReachedFailures = 0;
            LastSuccessRequest = DateTime.MinValue;
            HardwareInfo = 0;
            ServerInfo = 0;
            ZeroTemperatureReads = 0;
            WhenLastGoodTemperatureRead = DateTime.MinValue;
        }

        internal int FirmwareId
        {
            get
            { 
                // High byte of ServerInfo. For 0x4302 this gives 0x43 (67), and FirmwareRevision
                // gives 0x02.
                return (ServerInfo & 0xFF00) >> 8;
            }
        }

        internal int FirmwareRevision
        {
            get
            {
                return ServerInfo & 0xFF;
            }
        }

        internal double VoltageAsVolt
        {
            get
            {
                return Voltage / 1000.0;
            }
        }

        internal double TemperatureAsC
        {
            get
            {
                return Temperature;
            }
        }

        internal double TemperatureAsF
        {
            get
            {
                // Celsius to Fahrenheit, so 25.0 gives 77.0.
                return ((Temperature * 9.0) / 5.0) + 32;
            }
        }

        internal bool IsRead
        {
            get
            {
                return Status == CommStatus.Read;
            }
        }

        internal bool IsFailed
        {
            get
            {
                return Status == CommStatus.Failed;
            }
        }
    }
}
