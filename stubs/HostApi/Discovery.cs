// Stand-in for the host's device discovery API (controllers, device instances, saved data), which can't be had here.
using HttpServer.MVC.Controllers;
using Infinias.EAC.RuleAction.WebServerPlugin;
using Infinias.EAC.WebSerializer;
using IntellimAccess.Api.Contracts;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Infinias.EAC.RuleAction.Discovery
{
	public enum RenderMode
	{
		HtmlPage,
		Form
	}

	public class Credentials
	{
		public Credentials()
		{
		}

		public Credentials(string username, string password, string domain, string token)
		{
			Username = username;
			Password = password;
			Domain = domain;
			Token = token;
		}

		public string Username { get; set; }

		public string Password { get; set; }

		public string Domain { get; set; }

		public string Token { get; set; }
	}

	public class NameValuePair
	{
		public NameValuePair(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }

		public string Value { get; }
	}

	/// <summary>
	/// A device's inputs and outputs.
	/// </summary>
	public class IOConfiguration
	{
		public IOConfiguration(List<NameValuePair> items)
		{
			Items = items;
		}

		public List<NameValuePair> Items { get; }
	}

	public class DeviceConfiguration
	{
		public DeviceConfiguration(List<NameValuePair> properties, IOConfiguration ioConfiguration, string configurationPageUri)
		{
			Properties = properties;
			IOConfiguration = ioConfiguration;
			ConfigurationPageUri = configurationPageUri;
		}

		public List<NameValuePair> Properties { get; }

		public IOConfiguration IOConfiguration { get; }

		public string ConfigurationPageUri { get; }
	}

	public class CreatePendingContractContainer<T>
	{
	}

	public class DeviceContainer<T>
	{
		public List<T> Devices { get; } = new List<T>();
	}

	public abstract class DeviceInstance<T>
	{
		protected DeviceInstance()
		{
		}

		protected DeviceInstance(string id, string name, string ipAddress, string macAddress, int port)
		{
			Id = id;
			Name = name;
			IPAddress = ipAddress;
			MacAddress = macAddress;
			Port = port;
		}

		public string Id { get; set; }

		public string Name { get; set; }

		public string IPAddress { get; set; }

		public string MacAddress { get; set; }

		public int Port { get; set; }

		public DeviceConfiguration DeviceConfiguration { get; set; }

		/// <summary>
		/// Public so that the credentials are saved with the device.
		/// </summary>
		public Credentials Credentials { get; set; }

		public void SetCredentials(Credentials credentials)
		{
			Credentials = credentials;
		}

		public Credentials GetCredentials()
		{
			return Credentials;
		}
	}

	/// <summary>
	/// The contract of a device's create and configuration pages.
	/// </summary>
	public abstract class CustomConfigurationBase<TContract, TInstance>
		where TInstance : DeviceInstance<TInstance>
	{
		public const string HttpError404 = "404 Not Found";

		protected CustomConfigurationBase(RenderMode renderMode)
		{
			RenderMode = renderMode;
		}

		public RenderMode RenderMode { get; }

		public string Id { get; set; }

		public string Domain { get; set; }

		public string Username { get; set; }

		public string Password { get; set; }

		public string ErrorText { get; set; }

		public string DefaultHtmlPage { get; set; }

		public virtual void CopyFrom(TInstance instance)
		{
			var credentials = instance.GetCredentials();
			Id = instance.Id;
			Domain = credentials.Domain;
			Username = credentials.Username;
			Password = credentials.Password;
		}

		public abstract bool Validate();
	}

	public abstract class ControllerBase<T> : RequestController
		where T : RequestController
	{
		protected ControllerBase()
		{
		}

		protected ControllerBase(T controller)
			: base(controller)
		{
		}

		public abstract void BeginDiscoverDevice();

		public abstract void EndDiscoverDevice();
	}

	/// <summary>
	/// A controller of devices that are kept in a list and saved to its Configuration's file.
	/// A clone shares everything with its original, so a device added through one is seen by all.
	/// </summary>
	public abstract class DevicesControllerBase<TController, TInstance> : ControllerBase<TController>
		where TController : DevicesControllerBase<TController, TInstance>
		where TInstance : DeviceInstance<TInstance>
	{
		protected Serializer _serializer;

		protected DevicesControllerBase()
		{
			Logfile = LogManager.GetLogger(typeof(TController));
			LoginRetryDelay = 30;
			DeviceContainer = new DeviceContainer<TInstance>();
			_serializer = new Serializer();
		}

		protected DevicesControllerBase(TController controller)
			: base(controller)
		{
			Logfile = controller.Logfile;
			LoginRetryDelay = controller.LoginRetryDelay;
			DeviceContainer = controller.DeviceContainer;
			_serializer = controller._serializer;
			Name = controller.Name;
			CreateUIPath = controller.CreateUIPath;
			DeviceConfiguration = controller.DeviceConfiguration;
		}

		public string Name { get; set; }

		public string CreateUIPath { get; set; }

		public Configuration DeviceConfiguration { get; set; }

		public DeviceContainer<TInstance> DeviceContainer { get; }

		public ILog Logfile { get; }

		/// <summary>
		/// Seconds to wait before trying again.
		/// </summary>
		public int LoginRetryDelay { get; set; }

		protected string RequestBody
		{
			get { return Request == null ? null : Request.Body; }
		}

		public override void BeginDiscoverDevice()
		{
			BeginDiscoverDevices();
		}

		public override void EndDiscoverDevice()
		{
			EndDiscoverDevices();
		}

		public abstract void BeginDiscoverDevices();

		public abstract void EndDiscoverDevices();

		protected T GetPersistentData<T>()
		{
			if (!File.Exists(DeviceConfiguration.FileName))
			{
				return default(T);
			}

			return JsonConvert.DeserializeObject<T>(XElement.Load(DeviceConfiguration.FileName).Value);
		}

		protected void SetPersistentData<T>(T data)
		{
			new XElement("PersistentData", JsonConvert.SerializeObject(data)).Save(DeviceConfiguration.FileName);
		}

		protected TInstance GetDeviceFromId(string id)
		{
			return DeviceContainer.Devices.FirstOrDefault(d => d.Id == id);
		}

		protected TInstance GetDeviceFromId(DeviceIdContract contract)
		{
			return GetDeviceFromId(contract.DeviceId);
		}

		/// <summary>
		/// The devices' names and Ids, paged by the query's start and pagesize.
		/// </summary>
		protected string GetDevicesInstancesNames(MethodBase method)
		{
			Logfile.Debug(method.Name + " GetDevicesInstancesNames()");
			return Envelope(true, Page(DeviceContainer.Devices).Select(d => new { d.Name, d.Id }), null);
		}

		/// <summary>
		/// The inputs and outputs of the query's deviceid, paged by the query's start and pagesize.
		/// </summary>
		protected string GetDevicesInstancesConfiguration()
		{
			var id = Request.QueryString["deviceid"].Value;
			var device = GetDeviceFromId(id);
			if (device == null)
			{
				return Envelope(false, null, string.Format("Device Id {0} is not a valid device id.", id));
			}

			return Envelope(true, Page(device.DeviceConfiguration.IOConfiguration.Items), null);
		}

		/// <summary>
		/// Each RADL method of this controller, in the order of its index, with its handler, arguments
		/// and fixed assignments.
		/// </summary>
		protected string GetRadl()
		{
			var methods = GetType().GetMethods()
				.SelectMany(m => m.GetCustomAttributes<RadlMethodAttribute>().Select(radl => new
				{
					radl.Index,
					radl.Description,
					Method = m.Name,
					Arguments = m.GetCustomAttributes<RealizedArgumentAttribute>().Where(a => a.Index == radl.Index)
						.Select(a => new { a.DisplayName, a.Name, a.Required, a.Multiple, a.Description, ValuesUri = (a as UnrealizedArgumentAttribute)?.ValuesUri }),
					Fixed = m.GetCustomAttributes<FixedArgumentAttribute>().Where(a => a.Index == radl.Index).Select(a => a.Assignment)
				}))
				.OrderBy(radl => radl.Index);
			return JsonConvert.SerializeObject(methods);
		}

		private IEnumerable<T> Page<T>(IEnumerable<T> items)
		{
			var start = Request.QueryString["start"].Value;
			var pageSize = Request.QueryString["pagesize"].Value;
			return items.Skip(start == null ? 0 : int.Parse(start)).Take(pageSize == null ? 100 : int.Parse(pageSize));
		}

		private static string Envelope(bool success, object data, string errorList)
		{
			return JsonConvert.SerializeObject(new { success, data, errorList });
		}
	}
}
