/*
 * Holds the state of a firmware upgrade run, with one MonitorStatus per RTU number passed to
 * Reset, plus the run flags, the firmware path and a cancellation source. IsAllDone and
 * GetFirstNotCompletedMonitor both treat Completed and Failed as final stages. Clone builds a copy
 * with separately cloned monitors but no cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Bmars3Console.BMARS3
{
	public class FirmwareUpgradeStatus
	{
		public FirmwareUpgradeStatus()
		{
			this.Reset(new int[0], false);
		}

		public FirmwareUpgradeStatus(int[] cellsRtu, bool backgroundModeEnabled = false)
		{
			this.Reset(cellsRtu, backgroundModeEnabled);
		}

		public void Reset()
		{
			this.Reset(new int[0], false);
		}

		public void Reset(int[] cellsRtu, bool backgroundModeEnabled = false)
		{
			this.Monitors = new List<MonitorStatus>();
			foreach (int rtu in cellsRtu)
			{
				this.Monitors.Add(new MonitorStatus(rtu));
			}
			this.IsInProgress = false;
			this.IsBackground = backgroundModeEnabled;
			// Every Reset puts FirmwareFile back to this fixed path and drops the cancellation
			// source, discarding any earlier values.
			this.FirmwareFile = "c:\\BMARS3\\firmware.bin";
			this.CancellationTokenSource = null;
		}

		public FirmwareUpgradeStatus Clone()
		{
			// The initializer runs after the parameterless constructor, whose Reset gives the copy
			// a fresh empty Monitors list before the clones are added. CancellationTokenSource is
			// not copied and stays null.
			FirmwareUpgradeStatus copy = new FirmwareUpgradeStatus
			{
				IsInProgress = this.IsInProgress,
				IsBackground = this.IsBackground,
				FirmwareFile = this.FirmwareFile
			};
			foreach (MonitorStatus monitorStatus in this.Monitors)
			{
				copy.Monitors.Add(monitorStatus.Clone());
			}
			return copy;
		}

		public List<MonitorStatus> Monitors { get; set; }

		public bool IsInProgress { get; set; }

		public bool IsAllDone
		{
			get
			{
				// Returns true when Monitors is empty.
				foreach (MonitorStatus monitorStatus in this.Monitors)
				{
					UpgradeStage stage = monitorStatus.Stage;
					if (stage != UpgradeStage.Completed && stage != UpgradeStage.Failed)
					{
						return false;
					}
				}
				return true;
			}
		}

		public MonitorStatus GetFirstNotCompletedMonitor()
		{
			// Returns the first monitor in list order whose stage is not final, or null when every
			// monitor is final or the list is empty.
			foreach (MonitorStatus monitorStatus in this.Monitors)
			{
				UpgradeStage stage = monitorStatus.Stage;
				if (stage != UpgradeStage.Completed && stage != UpgradeStage.Failed)
				{
					return monitorStatus;
				}
			}
			return null;
		}

		public bool IsBackground { get; set; }

		public string FirmwareFile { get; set; }

		public CancellationTokenSource CancellationTokenSource { get; set; }

		public class MonitorStatus
		{
			public MonitorStatus()
			{
				this.Rtu = 0;
				this.Progress = 0;
				this.Address = 0;
				this.Stage = UpgradeStage.Idle;
				this.ErrorMessage = null;
			}

			public MonitorStatus(int rtu)
			{
				this.Rtu = rtu;
				this.Progress = 0;
				this.Address = 0;
				this.Stage = UpgradeStage.Idle;
				this.ErrorMessage = null;
			}

			public MonitorStatus Clone()
			{
				return new MonitorStatus
				{
					Rtu = this.Rtu,
					Progress = this.Progress,
					Address = this.Address,
					Stage = this.Stage,
					ErrorMessage = this.ErrorMessage
				};
			}

			public int Rtu { get; set; }

			public int Progress { get; set; }

			public int Address { get; set; }

			public UpgradeStage Stage { get; set; }

			public string ErrorMessage { get; set; }
		}

		/// <summary>
		/// Only Completed and Failed count as finished in IsAllDone and
		/// GetFirstNotCompletedMonitor.
		/// </summary>
		public enum UpgradeStage
		{
			Idle,
			Preparing,
			Uploading,
			RebootRequired,
			Completed,
			Failed
		}
	}
}
