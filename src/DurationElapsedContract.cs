/*
 * Bundles a camera id, a duration in seconds and an AutoResetEvent that can be signalled to stop a
 * wait early.
 */
using System.Threading;

namespace Calbevia.XProtect
{
	internal sealed class DurationElapsedContract
	{
		public DurationElapsedContract(string cameraId, int duration, AutoResetEvent stop)
		{
			Id = cameraId;
			Stop = stop;
			DurationSeconds = duration;
		}

		public string Id { get; set; }

		public int DurationSeconds { get; set; }

		public AutoResetEvent Stop { get; set; }
	}
}
