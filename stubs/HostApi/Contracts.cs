// Stand-in for the host's serializer and API contracts, which can't be had here.
using HttpServer.MVC;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Infinias.EAC.WebSerializer
{
	public enum SerializeFormat
	{
		Json,
		Querystring
	}

	public class Serializer
	{
		public string Serialize(object value, SerializeFormat format)
		{
			if (format != SerializeFormat.Json)
			{
				throw new NotSupportedException("Only Json is written.");
			}

			return JsonConvert.SerializeObject(value);
		}

		/// <summary>
		/// Json through Newtonsoft. Querystring: each pair onto the property of that name, case-insensitive;
		/// a List&lt;string&gt; property takes every value of a repeated name.
		/// </summary>
		public T Deserialize<T>(string text, SerializeFormat format)
		{
			if (format == SerializeFormat.Json)
			{
				return JsonConvert.DeserializeObject<T>(text);
			}

			var input = new HttpInput(text);
			var result = Activator.CreateInstance<T>();
			foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
			{
				var values = input.Values(property.Name).ToList();
				if (property.PropertyType == typeof(List<string>))
				{
					if (values.Count > 0)
					{
						property.SetValue(result, values);
					}
				}
				else if (values.Count > 0 && (values[0].Length > 0 || property.PropertyType == typeof(string)))
				{
					property.SetValue(result, Convert.ChangeType(values[0], property.PropertyType, CultureInfo.InvariantCulture));
				}
			}

			return result;
		}
	}
}

namespace IntellimAccess.Api.Contracts
{
	public class DeviceIdContract
	{
		public string DeviceId { get; set; }
	}

	/// <summary>
	/// A device's data tagged with its type name.
	/// </summary>
	public class PersistenceFormData
	{
		public PersistenceFormData(string typeName, string deviceId, string data)
		{
			TypeName = typeName;
			DeviceId = deviceId;
			Data = data;
		}

		public string TypeName { get; }

		public string DeviceId { get; }

		public string Data { get; }
	}
}
