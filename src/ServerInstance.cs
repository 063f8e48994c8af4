/*
 * Drives a video management server through the VideoOS SDK: it starts and stops camera recording
 * and fires user-defined events, each target named by an object id string. Each public operation
 * first logs in. It then resolves the ids against cached FQID lists built by walking the
 * configuration tree, sends one control message per target, and returns a hand-built JSON string.
 * A recording with a positive duration gets a background thread per camera that waits on an
 * AutoResetEvent and calls StopRecording when the time runs out. A later start or stop for that
 * camera sets the event to cancel the timer. SetLogfile must be called before any other method,
 * since each one logs first.
 */
using Infinias.EAC.RuleAction.Discovery;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

using Environment = System.Environment;
using SDKEnvironment = VideoOS.Platform.SDK.Environment;

namespace Calbevia.XProtect
{
    internal sealed class ServerInstance : DeviceInstance<ServerInstance>
    {
        /// <summary>
        /// Set after the first SDKEnvironment.Initialize call in Login, so each instance
        /// initializes the SDK only once.
        /// </summary>
        private bool IsInitialized;
        /// <summary>
        /// Null until SetLogfile is called; every public operation and Login write to it first, so
        /// it must be set before them.
        /// </summary>
        private ILog Logfile;
        /// <summary>
        /// Filled by GetCameraNames. FQIDFromCameraId reloads it only while it is empty, so a
        /// camera added on the server later is found only after GetCameraNames runs again.
        /// </summary>
        private readonly List<FQID> Cameras = new List<FQID>();
        private readonly List<FQID> Triggers = new List<FQID>();
        /// <summary>
        /// Keyed by camera ObjectId string and paired with AbortEvents under the same key. Entries
        /// are replaced but never removed, so a finished thread can stay here; Join on it returns
        /// at once.
        /// </summary>
        private readonly Dictionary<string, Thread> DurationThreads = new Dictionary<string, Thread>();
        private readonly Dictionary<string, AutoResetEvent> AbortEvents = new Dictionary<string, AutoResetEvent>();

        public ServerInstance() { }

        /// <summary>
        /// The credentials stored here are the ones Login later uses when it adds the server.
        /// </summary>
        public ServerInstance(ServerInstanceContract contract) : base(contract.Id, contract.Name, contract.IPAddress, string.Empty, 0)
        {
            SetCredentials(new Credentials(contract.Username, contract.Password, contract.Domain, string.Empty));
        }

        public void SetLogfile(ILog logfile)
        {
            Logfile = logfile;
        }

        public string StartRecording(CamerasFormData input, string format)
        {
            Logfile.DebugFormat("StartRecording called");

            Login();

            // An empty list is refused before any camera is touched. A missing id later in the
            // loop also returns an error, but cameras earlier in the list have already been
            // started by then.
            if (input.CameraFqids.Count == 0)
                return $"{{ \"success\":false, \"data\":null, \"errorList\":\"No Camera FQIDs were supplied!\" }}";

            var results = string.Empty;

            foreach (var cameraId in input.CameraFqids)
            {
                var fqid = FQIDFromCameraId(cameraId);

                if (fqid == null)
                    return $"{{ \"success\":false, \"data\":null, \"errorList\":{JsonConvert.ToString($"FQID {cameraId} does not exist!")} }}";

                try
                {
                    // The dictionary indexer throws when this camera has no timer yet, and the
                    // empty catch makes that a no-op. Otherwise setting the old event makes its
                    // WaitOne return true, so it skips its stop and does not end the recording
                    // about to start.
                    var thread = DurationThreads[cameraId];
                    AbortEvents[cameraId].Set();

                    Logfile.DebugFormat("Killing off previous Start Recording operation for camera Id {0}", cameraId);
                    thread.Join(5000);
                }
                catch
                {
                    // fallthru
                }

                Logfile.DebugFormat("Calling StartRecording for Camera {0}", cameraId);

                var response = EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.StartRecordingCommand), fqid);

                foreach (var r in response)
                    results += $",{r}";

                // A Duration of zero or less leaves recording running until StopRecording is
                // called. For example, Duration 30 makes the timer thread wait 30000 ms.
                if (input.Duration > 0)
                {
                    Logfile.DebugFormat("Duration for camera Id {0} is non-zero, so starting a thread to manage stopping recording", cameraId);
                    // A fresh event and thread replace any earlier ones for this camera, so each
                    // camera has at most one stored timer; the earlier event is released.
                    if (AbortEvents.TryGetValue(cameraId, out var previous))
                        previous.Dispose();
                    AbortEvents[cameraId] = new AutoResetEvent(false);
                    // A background thread does not keep the process alive, so a pending timer ends
                    // at shutdown without sending its stop.
                    DurationThreads[cameraId] = new Thread(StartRecordingElapsed) { IsBackground = true };
                    DurationThreads[cameraId].Start(new DurationElapsedContract(cameraId, input.Duration, AbortEvents[cameraId]));
                }
            }

