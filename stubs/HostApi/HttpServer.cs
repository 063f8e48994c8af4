// Stand-in for the host web server's request types (HttpServer.MVC), which can't be had here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HttpServer.MVC
{
	public class HttpRequest
	{
		public HttpInput QueryString { get; set; } = new HttpInput(string.Empty);

		public HttpInput Form { get; set; } = new HttpInput(string.Empty);

		public string Body { get; set; }
	}

	/// <summary>
	/// The name/value pairs of a url-encoded string, in their order; a name may repeat.
	/// </summary>
	public class HttpInput
	{
		private readonly List<KeyValuePair<string, string>> _pairs = new List<KeyValuePair<string, string>>();

		public HttpInput(string urlEncoded)
		{
			foreach (var pair in (urlEncoded ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				var parts = pair.Split('=', 2);
				_pairs.Add(new KeyValuePair<string, string>(Decode(parts[0]), parts.Length > 1 ? Decode(parts[1]) : string.Empty));
			}
		}

		/// <summary>
		/// The first value of the name, case-insensitive; a missing name gives an item whose Value is null.
		/// </summary>
		public HttpInputItem this[string name]
		{
			get { return new HttpInputItem { Name = name, Value = Values(name).FirstOrDefault() }; }
		}

		internal IEnumerable<string> Values(string name)
		{
			return _pairs.Where(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value);
		}

		public string ToString(bool urlEncode)
		{
			Func<string, string> encode = s => urlEncode ? Uri.EscapeDataString(s) : s;
			return string.Join("&", _pairs.Select(p => encode(p.Key) + "=" + encode(p.Value)));
		}

		private static string Decode(string s)
		{
			return Uri.UnescapeDataString(s.Replace('+', ' '));
		}
	}

	public class HttpInputItem
	{
		public string Name { get; set; }

		public string Value { get; set; }
	}
}

namespace HttpServer.MVC.Controllers
{
	public abstract class RequestController : ICloneable
	{
		protected RequestController()
		{
		}

		protected RequestController(RequestController controller)
		{
			Request = controller.Request;
		}

		public HttpRequest Request { get; set; }

		public abstract object Clone();
	}
}
