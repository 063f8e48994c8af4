/*
 * Serves HTTP requests for XProtect server device instances. At discovery it loads persisted
 * instances into DeviceContainer. It then exposes RADL-described handlers that list instances,
 * cameras and user-defined events, start or stop recording and send events. Each device handler
 * deserializes the query string or form into CamerasFormData or DeviceIdContract, looks up the
 * ServerInstance by id, hands it this controller's Logfile, and delegates. Create and
 * configuration posts both go through PostServerCreatePageJson and CreateAndConnectToSystem, which
 * connect, build the instance's IO configuration and persist the whole device list. Clones share
 * one pending-create dictionary.
 */
using HttpServer.MVC;
using Infinias.EAC.RuleAction.Discovery;
using Infinias.EAC.RuleAction.WebServerPlugin;
using Infinias.EAC.WebSerializer;
using IntellimAccess.Api.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Calbevia.XProtect
{
	internal sealed class ServerController : DevicesControllerBase<ServerController, ServerInstance>
	{
        /// <summary>
        /// CreateAndConnectToSystem stores this path in every new or updated instance's
        /// DeviceConfiguration as its configuration page address.
        /// </summary>
        private const string _configPageUri = "/Calbevia/XProtect/Server/Configuration/Page";
     

        /// <summary>
        /// Pending create containers keyed by string; the copy constructor passes the same
        /// dictionary object on, so the original and all its clones read and write one shared map.
        /// </summary>
        private readonly Dictionary<string, CreatePendingContractContainer<ServerInstanceContract>>
			_deviceCreateDictionary;

		/// <summary>
		/// Sets the display name, the create page path and a Configuration built from the
		/// "Calbevia.Config.Xml" name; the dictionary starts empty here and nowhere else.
		/// </summary>
		public ServerController()
		{
            Logfile.Debug("ServerController()");

            Name = "Calbevia XProtect";
			CreateUIPath = "/Calbevia/XProtect/Server/Create/Page";
			DeviceConfiguration = new Configuration(this, "Calbevia.Config.Xml");

			_deviceCreateDictionary = new Dictionary<string, CreatePendingContractContainer<ServerInstanceContract>>();
		}

		/// <summary>
		/// Used by Clone; it copies the dictionary reference rather than its contents, so entries
		/// added through any clone are visible to all.
		/// </summary>
		public ServerController(ServerController controller)
			: base(controller)
		{
            Logfile.Debug("ServerController(ServerController)");

            _deviceCreateDictionary = controller._deviceCreateDictionary;
		}

		/// <summary>
		/// Blocks until the persisted instance list can be read, then appends each instance to
		/// DeviceContainer.Devices without clearing it first. If reading keeps throwing, this loop
		/// never returns.
		/// </summary>
		public override void BeginDiscoverDevices()
		{
            Logfile.Debug("BeginDiscoverDevices");

            List<ServerInstance> instances;
			while (true)
			{
				try
				{
					instances = GetPersistentData<List<ServerInstance>>();
				}
				catch (Exception ex)
				{
					// One read of LoginRetryDelay feeds both the log text and the sleep, so they
					// agree; it is taken as seconds, e.g. 30 sleeps 30000 ms.
					var delay = LoginRetryDelay;
					Logfile.ErrorFormat("Error retrieving configuration from database.  Trying again in {0} seconds. Error: {1}", delay, ex.Message);
					Thread.Sleep(delay * 1000);
					continue;
				}

				break;
			}

			// A missing or empty persisted list is not an error; discovery simply adds no devices.
			if (instances == null || instances.Count == 0)
			{
				return;
			}

			foreach (var instance in instances)
			{
				DeviceContainer.Devices.Add(instance);
			}
		}

		public override void EndDiscoverDevices()
		{
            Logfile.Debug("EndDiscoverDevices()");
		}

		public override object Clone()
		{
            Logfile.Debug("Clone()");
            return new ServerController(this);
		}

		/// <summary>
		/// Delegates to the base GetRadl and returns its text unchanged.
		/// </summary>
		public string GetServerRadl()
		{
            Logfile.Debug("GetServerRadl()");
            return GetRadl();
		}

        /// <summary>
        /// Get a list of all discovered device instances.
        /// </summary>
        /// <returns></returns>
        [RadlMethod(0, "Get a list of all discovered device instance names and their respective Ids")]
        [RealizedArgument(0, "Start Value (when acquiring names using paging)", "start", false, false,
            "The device number that represents the first device in a paged list.  Default is zero.")]
        [RealizedArgument(0, "Page Size", "pagesize", false, false,
            "Specify the number of devices you want returned in each call.  Default is 100.")]
        public string GetServerInstancesNames()
        {
            Logfile.Debug("GetServerInstancesNames()");
            // Passes the MethodBase of this very method to the base helper, so the helper is given
            // the method that carries the attributes above.
            return GetDevicesInstancesNames(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Get the configuration detailed list of instances within the specified device. 
        /// </summary>
        /// <returns></returns>
        [RadlMethod(1, "Get a list of the device's input names and output names, along with their respective Ids")]
        [RealizedArgument(1, "Device Instance Id", "deviceid", true, false,
        "The Id of the device instance returned from GetInstancesNames")]
        [RealizedArgument(1, "Start Value (when acquiring names using paging)", "start", false, false,
            "The device number that represents the first device in a paged list.  Default is zero.")]
        [RealizedArgument(1, "Page Size", "pagesize", false, false,
            "Specify the number of devices you want returned in each call.  Default is 100.")]
        public string GetServerInstancesConfiguration()
        {
            Logfile.Debug("GetServerInstancesConfiguration()");
			// The base helper reads the deviceid, start and pagesize arguments described in the
			// attributes above.
			return GetDevicesInstancesConfiguration();
        }

        /// <summary>
        /// Returns a fixed "Page Not Found" string as the body; no HTTP status is set here.
        /// </summary>
        public string Index()
        {
            Logfile.Debug("Index()");
            return "Page Not Found";
        }


        /// <summary>
        /// Get a list of the cameras with their status.
        /// </summary>
        /// <returns></returns>
        [RadlMethod(2, "Get detailed list of all Cameras")]
        [UnrealizedArgument(2, "Device Instance", "deviceId", true, false,
            "The Device ID, which represents the IP Address of the server whose camera(s) you wish to modify", "/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        public string GetServerCameras()
        {
            // Takes deviceId from the query string. It throws for an unknown id, and otherwise
            // wraps the device's camera list in the response envelope.
            Logfile.Debug("GetServerCameras()");

            var queryString = Request.QueryString.ToString(true);

            // get our device
            var form = _serializer.Deserialize<CamerasFormData>(queryString, SerializeFormat.Querystring);
            // GetDeviceFromId returning null turns into an Exception that leaves this handler
            // uncaught, since no try block surrounds it.
            var device = GetDeviceFromId(form.DeviceId) ??
                         throw new Exception(string.Format("Device Id {0} is not a valid device id.", form.DeviceId));
            // The device is given this controller's logger before any call, so its own messages
            // land in the same log.
            device.SetLogfile(Logfile);

            // The envelope is assembled by hand; doubled braces in the interpolated string become
            // literal braces, giving {"success":true, "data":[...], "errorList":null}.
            return $"{{ \"success\":true, \"data\":{_serializer.Serialize(device.GetCameraNames(), SerializeFormat.Json)}, \"errorList\":null }}";
        }

        [RadlMethod(3, "Start Recording on one or more cameras")]
        [UnrealizedArgument(3, "Device Instance", "deviceId", true, false,
            "The Device ID, which represents the IP Address of the server whose camera(s) you wish to modify", "/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        [UnrealizedArgument(3, "Camera FQID", "cameraFqids", true, true,
            "The FQID of the camera(s) you wish to enable recording", "/devices/cameras/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        [RealizedArgument(3, "Duration", "duration", false, false,
            "Optionally provide the number of seconds you wish recording to be enabled")]
        [RealizedArgument(3, "Pre-Alarm", "prealarm", false, false,
            "Optionally provide the number of seconds you wish to record prior to the event occurrence")]
        [RealizedArgument(3, "Post-Alarm", "postalarm", false, false,
            "Optionally provide the number of seconds you wish to record after the event ends")]
        [RealizedArgument(3, "Text Overlay", "overlay", false, false,
            "Optionally provide a text string that serves as text overlay on the video")]
        [RealizedArgument(3, "Delay Recording", "delay", false, false,
            "Optionally specify the number of seconds to delay the start of recording")]
        [FixedArgument(3, "Recording=true")]
        [RadlMethod(4, "Stop Recording on one or more cameras")]
        [UnrealizedArgument(4, "Device Instance", "deviceId", true, false,
            "The Device ID, which represents the IP Address of the server whose camera(s) you wish to modify", "/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        [UnrealizedArgument(4, "Camera FQID", "cameraFqids", true, true,
            "The FQID of the camera(s) you wish to stop recording", "/devices/cameras/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        [FixedArgument(4, "Recording=false")]
        public string PutServerCameras()
        {
            // RADL methods 3 and 4 both map here and differ only by their fixed Recording
            // argument, true or false. That value picks StartRecording or StopRecording, and the
            // device's result string is returned as is.
            Logfile.Debug("PutServerCameras()");

            // convert the form into a contract we can use
            var queryString = Request.Form.ToString(true);
            var form = _serializer.Deserialize<CamerasFormData>(queryString, SerializeFormat.Querystring);
            // An absent or empty format field falls back to "json"; any other value is passed
            // through to the device unchanged.
            var format = !string.IsNullOrEmpty(Request.Form["format"].Value) ? Request.Form["format"].Value : "json";

            // get our device and turn on or off recording for the specified camera(s)
            var device = GetDeviceFromId(form.DeviceId) ??
                         throw new Exception(string.Format("Device Id {0} is not a valid device id.", form.DeviceId));
            device.SetLogfile(Logfile);

            string result;
            if (form.Recording)
            {
                result = device.StartRecording(form, format);
                Logfile.Debug("PutServerCameras StartRecording: " + result);
            }
            else
            {
                result = device.StopRecording(form, format);
                Logfile.Debug("PutServerCameras StopRecording: " + result);
            }
            
            return result;
        }

        /// <summary>
        /// Get a list of the events with their status.
        /// </summary>
        /// <returns></returns>
        [RadlMethod(5, "Get detailed list of all User-defined Events")]
        [UnrealizedArgument(5, "Device Instance", "deviceId", true, false,
            "The Device ID, which represents the IP Address of the server whose camera(s) you wish to modify", "/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        public string GetServerEvents()
        {
            // Same lookup as GetServerCameras, but it returns the device's user-defined events in
            // the identical success envelope.
            Logfile.Debug("GetServerEvents()");

            var queryString = Request.QueryString.ToString(true);

            // get our device
            var form = _serializer.Deserialize<CamerasFormData>(queryString, SerializeFormat.Querystring);
            var device = GetDeviceFromId(form.DeviceId) ??
                         throw new Exception(string.Format("Device Id {0} is not a valid device id.", form.DeviceId));
            device.SetLogfile(Logfile);

			return $"{{ \"success\":true, \"data\":{_serializer.Serialize(device.GetUserDefinedEvents(), SerializeFormat.Json)}, \"errorList\":null }}";
        }


        /// <summary>
        /// Raise specifed event.
        /// </summary>
        /// <returns></returns>
        [RadlMethod(6, "Send a Calbevia User-Defined Event to Calbevia")]
        [UnrealizedArgument(6, "Device Instance", "deviceId", true, false,
            "The Device ID, which represents the IP Address of the server whose camera(s) you wish to modify", "/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        [UnrealizedArgument(6, "Event FQID", "eventFqids", true, true,
            "The FQID of the event(s) you wish to enable recording", "/devices/events/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
        public string PutServerEvents()
        {
            // Reads deviceId, eventFqids and format from the posted form and asks the device to
            // send the listed events. The device's result string is returned.
            Logfile.Debug("PutServerEvents()");

            // convert the form into a contract we can use
            var queryString = Request.Form.ToString(true);
            var form = _serializer.Deserialize<CamerasFormData>(queryString, SerializeFormat.Querystring);
            var format = !string.IsNullOrEmpty(Request.Form["format"].Value) ? Request.Form["format"].Value : "json";

            // get our device
            var device = GetDeviceFromId(form.DeviceId) ??
                         throw new Exception(string.Format("Device Id {0} is not a valid device id.", form.DeviceId));
            device.SetLogfile(Logfile);

            // Request to send a calbevia user-defined event to calbevia
            var result = device.SendUserDefinedEvent(form, format);
            Logfile.Debug("PutServerEvents SendUserDefinedEvent: " + result);

            return result;
        }

        /// <summary>
        ///     Handles a 'Post' of the server configuration page by creating or updating the server instance.
        /// </summary>
        /// <returns>string : The id of the server instance, or an error text.</returns>
		public string PostServerConfigurationPageJson()
        {
            // Posting the configuration page reuses the create path; a posted Id that matches a
            // stored device makes CreateAndConnectToSystem replace that device instead of adding
            // one.
            Logfile.Debug("PostServerConfigurationPageJson()");
            return PostServerCreatePageJson();
        }


		/// <summary>
		/// Returns the stored device's settings as a form-mode ServerInstanceContract in JSON. If
		/// deserializing, looking up or building the contract throws, the error is logged and
		/// HttpError404 is returned instead.
		/// </summary>
		public string GetServerConfigurationPageJson()
        {
            Logfile.Debug("GetServerConfigurationPageJson()");

            var queryString = Request.QueryString.ToString(true);
            Logfile.Debug("GetServerConfigurationPageJson() querystring: " + queryString);

            try
            {
                var formContract = _serializer.Deserialize<DeviceIdContract>(queryString, SerializeFormat.Querystring);
				var device = GetDeviceFromId(formContract);
                var contract = new ServerInstanceContract(device);
                return _serializer.Serialize(contract, SerializeFormat.Json);
            }
            catch (Exception ex)
            {
                Logfile.Error("GetServerConfigurationPageJson() Error retrieving contract for request " + queryString, ex);
            }
            return CustomConfigurationBase<ServerInstanceContract, ServerInstance>.HttpError404;
        }

        /// <summary>
        /// Returns the literal text "validate" without reading the request.
        /// </summary>
        public string PostServerConfigurationValidate()
        {
            Logfile.Debug("PostServerConfigurationValidate()");
            return "validate";
        }


        /// <summary>
        ///     Get
		///     <para>
		///         Returns a new, empty server contract, serialized as JSON, for the
		///         page that creates a server instance.
		///     </para>
		/// </summary>
		///  <returns>JSON (string) :
		///     A serialized ServerInstanceContract.
		/// </returns>
		public string GetServerCreatePageJson()
        {
            Logfile.Debug("GetServerCreatePageJson()");

            var contract = new ServerInstanceContract();
            return _serializer.Serialize(contract, SerializeFormat.Json);
        }

        /// <summary>
        /// Reads a ServerInstanceContract as JSON from the request body. It returns the instance Id
        /// on success, the contract's ErrorText when connecting fails, or a message text for a
        /// validation failure or any thrown exception, such as malformed JSON.
        /// </summary>
        public string PostServerCreatePageJson()
        {
            Logfile.Debug("PostServerCreatePageJson()");

            string result;
            try
            {
                var requestString = RequestBody;
                // Only the body length is logged, so the posted credentials stay out of the log.
                Logfile.Debug("PostServerCreatePageJson() RequestBody length: " + (requestString == null ? 0 : requestString.Length));
                var contract = _serializer.Deserialize<ServerInstanceContract>(requestString, SerializeFormat.Json);

                if (contract.Validate())
                {
                    // A blank Id marks a new server and gets a fresh GUID; a supplied Id is kept
                    // so that CreateAndConnectToSystem can find and replace the stored device.
                    if (string.IsNullOrEmpty(contract.Id))
                    {
                        contract.Id = Guid.NewGuid().ToString();
                        Logfile.Debug("PostServerCreatePageJson() new Id: " + contract.Id);
                    }

                    if (!CreateAndConnectToSystem(contract))
                    {
                        Logfile.Debug("PostServerCreatePageJson() CreateAndConnectToSystem: " + contract.ErrorText);
                        return contract.ErrorText;
                    }

                    return contract.Id;
                }

                result = string.Format("Validation failed on new XProtect Server {0}: {1}", contract.IPAddress, contract.ErrorText);
                Logfile.Debug("PostServerCreatePageJson() validation: " + result);
            }
            catch (Exception ex)
            {
                result = string.Format("\"Error Creating new XProtect Server: {0}", ex.Message);
                Logfile.Error("PostServerCreatePageJson() exception: " + result, ex);
            }

            return result;
        }

        /// <summary>
        /// Get the User Interface Data for use when rendering a page that lets the user see the list of details.
        /// </summary>
        /// <returns>All of the device data.</returns>
        [RadlMethod(97, "Get User Interface Data")]
        [UnrealizedArgument(97, "Device Instance", "deviceId", true, false,
            "The Device Instance", "/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=titlejson")]
        public string GetServerCreateDataJson()
        {
            // Wraps the stored device, serialized to JSON, in a PersistenceFormData tagged with
            // this controller's full type name plus ".Data", e.g.
            // "Calbevia.XProtect.ServerController.Data". Any failure is logged and an empty string
            // is returned.
            Logfile.Debug("GetServerCreateDataJson()");

            var result = string.Empty;
            try
            {
                var queryString = Request.QueryString.ToString(true);
                var formContract = _serializer.Deserialize<DeviceIdContract>(queryString, SerializeFormat.Querystring);
                var device = GetDeviceFromId(formContract);
                var typeName = GetType().FullName + ".Data";
                var serializedData = _serializer.Serialize(device, SerializeFormat.Json);
                var resultContract = new PersistenceFormData(typeName, formContract.DeviceId, serializedData);
                result = _serializer.Serialize(resultContract, SerializeFormat.Json);
            }
            catch (Exception ex)
            {
                Logfile.Error("GetServerCreateDataJson() failed", ex);
            }

            return result;
        }

        /// <summary>
        /// Connects to the server described by the posted contract by fetching its camera names and
        /// user-defined events. It builds the instance's IO configuration from both lists, then
        /// swaps it into DeviceContainer and persists the whole list. It returns false with
        /// ErrorText set to "Failed to connect: " plus the exception message on any exception.
        /// </summary>
        private bool CreateAndConnectToSystem(ServerInstanceContract contract)
        {
            Logfile.Debug("CreateAndConnectToSystem()");

            try
            {
                var isUpdate = true;
                // The posted contract is connected with; on an update it replaces the stored
                // instance only once the connection has succeeded.
                var stored = GetDeviceFromId(contract.Id);
                if (stored == null)
                {
					Logfile.Debug("CreateAndConnectToSystem() new");

					isUpdate = false;
                }

                // The instance is built from the posted contract alone; the stored instance is
                // used only to detect an update and to be removed later.
                var instance = new ServerInstance(contract);

                instance.SetLogfile(Logfile);

                Logfile.Debug("CreateAndConnectToSystem() GetCameraNames");
                // These two calls talk to the server; if either throws, the catch runs before the
                // container is touched, so a failed update leaves the stored instance in place.
                var cameraList = instance.GetCameraNames();
                Logfile.Debug("CreateAndConnectToSystem() GetUserDefinedEvents");
                var eventList = instance.GetUserDefinedEvents();

                // Events are appended to the camera list itself, so one IOConfiguration covers
                // cameras followed by events.
                cameraList.AddRange(eventList);
                var ioConfig = new IOConfiguration(cameraList);

                instance.DeviceConfiguration = new DeviceConfiguration(null, ioConfig, _configPageUri);

				if (isUpdate)
				{
					// The stored entry is removed and the new one added so the server appears only
					// once before saving.
					DeviceContainer.Devices.Remove(stored);
				}

				DeviceContainer.Devices.Add(instance);
				// The complete device list is persisted, not just this instance;
				// BeginDiscoverDevices reads the same data back on the next discovery.
				SetPersistentData(DeviceContainer.Devices);
				Logfile.Debug("CreateAndConnectToSystem() success");
				return true;
			}
			catch (Exception ex)
            {
                contract.ErrorText = "Failed to connect: " + ex.Message;
                Logfile.Error(contract.ErrorText, ex);
            }

            Logfile.Debug("CreateAndConnectToSystem() failed: " + contract.ErrorText);
            return false;
        }
    }
}
