/*
 * Tracks the daily minimum and maximum of three currents and of each cell's voltage and
 * temperature, then writes them to a dated Excel workbook. Readings arrive through
 * UpdateMainBoardValues and UpdateCellValues, and all of them go into the nullable fields and the
 * Cells dictionary. IsTimeToSave compares today with the day Reset last stamped. It stays true
 * until Reset runs again, so a caller saves with SaveToDisk and then calls Reset to start the next
 * window. SaveToDisk only reads the collected values and does not clear them.
 */
using NLog;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Bmars3Console.BMARS3
{
	public class DailyReport
	{
		public DailyReport()
		{
			this.Log = LogManager.GetLogger("DAILYREP");
			this.Log.Info("Daily Report Created.");
			// Reset sets the timestamp that IsTimeToSave compares against and creates the Cells
			// dictionary; UpdateCellValues needs that dictionary to exist.
			this.Reset();
		}

		public void Reset()
		{
			this.Log.Info("Daily Report Reset.");
			// SaveToDisk never updates this timestamp, so only Reset ends a reporting window.
			this.LastTimeReportWritten = DateTime.Now;
			this.MaxBatteryCurrent = null;
			this.MinBatteryCurrent = null;
			this.MaxChargerCurrent = null;
			this.MinChargerCurrent = null;
			this.MaxLoadCurrent = null;
			this.MinLoadCurrent = null;
			this.Cells = new Dictionary<int, DailyReport.CellMinMaxValues>();
		}

		public bool IsTimeToSave
		{
			get
			{
				// Only the day of the month is compared. A window reset on the 5th turns true on
				// the 6th, but it would read false again on the 5th of a later month if Reset were
				// never called.
				int day = DateTime.Now.Day;
				if (day != this.LastTimeReportWritten.Day)
				{
					this.Log.Info("Time to save report.");
					return true;
				}
				return false;
			}
		}

		public void UpdateMainBoardValues(double batCurrent, double chargeCurrent, double loadCurrent)
		{
			// Null means no sample since Reset, so the first sample becomes both min and max. For
			// example, battery readings 2.5 then 3.1 give Min 2.5 and Max 3.1.
			if (this.MaxBatteryCurrent == null)
			{
				this.MaxBatteryCurrent = batCurrent;
			}
			else
			{
				this.MaxBatteryCurrent = Math.Max(this.MaxBatteryCurrent.Value, batCurrent);
			}
			if (this.MinBatteryCurrent == null)
			{
				this.MinBatteryCurrent = batCurrent;
			}
			else
			{
				this.MinBatteryCurrent = Math.Min(this.MinBatteryCurrent.Value, batCurrent);
			}
			if (this.MaxChargerCurrent == null)
			{
				this.MaxChargerCurrent = chargeCurrent;
			}
			else
			{
				this.MaxChargerCurrent = Math.Max(this.MaxChargerCurrent.Value, chargeCurrent);
			}
			if (this.MinChargerCurrent == null)
			{
				this.MinChargerCurrent = chargeCurrent;
			}
			else
			{
				this.MinChargerCurrent = Math.Min(this.MinChargerCurrent.Value, chargeCurrent);
			}
			if (this.MaxLoadCurrent == null)
			{
				this.MaxLoadCurrent = loadCurrent;
			}
			else
			{
				this.MaxLoadCurrent = Math.Max(this.MaxLoadCurrent.Value, loadCurrent);
			}
			if (this.MinLoadCurrent == null)
			{
				this.MinLoadCurrent = loadCurrent;
				// This return only skips the Min comparison; the first load sample is already both
				// min and max.
				return;
			}
			this.MinLoadCurrent = Math.Min(this.MinLoadCurrent.Value, loadCurrent);
		}

		public void UpdateCellValues(int cellNumber, double voltage, double temperature)
		{
			DailyReport.CellMinMaxValues cellMinMaxValues;
			// A new entry starts with sentinel extremes, so its first reading replaces both
			// bounds. For example, a first voltage of 3.9 gives Min = Max = 3.9.
			if (this.Cells.Keys.Contains(cellNumber))
			{
				cellMinMaxValues = this.Cells[cellNumber];
			}
			else
			{
				cellMinMaxValues = new DailyReport.CellMinMaxValues();
				this.Cells[cellNumber] = cellMinMaxValues;
			}
			cellMinMaxValues.MinVoltages = Math.Min(cellMinMaxValues.MinVoltages, voltage);
			cellMinMaxValues.MaxVoltages = Math.Max(cellMinMaxValues.MaxVoltages, voltage);
			cellMinMaxValues.MinTemperature = Math.Min(cellMinMaxValues.MinTemperature, temperature);
			cellMinMaxValues.MaxTemperature = Math.Max(cellMinMaxValues.MaxTemperature, temperature);
		}

		public void SaveToDisk()
		{
			this.Log.Info("Save report.");
			// If the directory cannot be created, nothing is written and the collected values are
			// kept.
			if (!Directory.Exists(Program.Cfg.Options.LogValuesDir))
			{
				try
				{
					this.Log.Info("Create directory [" + Program.Cfg.Options.LogValuesDir + "].");
					Directory.CreateDirectory(Program.Cfg.Options.LogValuesDir);
				}
				catch (Exception ex)
				{
					this.Log.Error("Create directory failed.");
					this.Log.Error("Exception: " + ex.Message + ".");
					return;
				}
			}
			try
			{
				// The path has the form <LogValuesDir>\<LogValuesFile>-Daily-yyyyMMdd.xlsx, using
				// the current date at save time.
				string filePath = Program.Cfg.Options.LogValuesDir + "\\" + Program.Cfg.Options.LogValuesFile + string.Format("-Daily-{0:yyyyMMdd}.xlsx", DateTime.Now);
				// An existing file for the same date is renamed with a time suffix so its data is
				// kept and a new workbook is written. If the rename fails, the new workbook takes
				// the time-suffixed name instead.
				if (File.Exists(filePath))
				{
					// The alternative name adds the time to the second. It is used as the rename
					// target, or as the new file's name when the rename throws.
					string timeSuffixedPath = Program.Cfg.Options.LogValuesDir + "\\" + Program.Cfg.Options.LogValuesFile + string.Format("-Daily-{0:yyyyMMddTHHmmss}.xlsx", DateTime.Now);
					try
					{
						File.Move(filePath, timeSuffixedPath);
					}
					catch
					{
						filePath = timeSuffixedPath;
					}
				}
				this.Log.Info("Init Excel file [" + filePath + "]");
				// The package is bound to the path up front, and Save at the end of the block
				// writes it there.
				using (ExcelPackage excelPackage = new ExcelPackage(new FileInfo(filePath)))
				{
					// Layout: row 1 holds the current header, rows 2–4 hold the three currents,
					// row 5 is blank, row 6 holds the cell header and cell rows start at 7. The
					// row counter reaches 5 after the three WriteValues calls, and the two
					// increments move it to 6 and then 7.
					int row = 1;
					int column = 1;
					ExcelWorksheet excelWorksheet = excelPackage.Workbook.Worksheets.Add("BMARS3 Cells Data");
					this.Log.Info("Write current header");
					excelWorksheet.Cells[row, column++].Value = "Value";
					excelWorksheet.Cells[row, column++].Value = "Min";
					excelWorksheet.Cells[row, column++].Value = "Max";
					this.Log.Info("Write current values");
					row = 2;
					this.WriteValues(excelWorksheet, row++, "Battery Current", this.MinBatteryCurrent, this.MaxBatteryCurrent);
					this.WriteValues(excelWorksheet, row++, "Charge Current", this.MinChargerCurrent, this.MaxChargerCurrent);
					this.WriteValues(excelWorksheet, row++, "Load Current", this.MinLoadCurrent, this.MaxLoadCurrent);
					this.Log.Info("Write cells header");
					row++;
					column = 1;
					excelWorksheet.Cells[row, column++].Value = "Cell #";
					excelWorksheet.Cells[row, column++].Value = "Min Voltage (V)";
					excelWorksheet.Cells[row, column++].Value = "Max Voltage (V)";
					excelWorksheet.Cells[row, column++].Value = "Min Temperature (F)";
					excelWorksheet.Cells[row, column++].Value = "Max Temperature (F)";
					this.Log.Info("Write cells values");
					row++;
					// Cells are written for keys 0 to CellsCount-1 from configuration. Any key
					// outside that range is not written, and a missing key becomes a "Not Read"
					// row.
					for (int i = 0; i < Program.Cfg.Options.CellsCount; i++)
					{
						DailyReport.CellMinMaxValues cellMinMaxValues = null;
						if (this.Cells.Keys.Contains(i))
						{
							cellMinMaxValues = this.Cells[i];
						}
						this.Log.Info(string.Format("Write cell #{0} values", i));
						this.WriteCellValues(excelWorksheet, row++, i, cellMinMaxValues);
					}
					this.Log.Info("Save file to disk.");
					excelPackage.Save();
				}
			}
			catch (Exception ex)
			{
				this.Log.Error("Write Excel file failed.");
				this.Log.Error("Exception: " + ex.Message + ".");
				this.Log.Error("Stack Ytace: \n" + ex.StackTrace + ".");
			}
		}

		/// <summary>
		/// Column 1 shows cellNumber + 1, so dictionary key 0 appears as cell 1. A null item fills
		/// columns 2–5 with salmon "Not Read" cells.
		/// </summary>
		private void WriteCellValues(ExcelWorksheet worksheet, int row, int cellNumber, DailyReport.CellMinMaxValues item)
		{
			worksheet.Cells[row, 1].Value = cellNumber + 1;
			if (item == null)
			{
				for (int i = 2; i <= 5; i++)
				{
					worksheet.Cells[row, i].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
					worksheet.Cells[row, i].Style.Fill.BackgroundColor.SetColor(Color.Salmon);
					worksheet.Cells[row, i].Value = "Not Read";
				}
				return;
			}
			// Each value cell gets the text number format "@" before a double is assigned to it.
			worksheet.Cells[row, 2].Style.Numberformat.Format = "@";
			worksheet.Cells[row, 2].Value = item.MinVoltages;
			worksheet.Cells[row, 3].Style.Numberformat.Format = "@";
			worksheet.Cells[row, 3].Value = item.MaxVoltages;
			worksheet.Cells[row, 4].Style.Numberformat.Format = "@";
			worksheet.Cells[row, 4].Value = item.MinTemperature;
			worksheet.Cells[row, 5].Style.Numberformat.Format = "@";
			worksheet.Cells[row, 5].Value = item.MaxTemperature;
		}

		/// <summary>
		/// Min and max are checked separately. Each null one gets a salmon "Not Read" cell in its
		/// own column: 2 for min, 3 for max.
		/// </summary>
		private void WriteValues(ExcelWorksheet worksheet, int row, string name, double? min, double? max)
		{
			worksheet.Cells[row, 1].Value = name;
			if (min == null)
			{
				worksheet.Cells[row, 2].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
				worksheet.Cells[row, 2].Style.Fill.BackgroundColor.SetColor(Color.Salmon);
				worksheet.Cells[row, 2].Value = "Not Read";
			}
			else
			{
				worksheet.Cells[row, 2].Style.Numberformat.Format = "@";
				worksheet.Cells[row, 2].Value = min.Value;
			}
			if (max == null)
			{
				worksheet.Cells[row, 3].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
				worksheet.Cells[row, 3].Style.Fill.BackgroundColor.SetColor(Color.Salmon);
				worksheet.Cells[row, 3].Value = "Not Read";
				return;
			}
			worksheet.Cells[row, 3].Style.Numberformat.Format = "@";
			worksheet.Cells[row, 3].Value = max.Value;
		}

		private readonly Logger Log;

		/// <summary>
		/// These six fields are null from Reset until the first UpdateMainBoardValues call, which
		/// sets all six together.
		/// </summary>
		private double? MaxBatteryCurrent;

		private double? MinBatteryCurrent;

		private double? MaxChargerCurrent;

		private double? MinChargerCurrent;

		private double? MaxLoadCurrent;

		private double? MinLoadCurrent;

		/// <summary>
		/// Keyed by the cell number the caller passes; SaveToDisk looks up keys 0 to CellsCount-1.
		/// </summary>
		private Dictionary<int, DailyReport.CellMinMaxValues> Cells;

		private DateTime LastTimeReportWritten;

		private class CellMinMaxValues
		{
			public CellMinMaxValues()
			{
				// Sentinels ensure the first Math.Min or Math.Max in UpdateCellValues always takes
				// the reading.
				this.MinVoltages = double.MaxValue;
				this.MaxVoltages = double.MinValue;
				this.MinTemperature = double.MaxValue;
				this.MaxTemperature = double.MinValue;
			}

			public double MinVoltages;

			public double MaxVoltages;

			public double MinTemperature;

			public double MaxTemperature;
		}
	}
}
