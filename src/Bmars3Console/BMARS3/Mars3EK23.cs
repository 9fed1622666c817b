/*
 * Carries data between parts of the program: a snapshot of analog-input values with main-board
 * connection and readability flags, the result of setting an alarm state, and a battery test's
 * settings, report fields and timestamped voltage and temperature samples.
 */
using System;
using System.Collections.Generic;

namespace Bmars3Console.BMARS3
{
    public class AIReadEventArgs : EventArgs
    {
        public List<int> Values { get; set; }
        public bool IsMainBoardConnected { get; set; }
        public bool IsMainBoardReadable { get; set; }
        /// <summary>
        /// The list is copied, so later changes to the caller's list do not show up here; a null
        /// list becomes an empty one. Both board flags default to true unless the caller passes
        /// false.
        /// </summary>
        public AIReadEventArgs(List<int> values, bool isConnected = true, bool isReadable = true)
        {
            if (values == null)
            {
                Values = new List<int>();
            }
            else
            {
                Values = new List<int>(values);
            }
            IsMainBoardConnected = isConnected;
            IsMainBoardReadable = isReadable;
        }
    }

    /// <summary>
    /// Plain public fields with no constructor, so both start as false until the sender sets them.
    /// </summary>
    public class AlarmStateSetEventArgs : EventArgs
    {
        public bool State;
        public bool IsSetSuccessful;
    }

    /// <summary>
    /// CellVoltages and CellTemperatures are not initialized here and stay null until assigned.
    /// </summary>
    public class BatteryTestRecord
    {
        public long TimeStamp { get; set; }
        public double BatteryVoltage { get; set; }
        public List<double> CellVoltages { get; set; }
        public List<double> CellTemperatures { get; set; }
    }

    public class BatteryTest
    {
        public DateTime StartTime { get; set; }
        public double StartVoltage { get; set; }

        public string TestDate { get; set; }                         //日期
        public string CompanyName { get; set; }                      //公司名字
        public string SiteName { get; set; }                         //测试站点
        public string CompanyRepresentative { get; set; }            //公司代表
        public string ALVARIATechnician { get; set; }                    //测试员
        public string BatteryName { get; set; }                      //电池组名称/系统
        public string BatteryType { get; set; }                      //电池组型号
        public string BatteryModel { get; set; }                     //电池型号
        public string BatteryHistoryAge { get; set; }                //电池组使用时长
        public string PODate { get; set; }                           //电池出厂日期

        public bool VoltageBasedTest { get; set; }                   //是否是电压阀值的测试
        public bool TimeBasedTest { get; set; }                      //是否是时间阀值的测试
        public double BatteryEndVoltage { get; set; }                //设定的停止电压
        public float ExpectedBatteryLoadPeriod { get; set; }            //设定的停止时间
        public float CellReadTimeout { get; set; }                   //电池单节读取电压/温度超时
        public int LogInterval { get; set; }                         //记录间隔

        public List<BatteryTestRecord> Records { get; set; }         //Record列表

        /// <summary>
        /// StartTime stays DateTime.MinValue until set. TestDate is fixed to the local date at
        /// construction, and "/" in the format is replaced by the current culture's date separator.
        /// LogInterval is 15 * 60000 = 900000, which is 15 minutes when read as milliseconds.
        /// </summary>
        public BatteryTest()
        {
            this.StartTime = DateTime.MinValue;
            this.StartVoltage = 0;
            this.TestDate = DateTime.Now.ToString("MM/dd/yyyy");
            this.VoltageBasedTest = true;
            this.TimeBasedTest = true;
            this.BatteryEndVoltage = 0.1;
            this.ExpectedBatteryLoadPeriod = 24.0f;
            this.CellReadTimeout = 15.0f;
            this.LogInterval = 15 * 60000;
            this.Records = new List<BatteryTestRecord>();
        }
    }
}
