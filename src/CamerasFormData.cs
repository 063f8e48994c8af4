/*
 * Holds what the server controller's camera and event handlers deserialize from a query string or
 * form: the target device id, lists of camera and event FQIDs, the recording switch and timing
 * options, plus credentials from the Credentials base.
 */
using Infinias.EAC.RuleAction.Discovery;
using System.Collections.Generic;

namespace Calbevia.XProtect
{
	internal sealed class CamerasFormData : Credentials
	{
		/// <summary>
		/// The lists start empty so handlers can read them without a null check.
		/// </summary>
		public CamerasFormData()
		{
			CameraNames = new List<string>();
			CameraFqids = new List<string>();
			EventFqids = new List<string>();
		}

		public CamerasFormData(string deviceId, int port,string user, string passwd)
			: this()
		{
			Username = user;
			Password = passwd;
		}

		public string DeviceId { get; set; }

		public List<string> CameraNames { get; set; }

		public List<string> CameraFqids { get; set; }

		public List<string> EventFqids { get; set; }

		/// <summary>
		/// PutServerCameras starts recording when this is true and stops it when false, so a form
		/// that omits the field takes the stop path.
		/// </summary>
		public bool Recording { get; set; }

		public bool Alarmed { get; set; }

		public int Duration { get; set; }

		public string Overlay { get; set; }

		public int PreAlarm { get; set; }

		public int PostAlarm { get; set; }

		public int Delay { get; set; }

		public string Speed { get; set; }
	}
}
