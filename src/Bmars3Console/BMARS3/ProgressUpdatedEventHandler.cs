/*
 * Delegate signature for handlers that receive progress updates as ProgressUpdatedEventArgs.
 */
using Bmars3Console.Helpers;

namespace Bmars3Console.BMARS3
{
	public delegate void ProgressUpdatedEventHandler(object sender, ProgressUpdatedEventArgs e);
}