            // The reply joins the server responses into one JSON string, for example "A,B" for two
            // responses, and gives null when there were none.
            return $"{{ \"success\":true, \"data\":null, \"errorList\":{(results.Length > 0 ? JsonConvert.ToString(results.Substring(1)) : "null")} }}";
        }

        public string StopRecording(CamerasFormData input, string format)
        {
            Logfile.DebugFormat("StopRecording called");

            Login();

            if (input.CameraFqids.Count == 0)
                return $"{{ \"success\":false, \"data\":null, \"errorList\":\"No Camera FQIDs were supplied!\" }}";


            var results = string.Empty;

            foreach (var cameraId in input.CameraFqids)
            {
                var fqid = FQIDFromCameraId(cameraId);

                if (fqid == null)
                    return $"{{ \"success\":false, \"data\":null, \"errorList\":{JsonConvert.ToString($"FQID {cameraId} does not exist!")} }}";

                try
                {
                    var thread = DurationThreads[cameraId];
                    // Setting the event cancels any pending timer for this camera, so its later
                    // wake-up does not send a second stop.
                    AbortEvents[cameraId].Set();

                    Logfile.DebugFormat("Killing off previous Start Recording operation for camera Id {0}", cameraId);
                    // The timer thread itself stops through here when its duration elapses; it
                    // does not wait for itself.
                    if (thread != Thread.CurrentThread)
                        thread.Join(5000);
                }
                catch
                {
                    // fallthru
                }

                Logfile.DebugFormat("Calling StopRecording for Camera {0}", cameraId);

                var response = EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.StopRecordingCommand), fqid);

                foreach (var r in response)
                    results += $",{r}";
            }

            return $"{{ \"success\":true, \"data\":null, \"errorList\":{(results.Length > 0 ? JsonConvert.ToString(results.Substring(1)) : "null")} }}";
        }

        public string SendUserDefinedEvent(CamerasFormData input, string format)
        {
            Logfile.DebugFormat("SendUserDefinedEvent called");

            Login();

            if (input.EventFqids.Count == 0)
                return $"{{ \"success\":false, \"data\":null, \"errorList\":\"No Event FQIDs were supplied!\" }}";

            var results = string.Empty;

            // No timer state is kept for events; each event gets one TriggerCommand, and the
            // replies are joined as in StartRecording.
            foreach (var eventId in input.EventFqids)
            {
                var fqid = FQIDFromTriggerId(eventId);

                if (fqid == null)
                    return $"{{ \"success\":false, \"data\":null, \"errorList\":{JsonConvert.ToString($"FQID {eventId} does not exist!")} }}";

                Logfile.DebugFormat("Calling Send User-Defined Event for Camera {0}", eventId);
                var response = EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.TriggerCommand, null), fqid);

                foreach (var r in response)
                    results += $",{r}";
            }

            return $"{{ \"success\":true, \"data\":null, \"errorList\":{(results.Length > 0 ? JsonConvert.ToString(results.Substring(1)) : "null")} }}";
        }

        private void Login()
        {
            // The server URI is built from IPAddress with an http scheme. The same URI is the key
            // for every connect and login check below.
            string address = "http://" + IPAddress;

            Uri uri = new UriBuilder(address).Uri;
            Credentials credentials = GetCredentials();

            Logfile.Debug("Logging into " + address + " using Windows credentials " + credentials.Username);

            if (!IsInitialized)
            {
                SDKEnvironment.Initialize();
                IsInitialized = true;
            }

            // The server is added only when it is not yet connected, so repeated calls reuse the
            // connection. The exceptions thrown below reach the caller of the public method.
            if (!SDKEnvironment.IsServerConnected(uri))
            {
                System.Net.NetworkCredential credential = new System.Net.NetworkCredential(credentials.Username, credentials.Password, credentials.Domain);

                // Connect to selected server.
                SDKEnvironment.AddServer(uri, credential);

                if (!SDKEnvironment.IsServerConnected(uri))
                {
                    throw new Exception("Could not connect to " + address + " using your current credentials");
                }
            }

            if (!SDKEnvironment.IsLoggedIn(uri))
            {
                // Login to selected server.
                SDKEnvironment.Login(uri, true);

                if (!SDKEnvironment.IsLoggedIn(uri))
                {
                    // The refused credentials are dropped, so that other servers connect afresh.
                    Logout();
                    throw new Exception("Could not connect to " + address + " using your current credentials");
                }
            }
        }

        /// <summary>
        /// Logs out of the SDK environment and removes every server from it, not only this
        /// instance's.
        /// </summary>
        private void Logout()
        {
            SDKEnvironment.Logout();
            SDKEnvironment.RemoveAllServers();
        }

        private void StartRecordingElapsed(object o)
        {
            // The thread start argument is an object, so anything other than a
            // DurationElapsedContract ends the thread without a stop.
            if (!(o is DurationElapsedContract m))
            {
                Logfile.DebugFormat("DurationElapsedContract is null");
                return;
            }

            try
            {
                Logfile.DebugFormat("Waiting for StopRecord duration of {0} seconds to elapse for Camera {1}", m.DurationSeconds, m.Id);
                // WaitOne returns false when the timeout passes and true when StartRecording or
                // StopRecording sets the event. Only an unsignaled timeout sends the stop.
                if (!m.Stop.WaitOne(m.DurationSeconds * 1000))
                {
                    // The call goes through StopRecording, which logs in again and finds this
                    // camera's own DurationThreads entry, the thread now running here, which it
                    // does not Join, so the stop is sent at once.
                    StopRecording(new CamerasFormData { CameraFqids = new List<string> { m.Id } }, string.Empty);
                }
                else
                {
                    Logfile.DebugFormat("RecordingElapsed thread told to stop for Camera {0}", m.Id);
                }
            }
            catch (Exception ex)
            {
                // An unhandled exception on this thread would end the process. Here a failed login
                // or message in the timed stop is only logged.
                Logfile.Error("Timed StopRecording failed for Camera " + m.Id, ex);
            }
        }

        public List<NameValuePair> GetCameraNames()
        {
            var retval = new List<NameValuePair>();

            Login();

            // The full configuration tree is walked again on every call, and the cache is cleared
            // and rebuilt from the result.
            // A camera that stands in several folders is listed once.
            var items = RemoveDuplicates(FindAllCameras(Configuration.Instance.GetItems()));
            Cameras.Clear();

            foreach (var i in items)
            {
                Cameras.Add(i.FQID);

                // The ObjectId string returned here is the id callers pass back. FQIDFromCameraId
                // matches it against the same ToString form.
                retval.Add(new NameValuePair(i.Name, i.FQID.ObjectId.ToString()));
            }

            return retval;
        }

        public List<NameValuePair> GetUserDefinedEvents()
        {
            var retval = new List<NameValuePair>();

            Login();

            // Events are not de-duplicated, so one in several folders appears more than once.
            // Lookups take the first match, so the duplicate does not change which FQID is used.
            var items = FindAllUserDefinedEvents(Configuration.Instance.GetItems());
            Triggers.Clear();

            foreach (var i in items)
            {
                Triggers.Add(i.FQID);

                retval.Add(new NameValuePair(i.Name, i.FQID.ObjectId.ToString()));
            }

            return retval;
        }

        private List<Item> FindAllCameras(List<Item> items)
        {
            var retval = new List<Item>();

            foreach (var item in items)
            {
                // A folder item is descended into, whatever its Kind, and is never returned
                // itself.
                if (item.FQID.FolderType != FolderType.No)
                {
                    retval.AddRange(FindAllCameras(item.GetChildren()));
                    continue;
                }

                if (item.FQID.Kind != Kind.Camera)
                    continue;

                // This check sees only this call's list. GetCameraNames still passes the result
                // through RemoveDuplicates, which keys on ObjectId.
                if (retval.Contains(item))
                    continue;

                retval.Add(item);
            }

            return retval;
        }

        private List<Item> FindAllUserDefinedEvents(List<Item> items)
        {
            var retval = new List<Item>();

            foreach (var item in items)
            {
                if (item.FQID.FolderType != FolderType.No)
                {
                    retval.AddRange(FindAllUserDefinedEvents(item.GetChildren()));
                    continue;
                }

                if (item.FQID.Kind != Kind.TriggerEvent)
                    continue;

                retval.Add(item);
            }

            return retval;
        }

        private List<Item> RemoveDuplicates(List<Item> list)
        {
            var tbl = new Hashtable();
            var final = new List<Item>();

            foreach (var o in list)
            {
                // A Hashtable lookup of a missing key gives null, so the first Item with each
                // ObjectId is kept and list order is preserved. For example, ids A, B, A give A,
                // B.
                if (tbl[o.FQID.ObjectId] == null)
                {
                    tbl[o.FQID.ObjectId] = "AlreadyAdded";
                    final.Add(o);
                }
            }

            return final;
        }

        private FQID FQIDFromCameraId(string id)
        {
            // An empty cache triggers a full login and tree walk. With no cameras on the server,
            // this repeats on every lookup.
            if (Cameras.Count == 0)
                GetCameraNames();

            FQID fqid = null;

            try
            {
                // First throws when nothing matches, and the catch turns that into the null that
                // callers report as a missing FQID.
                fqid = Cameras.First(t => t.ObjectId.ToString() == id);
            }
            catch
            {
                // fqid will remain null
            }

            return fqid;
        }

        private FQID FQIDFromTriggerId(string id)
        {
            // Same lazy load and null-on-miss lookup as FQIDFromCameraId, over the user-defined
            // event cache.
            if (Triggers.Count == 0)
                GetUserDefinedEvents();

            FQID fqid = null;

            try
            {
                fqid = Triggers.First(t => t.ObjectId.ToString() == id);
            }
            catch
            {
                // fqid will remain null
            }

            return fqid;
        }
    }
}
