/*
 * Exports a web server plugin named "Calbevia.XProtect" and tags it with four FeatureAttribute
 * values. Its constructor creates one discovery controller and one server controller, and
 * Controllers returns that same list on every read.
 */
using HttpServer.MVC.Controllers;
using Infinias.EAC.RuleAction.WebServerPlugin;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Calbevia.XProtect
{
    [Export("Calbevia.XProtect", typeof(IWebServerPlugin))]
    [FeatureAttribute("Professional")]
    [FeatureAttribute("Corporate")]
    [FeatureAttribute("CustomerHosted")]
    [FeatureAttribute("CloudHosted")]

	public sealed class CalbeviaXProtect : IWebServerPlugin
	{
		private readonly List<RequestController> _controllers;

		public CalbeviaXProtect()
		{
			_controllers = new List<RequestController> { new DiscoveryController(), new ServerController() };
		}

		public IList<RequestController> Controllers
		{
			get
			{
				return _controllers;
			}
		}
	}
}
