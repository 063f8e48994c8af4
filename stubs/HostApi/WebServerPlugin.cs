// Stand-in for the host web server's plugin contract and RADL attributes, which can't be had here.
using HttpServer.MVC.Controllers;
using System;
using System.Collections.Generic;
using System.IO;

namespace Infinias.EAC.RuleAction.WebServerPlugin
{
	public interface IWebServerPlugin
	{
		IList<RequestController> Controllers { get; }
	}

	/// <summary>
	/// An edition of the host that the plugin loads in.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class FeatureAttribute : Attribute
	{
		public FeatureAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	/// <summary>
	/// Where a controller's saved data lives: the named file in the host's current directory.
	/// </summary>
	public sealed class Configuration
	{
		public Configuration(RequestController controller, string fileName)
		{
			FileName = Path.GetFullPath(fileName);
		}

		public string FileName { get; }
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class RadlMethodAttribute : Attribute
	{
		public RadlMethodAttribute(int index, string description)
		{
			Index = index;
			Description = description;
		}

		public int Index { get; }

		public string Description { get; }
	}

	/// <summary>
	/// An argument the caller gives a value for.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class RealizedArgumentAttribute : Attribute
	{
		public RealizedArgumentAttribute(int index, string displayName, string name, bool required, bool multiple, string description)
		{
			Index = index;
			DisplayName = displayName;
			Name = name;
			Required = required;
			Multiple = multiple;
			Description = description;
		}

		public int Index { get; }

		public string DisplayName { get; }

		public string Name { get; }

		public bool Required { get; }

		public bool Multiple { get; }

		public string Description { get; }
	}

	/// <summary>
	/// An argument whose values are chosen from the answer of valuesUri.
	/// </summary>
	public sealed class UnrealizedArgumentAttribute : RealizedArgumentAttribute
	{
		public UnrealizedArgumentAttribute(int index, string displayName, string name, bool required, bool multiple, string description, string valuesUri)
			: base(index, displayName, name, required, multiple, description)
		{
			ValuesUri = valuesUri;
		}

		public string ValuesUri { get; }
	}

	/// <summary>
	/// A "Name=value" assignment that the RADL method always sends.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class FixedArgumentAttribute : Attribute
	{
		public FixedArgumentAttribute(int index, string assignment)
		{
			Index = index;
			Assignment = assignment;
		}

		public int Index { get; }

		public string Assignment { get; }
	}
}
