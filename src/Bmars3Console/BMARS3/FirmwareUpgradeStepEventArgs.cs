/*
 * Event data that carries a cloned snapshot of an upgrade status, taken at construction.
 */
using System;

namespace Bmars3Console.BMARS3
{
	public class FirmwareUpgradeStepEventArgs : EventArgs
	{
		public FirmwareUpgradeStepEventArgs(FirmwareUpgradeStatus status)
		{
			this.Status = status.Clone();
		}

		public FirmwareUpgradeStatus Status { get; set; }
	}
}
