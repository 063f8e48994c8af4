// The host's part and no more, standing in for the host web server, which can't be had here: loads the
// web-server plugins of its own folder through MEF and serves them on 127.0.0.1.
using HttpServer.MVC;
using HttpServer.MVC.Controllers;
using Infinias.EAC.RuleAction.Discovery;
using Infinias.EAC.RuleAction.WebServerPlugin;
using log4net;
using log4net.Config;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.ReflectionModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Host
{
	/// <summary>
	/// Main fills Plugins once before the listener starts, and afterwards requests only read it,
	/// each going Answer, then Route, then Call.
	/// </summary>
	internal static class Program
	{
		private static readonly ILog Logfile = LogManager.GetLogger(typeof(Program));

		/// <summary>
		/// Each loaded plugin's controllers by its route prefix, the export name with dots as slashes.
		/// </summary>
		private static readonly Dictionary<string, IList<RequestController>> Plugins =
			new Dictionary<string, IList<RequestController>>(StringComparer.OrdinalIgnoreCase);

		private static void Main(string[] args)
		{
			BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
			// The edition is the first argument and must be given; the port is the second, and
			// 8080 when absent.
			var edition = args[0];
			var port = args.Length > 1 ? args[1] : "8080";

			var catalog = new DirectoryCatalog(AppContext.BaseDirectory);
			var container = new CompositionContainer(catalog);
			// Exports are picked by the type identity MEF records in their metadata, so any
			// contract name qualifies as long as the exported type is IWebServerPlugin.
			var pluginType = AttributedModelServices.GetTypeIdentity(typeof(IWebServerPlugin));
			foreach (var part in catalog.Parts)
			{
				foreach (var export in part.ExportDefinitions.Where(e => (string)e.Metadata[CompositionConstants.ExportTypeIdentityMetadataName] == pluginType))
				{
					var type = ReflectionModelServices.GetPartType(part).Value;
					// A part loads only when its class carries a Feature whose name equals the
					// edition exactly, case included; e.g. edition Corporate needs
					// [Feature("Corporate")].
					if (!type.GetCustomAttributes<FeatureAttribute>().Any(f => f.Name == edition))
					{
						Logfile.InfoFormat("{0} is not loaded in the {1} edition", export.ContractName, edition);
						continue;
					}

					var plugin = container.GetExportedValue<IWebServerPlugin>(export.ContractName);
					foreach (var controller in plugin.Controllers)
					{
						// Each controller is started, Begin and then End, before any request
						// reaches it; reflection finds both methods by name on the controller's
						// own type.
						controller.GetType().GetMethod("BeginDiscoverDevice").Invoke(controller, null);
						controller.GetType().GetMethod("EndDiscoverDevice").Invoke(controller, null);
					}

					// E.g. export Calbevia.XProtect is served under /Calbevia/XProtect. A later
					// export of the same name replaces the earlier one's controllers.
					Plugins["/" + export.ContractName.Replace('.', '/')] = plugin.Controllers;
					Logfile.InfoFormat("{0} loaded in the {1} edition", export.ContractName, edition);
				}
			}

			var listener = new HttpListener();
			// Only the loopback address is bound.
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Logfile.InfoFormat("Serving on http://127.0.0.1:{0}/", port);
			// Requests are answered one at a time on this thread. A failure while answering is
			// logged, and the loop goes on to the next request.
			while (true)
			{
				try
				{
					Answer(listener.GetContext());
				}
				catch (Exception ex)
				{
					Logfile.Error("The answer could not be sent", ex);
				}
			}
		}

		private static void Answer(HttpListenerContext context)
		{
			// These are defaults that Route may change through its ref arguments.
			var status = 200;
			var contentType = "text/plain; charset=utf-8";
			string answer;
			try
			{
				answer = Route(context, ref status, ref contentType);
			}
			catch (Exception ex)
			{
				status = 500;
				// Handlers run through MethodInfo.Invoke, which wraps their exceptions in a
				// TargetInvocationException, so the inner exception's message is the handler's
				// own.
				answer = (ex.InnerException ?? ex).Message;
				Logfile.Error(context.Request.Url, ex);
			}

			// Encoded as UTF-8 to match the charset of both content types used.
			var bytes = Encoding.UTF8.GetBytes(answer);
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		/// <summary>
		/// Verb and path segments behind the prefix name the handler; the bare prefix is Index. A GET of
		/// a page with no handler of its own answers the view that the page's Json handler names.
		/// </summary>
		private static string Route(HttpListenerContext context, ref int status, ref string contentType)
		{
			// Trimming the trailing slash makes /Calbevia/XProtect/ the bare prefix too.
			var path = context.Request.Url.AbsolutePath.TrimEnd('/');
			// A prefix matches the whole path or a leading run of whole segments, so
			// /Calbevia/XProtectX does not match /Calbevia/XProtect.
			var prefix = Plugins.Keys.FirstOrDefault(p => path.Equals(p, StringComparison.OrdinalIgnoreCase) || path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase));
			if (prefix == null)
			{
				status = 404;
				return "No plugin serves " + path;
			}

			var segments = path.Substring(prefix.Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
			// E.g. GET /Calbevia/XProtect/Server/Cameras gives the segments Server and Cameras and
			// the name GETServerCameras, which Call matches to GetServerCameras ignoring case. The
			// bare prefix gives Index for any verb.
			var name = segments.Length == 0 ? "Index" : context.Request.HttpMethod + string.Concat(segments);
			var body = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding).ReadToEnd();
			// Form holds pairs only for url-encoded posts; a JSON body reaches handlers through
			// Body alone.
			var isForm = (context.Request.ContentType ?? string.Empty).StartsWith("application/x-www-form-urlencoded");
			var request = new HttpRequest { QueryString = new HttpInput(context.Request.Url.Query), Form = new HttpInput(isForm ? body : string.Empty), Body = body };

			var answer = Call(Plugins[prefix], name, request);
			// E.g. GET .../Server/CreatePage has no handler GetServerCreatePage, so
			// GetServerCreatePageJson is called. The file named by its contract's DefaultHtmlPage,
			// under the application folder, is then sent as HTML.
			if (answer == null && context.Request.HttpMethod == "GET")
			{
				var page = Call(Plugins[prefix], name + "Json", request);
				// The constant is read from the open generic base, since the host names no
				// contract or instance type. A Json handler that answers it turns the page into a
				// 404.
				if (page == (string)typeof(CustomConfigurationBase<,>).GetField("HttpError404").GetRawConstantValue())
				{
					status = 404;
					return page;
				}

				if (page != null)
				{
					contentType = "text/html; charset=utf-8";
					return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, (string)JObject.Parse(page)["DefaultHtmlPage"]));
				}
			}

			if (answer == null)
			{
				status = 404;
				return "No handler " + name;
			}

			return answer;
		}

		/// <summary>
		/// Runs the handler on a clone of the controller that has it, as the host does; null when none has.
		/// </summary>
		private static string Call(IList<RequestController> controllers, string name, HttpRequest request)
		{
			foreach (var controller in controllers)
			{
				// Only a public, parameterless instance method returning string counts. A match
				// with another return type is passed over, and the next controller is tried.
				var handler = controller.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase, Type.EmptyTypes);
				if (handler != null && handler.ReturnType == typeof(string))
				{
					// The first controller in list order that has the handler answers. It runs on
					// a clone so that the request set on it never reaches the controller kept in
					// Plugins.
					var clone = (RequestController)controller.Clone();
					clone.Request = request;
					return (string)handler.Invoke(clone, null);
				}
			}

			return null;
		}
	}
}
