// Stand-in for the video SDK and the VMS behind it, which can't be had here. The VMS is the XML file
// that the environment variable VMS_SITE names; nothing goes over the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform.SDK
{
	/// <summary>
	/// The connections to and logins on the site's servers, by host name.
	/// </summary>
	public static class Environment
	{
		private static readonly Dictionary<string, NetworkCredential> Connected = new Dictionary<string, NetworkCredential>();
		private static readonly HashSet<string> LoggedIn = new HashSet<string>();
		private static XElement _site;

		/// <summary>
		/// Reads the site file afresh and drops every connection.
		/// </summary>
		public static void Initialize()
		{
			_site = XDocument.Load(System.Environment.GetEnvironmentVariable("VMS_SITE")).Root;
			RemoveAllServers();
		}

		public static void AddServer(Uri uri, NetworkCredential credential)
		{
			if (Server(uri.Host) != null)
			{
				Connected[uri.Host] = credential;
			}
		}

		public static bool IsServerConnected(Uri uri)
		{
			return Connected.ContainsKey(uri.Host);
		}

		/// <summary>
		/// Logs in when the credential given to AddServer is the server's user, password and domain.
		/// </summary>
		public static void Login(Uri uri, bool masterOnly)
		{
			var server = Server(uri.Host);
			if (Connected.TryGetValue(uri.Host, out var credential)
				&& credential.UserName == ((string)server.Attribute("user") ?? string.Empty)
				&& credential.Password == ((string)server.Attribute("password") ?? string.Empty)
				&& credential.Domain == ((string)server.Attribute("domain") ?? string.Empty))
			{
				LoggedIn.Add(uri.Host);
			}
		}

		public static bool IsLoggedIn(Uri uri)
		{
			return LoggedIn.Contains(uri.Host);
		}

		public static void Logout()
		{
			LoggedIn.Clear();
		}

		public static void RemoveAllServers()
		{
			Logout();
			Connected.Clear();
		}

		internal static IEnumerable<XElement> LoggedInServers
		{
			get { return LoggedIn.Select(Server).ToList(); }
		}

		private static XElement Server(string host)
		{
			return _site.Elements("Server").FirstOrDefault(s => string.Equals((string)s.Attribute("address"), host, StringComparison.OrdinalIgnoreCase));
		}
	}
}

namespace VideoOS.Platform
{
	public enum FolderType
	{
		No,
		UserDefined
	}

	public static class Kind
	{
		public static readonly Guid Camera = new Guid("5135ba21-f1dc-4321-806a-6ce2017343c0");
		public static readonly Guid TriggerEvent = new Guid("0a4d5b4f-0e5c-4a05-9a45-2b1a0d6b2c6e");
	}

	public class FQID
	{
		public Guid ObjectId { get; set; }

		public FolderType FolderType { get; set; }

		public Guid Kind { get; set; }
	}

	/// <summary>
	/// A folder, camera or event of the site file.
	/// </summary>
	public class Item
	{
		private readonly XElement _element;

		internal Item(XElement element)
		{
			_element = element;
			Name = (string)element.Attribute("name");
			var kind = element.Name.LocalName;
			FQID = new FQID
			{
				ObjectId = element.Attribute("id") == null ? Guid.Empty : Guid.Parse((string)element.Attribute("id")),
				FolderType = kind == "Folder" ? FolderType.UserDefined : FolderType.No,
				Kind = kind == "Camera" ? Kind.Camera : kind == "Event" ? Kind.TriggerEvent : Guid.Empty
			};
		}

		public string Name { get; }

		public FQID FQID { get; }

		public List<Item> GetChildren()
		{
			return _element.Elements().Select(e => new Item(e)).ToList();
		}
	}

	public class Configuration
	{
		public static Configuration Instance { get; } = new Configuration();

		/// <summary>
		/// The top items of every logged-in server.
		/// </summary>
		public List<Item> GetItems()
		{
			return SDK.Environment.LoggedInServers.SelectMany(s => s.Elements()).Select(e => new Item(e)).ToList();
		}
	}

	public class EnvironmentManager
	{
		public static EnvironmentManager Instance { get; } = new EnvironmentManager();

		/// <summary>
		/// Carries the command out on the item of a logged-in server and writes a line naming both.
		/// Answers the VMS's responses: none when the command was carried out.
		/// </summary>
		public List<string> SendMessage(Message message, FQID fqid)
		{
			var item = SDK.Environment.LoggedInServers.SelectMany(s => s.Descendants())
				.Select(e => new Item(e))
				.FirstOrDefault(i => i.FQID.FolderType == FolderType.No && i.FQID.ObjectId == fqid.ObjectId);
			if (item == null)
			{
				return new List<string> { string.Format("{0} is on no logged-in server", fqid.ObjectId) };
			}

			// A camera records or stops; an event fires.
			var command = message.MessageId;
			var carriedOut = item.FQID.Kind == Kind.Camera ? command != MessageId.Control.TriggerCommand : command == MessageId.Control.TriggerCommand;
			if (!carriedOut)
			{
				return new List<string> { string.Format("{0} can't be carried out on {1}", command, item.Name) };
			}

			Console.WriteLine("{0} {1} {2}", command, item.Name, item.FQID.ObjectId);
			return new List<string>();
		}
	}
}

namespace VideoOS.Platform.Messaging
{
	public static class MessageId
	{
		public static class Control
		{
			public const string StartRecordingCommand = "Control.StartRecordingCommand";
			public const string StopRecordingCommand = "Control.StopRecordingCommand";
			public const string TriggerCommand = "Control.TriggerCommand";
		}
	}

	public class Message
	{
		public Message(string messageId)
			: this(messageId, null)
		{
		}

		public Message(string messageId, object data)
		{
			MessageId = messageId;
			Data = data;
		}

		public string MessageId { get; }

		public object Data { get; }
	}
}
