/*
 * Holds the console's settings as one Options object that Load reads from a JSON file, SetDefaults
 * replaces with fresh defaults and Save writes back. The caller picks the order: Load first,
 * SetDefaults when Load throws, then Save to keep the result. Load and SetDefaults both swap in a
 * new Options instance instead of editing the old one, so a reference taken earlier keeps the old
 * values.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bmars3Console
{
    /// <summary>
    /// The console's settings, kept as JSON in the user's application data folder.
    /// </summary>
    public class Configuration
    {
        public enum HostHardware
        {
            IndustrialPC,
            EmbededLinux,
            PiPc
        }

        public enum MonitorHardware
        {
            FiveCells,
            OneEighty
        }

        /// <summary>
        /// Hall-effect current transducers: E089_308B gives 19.2 mV per ampere, Other 4.8 mV.
        /// </summary>
        public enum TransType
        {
            E089_308B,
            Other
        }

        /// <summary>
        /// Enums are written and read by member name, so renaming a member of the three enums above
        /// leaves older files unreadable at Load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public string FileName { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bmars3Console", "settings.json");

        public Options Options { get; private set; } = new Options();

        /// <summary>
        /// Throws when the file is missing or damaged; the caller then falls back to SetDefaults.
        /// </summary>
        public void Load()
        {
            // A file holding only the JSON literal null deserializes to null; it is turned into an
            // exception here so Options never becomes null.
            Options = JsonSerializer.Deserialize<Options>(File.ReadAllText(FileName), JsonOptions) ?? throw new InvalidDataException(FileName);
        }

        public void SetDefaults()
        {
            Options = new Options();
        }

        public void Save()
        {
            // WriteAllText does not create folders, so the settings folder is made first;
            // CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllText(FileName, JsonSerializer.Serialize(Options, JsonOptions));
        }
    }

    public class Options
    {
        /// <summary>
        /// Property names are the JSON keys: a key absent from the file leaves the default set by
        /// its initializer, so adding a property keeps older files loading, while renaming one
        /// makes its stored value fall back to the default.
        /// </summary>
        public Configuration.HostHardware HostComputer { get; set; } = Configuration.HostHardware.IndustrialPC;
        public Configuration.MonitorHardware MonitorType { get; set; } = Configuration.MonitorHardware.FiveCells;
        public Configuration.TransType TransducerType { get; set; } = Configuration.TransType.E089_308B;

        /// <summary>
        /// The cells line; empty lets the console take the first port it finds.
        /// </summary>
        public string SerialPortName { get; set; } = "";
        public string DeviceSerialPort { get; set; } = "COM2";
        public string DevicIPAddress { get; set; } = "127.0.0.1";

        public int CellsCount { get; set; } = 24;
        public double CellVoltageLow { get; set; } = 2.0;
        public double CellVoltageHigh { get; set; } = 2.4;
        /// <summary>
        /// Degrees Fahrenheit.
        /// </summary>
        public double TemperatureLow { get; set; } = 32;
        public double TemperatureHigh { get; set; } = 104;
        public double BatteryLowVoltage { get; set; } = 48;
        public double BatteryHighVoltage { get; set; } = 56;

        public double LoadThreshold { get; set; } = 1.0;
        public double BatteryCurrentZeroOffset { get; set; } = 0;
        public double LoadCurrentZeroOffset { get; set; } = 0;
        public bool ReversePolariryAI1 { get; set; } = false;
        public bool ReversePolariryAI2 { get; set; } = false;
        public bool DiagnosticsMode { get; set; } = false;

        public string LogValuesDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bmars3Data");
        public string LogValuesFile { get; set; } = "BMARS3";
        public int LogValuesMaxDiskSizeInGB { get; set; } = 2;
        public string VoltageDbFile { get; set; } = "BatteryVoltage.db";
    }
}
