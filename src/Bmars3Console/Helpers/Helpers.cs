/*
 * Stores battery voltage readings in a SQLite file, measures directory sizes and free disk space,
 * and smooths numeric samples with two averaging filters. CreateVoltageDb must run before
 * AppendVoltageRecord or GetVoltageRecordSet, because those two only open the file and expect the
 * BatteryVoltage table to exist. Each database method opens its own connection, closes it in
 * finally, and reports failure through the errMessage out parameter rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace Bmars3Console.Helpers
{
    public class ProgressUpdatedEventArgs : EventArgs
    {
        public int Progress { get; set; }

        public ProgressUpdatedEventArgs(int progress)
        {
            Progress = progress;
        }
    }

    /// <summary>
    /// LogAt is rebuilt from the tick count stored in the LoggedAt column.
    /// </summary>
    public class VoltageRecord
    {
        public int Id;
        public DateTime LogAt;
        public double Voltage;
    }

    public static class SQLiteHelpers
    {
        /// <summary>
        /// 创建电压记录SQLite数据库
        /// </summary>
        public static bool CreateVoltageDb(string dbPath, out string errMessage)
        {
            SQLiteConnection connection = null;
            errMessage = null;
            try
            {
                SQLiteConnection.CreateFile(dbPath);
                string connString = string.Format("Data Source={0};Version=3;", dbPath);
                connection = new SQLiteConnection(connString);
                connection.Open();
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    throw new Exception(string.Format("Open SQLiteConnection '{0}' failed.", connString));
                }

                new SQLiteCommand("CREATE TABLE BatteryVoltage (Id INTEGER PRIMARY KEY ASC, LoggedAt REAL, Voltage REAL)", connection).ExecuteNonQuery();
                new SQLiteCommand("CREATE INDEX Idx_BatteryVoltage_LoggedAt ON BatteryVoltage(LoggedAt)", connection).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
            }
            finally
            {
                // This runs on both success and failure, so the connection is closed even when
                // table creation throws partway.
                if ((connection != null) && (connection.State != System.Data.ConnectionState.Closed))
                {
                    connection.Close();
                }
                connection = null;
            }
            return (errMessage == null);
        }

        /// <summary>
        /// 在电压记录数据库尾部添加记录
        /// </summary>
        public static bool AppendVoltageRecord(string dbPath, double Volt, out string errMessage)
        {
            SQLiteConnection connection = null;
            errMessage = null;
            try
            {
                string connString = string.Format("Data Source={0};Version=3;", dbPath);
                connection = new SQLiteConnection(connString);
                connection.Open();
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    throw new Exception(string.Format("Open SQLiteConnection '{0}' failed.", connString));
                }
                using SQLiteCommand command = new SQLiteCommand("INSERT INTO BatteryVoltage (LoggedAt, Voltage) VALUES (@loggedAt, @voltage)", connection);
                // The timestamp is local DateTime.Now.Ticks, in 100 ns units. Because the column
                // is REAL, the integer is stored as a floating-point number. That is why the read
                // path parses a double and casts it back to long.
                command.Parameters.AddWithValue("@loggedAt", DateTime.Now.Ticks);
                command.Parameters.AddWithValue("@voltage", Volt);
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
            }
            finally
            {
                if ((connection != null) && (connection.State != System.Data.ConnectionState.Closed))
                {
                    connection.Close();
                }
                connection = null;
            }
            return (errMessage == null);
        }

        /// <summary>
        /// 返回指定时间段的电压记录
        /// </summary>
        public static List<VoltageRecord> GetVoltageRecordSet(string dbPath, long startTick, long endTick, out string errMessage)
        {
            SQLiteConnection connection = null;
            errMessage = null;
            List<VoltageRecord> recordSet = new List<VoltageRecord>();
            try
            {
                string connString = string.Format("Data Source={0};Version=3;", dbPath);
                connection = new SQLiteConnection(connString);
                connection.Open();
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    throw new Exception(string.Format("Open SQLiteConnection '{0}' failed.", connString));
                }

                using SQLiteCommand command = new SQLiteCommand("SELECT * FROM BatteryVoltage WHERE LoggedAt BETWEEN @startTick AND @endTick", connection);
                command.Parameters.AddWithValue("@startTick", startTick);
                command.Parameters.AddWithValue("@endTick", endTick);
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Each column is turned into text and parsed again. LoggedAt goes through
                    // double and is then truncated to long ticks for the DateTime.
                    VoltageRecord record = new VoltageRecord()
                    {
                        Id = int.Parse(reader["Id"].ToString()),
                        LogAt = new DateTime((long)double.Parse(reader["LoggedAt"].ToString())),
                        Voltage = double.Parse(reader["Voltage"].ToString())
                    };
                    recordSet.Add(record);
                }
            }
            catch (Exception ex)
            {
                errMessage = ex.Message;
            }
            finally
            {
                if ((connection != null) && (connection.State != System.Data.ConnectionState.Closed))
                {
                    connection.Close();
                }
                connection = null;
            }
            return recordSet;
        }
    }

    public static class FileHelpers
    {
        /// <summary>
        /// 返回文件目录的总大小
        /// </summary>
        public static long DirectorySize(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                return -1;
            }

            return DirectorySize(new DirectoryInfo(dirPath));
        }

        /// <summary>
        /// Recurses into every subdirectory and adds up file lengths in bytes. Exceptions from
        /// GetFiles or GetDirectories, for example access denied, are not caught here.
        /// </summary>
        public static long DirectorySize(DirectoryInfo di)
        {
            long sum = 0;
            foreach (FileInfo fi in di.GetFiles())
            {
                sum += fi.Length;
            }
            foreach (DirectoryInfo d in di.GetDirectories())
            {
                sum += DirectorySize(d);
            }
            return sum;
        }

        /// <summary>
        /// Uses powers of 1024 and one decimal place. For example, 1023 gives "1023 bytes", 1536
        /// gives 1536/1024 = 1.5, so "1.5 KB", and 3221225472 gives "3.0 GB". A negative value such
        /// as -1 falls into the first branch as "-1 bytes".
        /// </summary>
        public static string FormatSize(long size)
        {
            const long KB = 1024;
            const long MB = KB * 1024;
            const long GB = MB * 1024;

            if (size < KB)
            {
                return string.Format("{0} bytes", size);
            }
            else if (size < MB)
            {
                double kb = ((double)size) / KB;
                return string.Format("{0:0.0} KB", kb);
            }
            else if (size < GB)
            {
                double mb = ((double)size) / MB;
                return string.Format("{0:0.0} MB", mb);
            }
            else
            {
                double gb = ((double)size) / GB;
                return string.Format("{0:0.0} GB", gb);
            }
        }

        /// <summary>
        /// Returns -1 when the drive is not ready or when any exception is swallowed, such as an
        /// invalid drive name. TotalFreeSpace is the drive's total free space and does not account
        /// for per-user quotas.
        /// </summary>
        public static long AvailableDiskSpace(string diskName)
        {
            long diskSpace = -1;
            try
            {
                DriveInfo di = new DriveInfo(diskName);
                if (di.IsReady)
                {
                    diskSpace = di.TotalFreeSpace;
                }
            }
            catch { }

            return diskSpace;
        }
    }

    /// <summary>
    /// A circular buffer with a running sum: each call replaces the oldest slot. Until the buffer
    /// fills, the sum is divided by the number of samples seen so far. For size 3, inputs 3, 6, 9
    /// give 3, 4.5, 6; a fourth input of 12 replaces the 3, so the sum is 27 and the result is 9. A
    /// size of 0 throws on the first call.
    /// </summary>
    public class MovingAverageFilter
    {
        readonly double[] Buffer;
        double Sum;
        int Position;
        int Samples;

        public MovingAverageFilter(int size)
        {
            Buffer = new double[size];
        }

        public double NextResult(double newValue)
        {
            // Before the buffer first wraps, the slot still holds 0, so subtracting it changes
            // nothing.
            Sum = Sum - Buffer[Position] + newValue;
            Buffer[Position] = newValue;
            Position++;
            if (Position >= Buffer.Length)
            {
                Position = 0;
            }
            if (Samples < Buffer.Length)
            {
                Samples++;
            }
            return Sum / Samples;
        }
    }

    /// <summary>
    /// Collects integer samples until a sample count or an elapsed time is reached, then
    /// GetAvgValueAndReset averages them and starts a new window.
    /// </summary>
    internal class SimpleAverageFilter
    {
        internal enum AvgStopMode
        {
            Time,
            Number
        }

        List<int> _Values = new List<int>();
        /// <summary>
        /// In Time mode, the window is measured from construction or from the last Reset.
        /// </summary>
        DateTime _StartTime = DateTime.Now;

        public AvgStopMode StopMode = AvgStopMode.Number;
        public int TimeLimitSeconds = 1;
        public int NumberLimitSamples = 1;

        public bool IsReady
        {
            get
            {
                if (this.StopMode == AvgStopMode.Number)
                {
                    return (this._Values.Count >= this.NumberLimitSamples);
                }
                else
                {
                    // Compares elapsed milliseconds with TimeLimitSeconds × 1000. With the default
                    // of 1, the filter is ready after 1000 ms, whether or not any values were
                    // added.
                    return ((DateTime.Now - this._StartTime).TotalMilliseconds >= this.TimeLimitSeconds * 1000);
                }
            }
        }

        public void Reset()
        {
            _Values.Clear();
            _StartTime = DateTime.Now;
        }

        public void Add(int value)
        {
            _Values.Add(value);
        }

        /// <summary>
        /// Enumerable.Average throws InvalidOperationException when no values were added. In that
        /// case Reset is not reached and the start time is kept.
        /// </summary>
        public double GetAvgValueAndReset()
        {
            double averageValue = _Values.Average();
            Reset();
            return averageValue;
        }
    }
}
