/*
 * Carries a server instance's settings to and from its configuration pages. The parameterless
 * constructor prepares a blank create page with default address and empty credentials. The
 * instance constructor copies a stored instance for form rendering.
 */
using Infinias.EAC.RuleAction.Discovery;

namespace Calbevia.XProtect
{
	internal sealed class ServerInstanceContract : CustomConfigurationBase<ServerInstanceContract, ServerInstance>
	{
		private const string InstanceDefaultHtmlPage = "XprotectConfig.st";

		public ServerInstanceContract()
			: base(RenderMode.HtmlPage)
		{
			DefaultHtmlPage = InstanceDefaultHtmlPage;
			IPAddress = "127.0.0.1";
			Domain = string.Empty;
			Username = string.Empty;
			Password = string.Empty;
		}

		public ServerInstanceContract(ServerInstance instance)
			: base(RenderMode.Form)
		{
			CopyFrom(instance);
		}

		public override void CopyFrom(ServerInstance instance)
		{
			base.CopyFrom(instance);

			DefaultHtmlPage = InstanceDefaultHtmlPage;
			IPAddress = instance.IPAddress;
			Name = instance.Name;
		}

		public string Name { get; set; }

		public string IPAddress { get; set; }

		public bool IPAddressIsError { get; set; }

		public bool PortIsError { get; set; }

		public bool UsernameIsError { get; set; }

		public bool PasswordIsError { get; set; }

		/// <summary>
		/// Always reports success, so PostServerCreatePageJson always moves on to connecting.
		/// </summary>
		public override bool Validate()
		{
			return true;
		}
	}
}
