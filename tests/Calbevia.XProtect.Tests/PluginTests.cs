/*
 * Drives the plugin's controllers the way the host program does, but by direct calls instead of
 * HTTP, and asserts each handler's answer, the saved file and the commands the VMS prints. xUnit
 * builds a new PluginTests for every test, so the constructor gives each test its own site file
 * and current directory, and Dispose puts the process back. The environment variable, the current
 * directory and Console.Out belong to the whole process, so tests in this assembly run one at a
 * time. A test starts the controllers with Start, creates a server with Create or Post, and sends
 * each request through Call on a fresh clone. It reads answers back with Data, Names or Commands.
 */
using HttpServer.MVC;
using Infinias.EAC.RuleAction.Discovery;
using Infinias.EAC.RuleAction.WebServerPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calbevia.XProtect.Tests
{
	/// <summary>
	/// Each test runs the plugin as the host joins it: the controllers of a new CalbeviaXProtect, started,
	/// each request on a clone with its Request set. The VMS is a site file of the test's own, the saved
	/// data lives in a temporary folder, and the VMS's commands are read from standard output.
	/// </summary>
	public sealed class PluginTests : IDisposable
	{
		/// <summary>
		/// Lobby's id appears in two folders of the site, so the tests can check that a camera met
		/// twice is listed once.
		/// </summary>
		private const string Lobby = "11111111-1111-1111-1111-111111111111";
		private const string Gate = "22222222-2222-2222-2222-222222222222";
		private const string Alarm = "33333333-3333-3333-3333-333333333333";
		private const string Site = @"<Site><Server address='127.0.0.1' user='admin' password='secret' domain=''>
			<Folder name='Inside'><Camera name='Lobby' id='" + Lobby + @"'/><Event name='Alarm' id='" + Alarm + @"'/></Folder>
			<Folder name='Outside'><Camera name='Lobby' id='" + Lobby + @"'/><Folder name='Yard'><Camera name='Gate' id='" + Gate + @"'/></Folder></Folder>
			</Server></Site>";

		/// <summary>
		/// Each test gets its own folder, which Dispose removes.
		/// </summary>
		private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
		private readonly string _previousFolder = Directory.GetCurrentDirectory();
		private readonly TextWriter _previousOutput = Console.Out;
		private readonly StringWriter _output = new StringWriter();

		public PluginTests()
		{
			File.WriteAllText(Path.Combine(_folder, "site.xml"), Site);
			Environment.SetEnvironmentVariable("VMS_SITE", Path.Combine(_folder, "site.xml"));
			// The plugin's saved-data file name is resolved against the current directory, so the
			// file lands here, e.g. the Calbevia.Config.Xml that the creation tests check.
			Directory.SetCurrentDirectory(_folder);
			// SendMessage writes each command it carries out to the console. The synchronized
			// wrapper guards writes that come after a handler has returned, as the timed stops of
			// a recording do.
			Console.SetOut(TextWriter.Synchronized(_output));
		}

		public void Dispose()
		{
			// The setup is undone in reverse order. The current directory leaves the folder before
			// the folder, with everything saved in it, is deleted.
			Console.SetOut(_previousOutput);
			Directory.SetCurrentDirectory(_previousFolder);
			Directory.Delete(_folder, true);
		}

		private static ServerController Start(IWebServerPlugin plugin)
		{
			// Like the host, this calls Begin and then End on every controller; dynamic calls them
			// without naming their base types.
			foreach (var controller in plugin.Controllers.Cast<dynamic>())
			{
				controller.BeginDiscoverDevice();
				controller.EndDiscoverDevice();
			}

			// Exactly one ServerController is expected; Single throws otherwise.
			return plugin.Controllers.OfType<ServerController>().Single();
		}

		private static string Call(ServerController controller, Func<ServerController, string> handler, string query = "", string form = "", string body = null)
		{
			// Each call gets a fresh clone, as the host runs each request. Query and form are
			// url-encoded text, and body is the raw request body.
			var clone = (ServerController)controller.Clone();
			clone.Request = new HttpRequest { QueryString = new HttpInput(query), Form = new HttpInput(form), Body = body };
			return handler(clone);
		}

		private static string Post(ServerController controller, Func<ServerController, string> handler, string name, string password, string id = null)
		{
			// Address and user are the site server's, so the password alone decides the login:
			// secret succeeds and anything else is refused. Id is null to create a server and set
			// to save an existing one.
			var contract = new { Id = id, Name = name, IPAddress = "127.0.0.1", Domain = "", Username = "admin", Password = password };
			return Call(controller, handler, body: JsonConvert.SerializeObject(contract));
		}

		private static string Create(ServerController controller, string name = "HQ", string password = "secret")
		{
			// On success this answers the new server's id, which later calls pass as deviceId;
			// otherwise it answers the failure text.
			return Post(controller, c => c.PostServerCreatePageJson(), name, password);
		}

		private static JArray Data(string answer)
		{
			var envelope = JObject.Parse(answer);
			// Fails the test unless the envelope reports success.
			Assert.True((bool)envelope["success"]);
			return (JArray)envelope["data"];
		}

		private static string[] Names(ServerController controller, string query = "")
		{
			return Data(Call(controller, c => c.GetServerInstancesNames(), query)).Select(d => (string)d["Name"]).ToArray();
		}

		private string[] Commands()
		{
			// SendMessage prints the command, the item's name and its id separated by spaces, so
			// the first word of each line is the command, e.g. Control.StartRecordingCommand.
			return _output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0]).ToArray();
		}

		[Fact]
		public void Load_ByExportNameInItsEditions_StartsControllersThatFindNothingYet()
		{
			var container = new CompositionContainer(new AssemblyCatalog(typeof(CalbeviaXProtect).Assembly));
			// This is the contract name that the host turns into the route prefix
			// /Calbevia/XProtect.
			var plugin = container.GetExportedValue<IWebServerPlugin>("Calbevia.XProtect");

			Assert.Equal(new[] { "Professional", "Corporate", "CustomerHosted", "CloudHosted" },
				plugin.GetType().GetCustomAttributes<FeatureAttribute>().Select(f => f.Name));
			Assert.Equal(new[] { typeof(DiscoveryController), typeof(ServerController) }, plugin.Controllers.Select(c => c.GetType()));
			// A fresh start with no saved file lists no servers.
			Assert.Empty(Names(Start(plugin)));
		}

		[Fact]
		public void Load_AfterARestart_RestoresTheSavedServers()
		{
			var id = Create(Start(new CalbeviaXProtect()));

			// The new plugin instance has nothing to go by but the file that the first instance
			// saved.
			var restarted = Start(new CalbeviaXProtect());

			Assert.Equal(new[] { "HQ" }, Names(restarted));
			// Two cameras: Lobby once, and Gate.
			Assert.Equal(2, Data(Call(restarted, c => c.GetServerCameras(), "deviceId=" + id)).Count);
		}

		[Fact]
		public void CreatePage_AnswersABlankLoopbackContractAndItsView()
		{
			var contract = JObject.Parse(Call(Start(new CalbeviaXProtect()), c => c.GetServerCreatePageJson()));

			Assert.Equal("127.0.0.1", (string)contract["IPAddress"]);
			Assert.Equal("", (string)contract["Username"]);
			// The page is resolved against the application folder, as the host does when it serves
			// it.
			Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, (string)contract["DefaultHtmlPage"])));
		}

		[Fact]
		public void Create_LogsInReadsTheInputsAndSavesTheServer()
		{
			var controller = Start(new CalbeviaXProtect());

			var id = Create(controller);

			Assert.True(Guid.TryParse(id, out _));
			Assert.Equal(new[] { "HQ" }, Names(controller));
			Assert.Contains(id, File.ReadAllText(Path.Combine(_folder, "Calbevia.Config.Xml")));
		}

		[Fact]
		public void Create_RefusedLogin_SavesNothingAndLeavesOtherServersWorking()
		{
			var controller = Start(new CalbeviaXProtect());
			// A wrong password is refused, and nothing is listed or written.
			Assert.StartsWith("Failed to connect: Could not connect", Create(controller, "Bad", "wrong"));
			Assert.Empty(Names(controller));
			Assert.False(File.Exists(Path.Combine(_folder, "Calbevia.Config.Xml")));

			var id = Create(controller);
			// A refused create after a good one must leave the good server still able to list its
			// cameras.
			Create(controller, "Bad", "wrong");

			Assert.Equal(2, Data(Call(controller, c => c.GetServerCameras(), "deviceId=" + id)).Count);
		}

		[Fact]
		public void ConfigurationPage_AnswersTheStoredServerOr404()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);

			var contract = JObject.Parse(Call(controller, c => c.GetServerConfigurationPageJson(), "deviceId=" + id));

			Assert.Equal("HQ", (string)contract["Name"]);
			Assert.Equal("admin", (string)contract["Username"]);
			// An unknown id answers the 404 constant text rather than a contract.
			Assert.Equal(CustomConfigurationBase<ServerInstanceContract, ServerInstance>.HttpError404,
				Call(controller, c => c.GetServerConfigurationPageJson(), "deviceId=unknown"));
		}

		[Fact]
		public void SaveConfiguration_ConnectsWithThePostedValuesAndKeepsTheStoredOnesOnFailure()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);
			Func<string, string, string> save = (name, password) => Post(controller, c => c.PostServerConfigurationPageJson(), name, password, id);

			// A successful save answers the server's id, and a new plugin instance reads the new
			// name from the file.
			Assert.Equal(id, save("Renamed", "secret"));
			Assert.Equal(new[] { "Renamed" }, Names(Start(new CalbeviaXProtect())));

			// A refused save keeps the stored name.
			Assert.StartsWith("Failed to connect", save("Refused", "wrong"));
			Assert.Equal(new[] { "Renamed" }, Names(controller));
		}

		[Fact]
		public void Validate_AcceptsTheConfiguration()
		{
			Assert.Equal("validate", Call(Start(new CalbeviaXProtect()), c => c.PostServerConfigurationValidate()));
		}

		[Fact]
		public void InstancesNames_AreListedAndPaged()
		{
			var controller = Start(new CalbeviaXProtect());
			Create(controller, "First");
			Create(controller, "Second");

			Assert.Equal(new[] { "First", "Second" }, Names(controller));
			// start=1 skips First, and pagesize=1 keeps one.
			Assert.Equal(new[] { "Second" }, Names(controller, "start=1&pagesize=1"));
		}

		[Fact]
		public void InstancesConfiguration_ListsEachCameraOnceThenTheEvents()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);

			// The query key is lower-case here; HttpInput matches names ignoring case.
			var items = Data(Call(controller, c => c.GetServerInstancesConfiguration(), "deviceid=" + id));

			// Cameras come first, with the duplicate Lobby listed once, then the event.
			Assert.Equal(new[] { Lobby, Gate, Alarm }, items.Select(i => (string)i["Value"]));
		}

		[Fact]
		public void Cameras_AreListedOnceOrAnUnknownDeviceThrows()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);

			var cameras = Data(Call(controller, c => c.GetServerCameras(), "deviceId=" + id));

			Assert.Equal(new[] { "Lobby", "Gate" }, cameras.Select(i => (string)i["Name"]));
			// Assert.Throws requires exactly Exception, not a derived type.
			Assert.Throws<Exception>(() => Call(controller, c => c.GetServerCameras(), "deviceId=unknown"));
		}

		[Fact]
		public void Events_AreListed()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);

			var events = Data(Call(controller, c => c.GetServerEvents(), "deviceId=" + id));

			Assert.Equal(new[] { Alarm }, events.Select(i => (string)i["Value"]));
		}

		[Fact]
		public void StartRecording_WithADuration_StopsWhenItHasElapsed()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);
			var clock = Stopwatch.StartNew();

			// The repeated cameraFqids name carries both cameras, and duration=1 asks for a
			// one-second recording.
			var answer = Call(controller, c => c.PutServerCameras(), form: $"deviceId={id}&cameraFqids={Lobby}&cameraFqids={Gate}&Recording=true&duration=1");
			// Polls for up to four seconds for the two starts and the two stops.
			while (Commands().Length < 4 && clock.ElapsedMilliseconds < 4000)
			{
				Thread.Sleep(50);
			}

			Assert.Equal("{ \"success\":true, \"data\":null, \"errorList\":null }", answer);
			Assert.Equal(new[] { "Control.StartRecordingCommand", "Control.StartRecordingCommand", "Control.StopRecordingCommand", "Control.StopRecordingCommand" }, Commands());
			// The stops must come after the duration has elapsed, and not much later.
			Assert.InRange(clock.ElapsedMilliseconds, 1000, 2500);
		}

		[Fact]
		public void StartRecording_WithNoUnknownOrRemovedCamera_AnswersTheErrorInJson()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);

			Func<string, JToken> start = cameras => JObject.Parse(Call(controller, c => c.PutServerCameras(), form: $"deviceId={id}{cameras}&Recording=true"))["errorList"];

			Assert.Equal("No Camera FQIDs were supplied!", (string)start(""));
			// The quotes are part of the value and appear in the message.
			Assert.Equal("FQID \"x\" does not exist!", (string)start("&cameraFqids=\"x\""));
			// Neither error reaches the VMS.
			Assert.Empty(Commands());

			// Gate leaves the VMS while this server still lists it; the VMS's response is the answer.
			File.WriteAllText(Environment.GetEnvironmentVariable("VMS_SITE"), Site.Replace("<Camera name='Gate' id='" + Gate + "'/>", ""));
			Create(controller, "Fresh");
			// SendMessage's answer for an id on no logged-in server begins with that id, so the
			// error starts with Gate's id.
			Assert.StartsWith(Gate, (string)start("&cameraFqids=" + Gate));
		}

		[Fact]
		public void StopRecording_SendsTheStop()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);

			Call(controller, c => c.PutServerCameras(), form: $"deviceId={id}&cameraFqids={Gate}&Recording=false");

			Assert.Equal(new[] { "Control.StopRecordingCommand" }, Commands());
		}

		[Fact]
		public void FireEvents_TriggersThemOrAnswersThatNoneWasGiven()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);

			// With no eventFqids the answer is an error and nothing is triggered.
			Assert.Equal("No Event FQIDs were supplied!", (string)JObject.Parse(Call(controller, c => c.PutServerEvents(), form: "deviceId=" + id))["errorList"]);
			Call(controller, c => c.PutServerEvents(), form: $"deviceId={id}&eventFqids={Alarm}");

			Assert.Equal(new[] { "Control.TriggerCommand" }, Commands());
		}

		[Fact]
		public void Radl_DescribesTheHandlersInIndexOrder()
		{
			var radl = JArray.Parse(Call(Start(new CalbeviaXProtect()), c => c.GetServerRadl()));

			// GetRadl orders the methods by index, so 97 comes last.
			Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 97 }, radl.Select(m => (int)m["Index"]));
			var stop = radl.Single(m => (int)m["Index"] == 4);
			Assert.Equal("PutServerCameras", (string)stop["Method"]);
			// Index 4 stops recording through PutServerCameras, with Recording fixed to false and
			// deviceId and cameraFqids left to the caller.
			Assert.Equal(new[] { "Recording=false" }, stop["Fixed"].Select(f => (string)f));
			Assert.Equal(new[] { "deviceId", "cameraFqids" }, stop["Arguments"].Select(a => (string)a["Name"]));
		}

		[Fact]
		public void CreateData_TagsTheServersData()
		{
			var controller = Start(new CalbeviaXProtect());
			var id = Create(controller);

			var data = JObject.Parse(Call(controller, c => c.GetServerCreateDataJson(), "deviceId=" + id));

			Assert.Equal("Calbevia.XProtect.ServerController.Data", (string)data["TypeName"]);
			// The Data field holds the server's saved data as JSON text, parsed a second time here
			// to read its name.
			Assert.Equal("HQ", (string)JObject.Parse((string)data["Data"])["Name"]);
		}

		[Fact]
		public void Index_AnswersPageNotFound()
		{
			// The host sends the bare prefix to Index.
			Assert.Equal("Page Not Found", Call(Start(new CalbeviaXProtect()), c => c.Index()));
		}
	}
}
