/*
 * Keeps registries of X-Plane datarefs and commands by name under one lock and bridges them to
 * IXROREN.neXt. Start builds the connection proxy, an event queue and a background worker
 * scheduled at a 100 ms interval; the worker's start loads the dataref lists. Each pass then
 * applies remotely set values, tries to reconnect at most every 2 seconds, sends the full setup
 * after each new connection, and sends the monitored values that changed. Events from IXROREN.neXt
 * enter through Schedule, wait in the queue and are dispatched by HandleEvent. An aircraft change
 * drops the disposable entries.
 */
using System;
using System.Collections.Generic;
using System.EnumerableExtensions;
using System.IO;
using System.Linq;
using System.Threading;
using IXROREN.neXt.Base;
using IXROREN.neXt.Globals;
using IXROREN.neXt.Interfaces.Base;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;
using NLog;
using XPlane;
using XPlane10.Datarefs;

namespace XPlane10
{
    /// <summary>
    /// Keeps X-Plane's datarefs and commands by name, applies values set remotely and joins the
    /// plugin to IXROREN.neXt: its worker keeps the connection and sends monitored values, its queue
    /// handles the events IXROREN.neXt sends.
    /// </summary>
    public class ServiceWorker : ISPADBackgroundWorker, IServiceProxy
    {
        private static Logger logger = new Logger("ServiceWorker");
        /// <summary>
        /// Guards both dictionaries, which the worker pass and the event handler read while entries
        /// may be added or removed.
        /// </summary>
        private readonly SmartLock LockObject = new SmartLock("ServiceWorker");
        /// <summary>
        /// Names match regardless of case; array children are stored here as well, under their own
        /// names.
        /// </summary>
        private readonly Dictionary<string, XDataRef> DataRefs = new Dictionary<string, XDataRef>(StringComparer.InvariantCultureIgnoreCase);
        private readonly Dictionary<string, XCommandRefModel> CommandRefs = new Dictionary<string, XCommandRefModel>(StringComparer.InvariantCultureIgnoreCase);
        private IXRORENBackgroundWorker m_Worker;
        private IXRORENServiceProxy m_Proxy;
        private ManagedQueue<NetworkEvent, ServiceWorker> m_EventQueue;
        private string CurrentAircraft = string.Empty;
        /// <summary>
        /// False while some names from the plugin's own list are still unknown to X-Plane; the
        /// worker retries them every tenth pass.
        /// </summary>
        private bool AllDeferredFound = true;
        /// <summary>
        /// Marks that the setup was sent on the current connection; it is cleared on connection
        /// loss or a send error, so the next connect sends the setup again.
        /// </summary>
        private bool WasConnected = false;
        /// <summary>
        /// Earliest time of the next reconnect attempt.
        /// </summary>
        private DateTime NextConnect = DateTime.MinValue;
        /// <summary>
        /// Counts worker passes and is also handed to Update.
        /// </summary>
        private int Counter = 0;

        #region Datarefs and commands
        /// <summary>
        /// An array's children are kept by their own names ("name:i") too. An existing name is kept
        /// unless overwrite is set.
        /// </summary>
        internal void AddDataRef(XDataRef dataRef, bool overwrite)
        {
            LockObject.Lock(() =>
            {
                // With overwrite unset, an existing name keeps its entry, and its children are not
                // re-added either.
                if (!overwrite && DataRefs.ContainsKey(dataRef.Name)) return;
                DataRefs[dataRef.Name] = dataRef;
                dataRef.Childs.ForEach(c => DataRefs[c.Name] = c);
            });
        }

        public void AddDataRef(string name, bool overwrite)
        {
            long refId = NativeMethods.XPLMFindDataRef(name);
            // A zero handle means X-Plane does not know the name, so nothing is registered.
            if (refId == 0)
            {
                logger.Warn("Dataref '" + name + "' was not found by x-plane! Ignored!");
                return;
            }
            var dref = new XDataRef
            {
                Name = name,
                RefId = refId,
                AllDataTypes = NativeMethods.XPLMGetDataRefTypes(refId),
                ReadOnly = (NativeMethods.XPLMCanWriteDataRef(refId) == 0),
            };
            dref.UpdateDataType();
            AddDataRef(dref, overwrite);
        }

        public void AddCommandRef(string name, string description, bool isPersistent, bool overwrite)
        {
            LockObject.Lock(() =>
            {
                if (!overwrite && CommandRefs.ContainsKey(name)) return;
                // Commands not marked persistent are disposable and are dropped on the next
                // aircraft change.
                CommandRefs[name] = new XCommandRefModel { CommandName = name, CommandDescription = description, Disposable = !isPersistent };
            });
        }

        internal XDataRef FindDataRef(string name)
        {
            // An unknown name gives null rather than an exception.
            return LockObject.Lock(() => DataRefs.TryGetValue(name, out var d) ? d : null);
        }

        private List<XDataRef> AllDataRefs()
        {
            // The values are copied under the lock, so callers can iterate the copy while entries
            // change.
            return LockObject.Lock(() => DataRefs.Values.ToList());
        }

        /// <summary>
        /// The datarefs without the array children.
        /// </summary>
        private List<XDataRef> RootDataRefs()
        {
            // A root is its own parent; children point at their array.
            return AllDataRefs().Where(d => d.Parent == d).ToList();
        }

        private List<XCommandRefModel> AllCommandRefs()
        {
            return LockObject.Lock(() => CommandRefs.Values.ToList());
        }

        /// <summary>
        /// X-Plane's list and the plugin's own, whose names may be deferred until X-Plane knows them.
        /// </summary>
        public void ReloadDatarefs()
        {
            // This first list's result is ignored; only the plugin's own list decides whether
            // deferred names are retried.
            DatarefReader.LoadDatarefs(Path.Combine(XPLMInterface.SystemPath, "Resources/Plugins/DataRefs.txt"), this);
            AllDeferredFound = DatarefReader.LoadDatarefs(Path.Combine(XPLMInterface.SystemPath, "Resources/Plugins/IXROREN.neXt/DataRefs.txt"), this, false, true);
        }

        /// <summary>
        /// The worker applies the value on its next pass.
        /// </summary>
        public void SetValue(string name, double value)
        {
            var dref = FindDataRef(name);
            if (dref == null)
                logger.Warn($"SetValue: Dataref '{name}' unknown");
            else
                dref.PushRemoteValue(value);
        }
        #endregion

        #region Aircraft
        public void SetCurrentAircraft(string aircraftName)
        {
            // Only records the name; no entries are dropped and IXROREN.neXt is not told.
            CurrentAircraft = aircraftName;
        }

        /// <summary>
        /// On a change of the aircraft (or when forced) the disposable datarefs and commands are
        /// dropped and IXROREN.neXt is told.
        /// </summary>
        public void AircraftChanged(string aircraftName, bool force)
        {
            // The comparison is case-sensitive; force goes on even for the same aircraft.
            if (!force && aircraftName == CurrentAircraft) return;
            logger.Info($"Aircraft changed from '{CurrentAircraft}' to '{aircraftName}'");
            CurrentAircraft = aircraftName;
            LockObject.Lock(() =>
            {
                // The keys are collected into a list first, because a dictionary cannot be changed
                // while it is being enumerated.
                DataRefs.Where(kv => kv.Value.IsDisposable).Select(kv => kv.Key).ToList().ForEach(k => DataRefs.Remove(k));
                CommandRefs.Where(kv => kv.Value.Disposable).Select(kv => kv.Key).ToList().ForEach(k => CommandRefs.Remove(k));
            });
            // Null-conditional calls let this run before Start has created the proxy.
            m_Proxy?.RemoveDisposableDataRefs();
            m_Proxy?.AircraftChanged(CurrentAircraftEntry());
        }

        private XAircraftEntry CurrentAircraftEntry()
        {
            return new XAircraftEntry { Name = CurrentAircraft, Simulation = XSimulationType.XPLANE };
        }
        #endregion

        #region Start and Shutdown
        /// <summary>
        /// Creates the connection to IXROREN.neXt and starts the worker, once.
        /// </summary>
        public void Start()
        {
            // A second call does nothing, so the proxy, queue and worker are created only once.
            if (m_Worker != null) return;
            var prefs = XPLMInterface.Preferences;
            // A local connection needs only the names; otherwise the host and port come from the
            // preferences.
            m_Proxy = prefs.LocalConnection
                ? new IXRORENServiceProxy(this, "XPLANE", "IXROREN.neXt")
                : new IXRORENServiceProxy(this, "XPLANE", "IXROREN.neXt", prefs.ServerHost, prefs.ServerPort);
            // Losing the connection clears WasConnected, so the next pass sends the setup again.
            m_Proxy.ConnectionLost += (sender, e) => WasConnected = false;
            m_EventQueue = new ManagedQueue<NetworkEvent, ServiceWorker>("RemoteEvents", this, HandleEvent);
            m_Worker = new IXRORENBackgroundWorker("ServiceWorker", this);
            m_Worker.SetIntervall(TimeSpan.FromMilliseconds(100));
            m_Worker.SetScheduleOnTimeout(true);
            m_Worker.Start();
        }

        public void Shutdown()
        {
            m_Proxy?.Disconnect();
            m_EventQueue?.Stop();
            m_Worker?.Stop();
        }
        #endregion

        #region Worker
        public void BackgroundProcessingStart(ISPADBackgroundThread workerThread, object argument)
        {
            ReloadDatarefs();
        }

        public void BackgroundProcessingDoWork(ISPADBackgroundThread workerThread, object argument)
        {
            Counter++;
            // Deferred names are looked up again every tenth pass (passes 10, 20, 30 and so on)
            // until all are found.
            if (!AllDeferredFound && Counter % 10 == 0)
                AllDeferredFound = DatarefReader.LoadDeferredDataRefs(this);

            var all = AllDataRefs();
            // Remote values are written even while disconnected, since this runs before the
            // connection check.
            all.Where(d => d.NeedSetValue).ForEach(d => d.RemoteSetValue());

            try
            {
                bool connected = m_Proxy.IsConnected;
                // NextConnect moves forward before the attempt, so a slow or failing check is not
                // retried until 2 seconds have passed.
                if (!connected && DateTime.Now >= NextConnect)
                {
                    NextConnect = DateTime.Now.AddSeconds(2);
                    connected = m_Proxy.CheckConnection();
                }
                // The setup goes out once per connection: first the root datarefs and all
                // commands, then the current aircraft.
                if (connected && !WasConnected)
                {
                    WasConnected = true;
                    m_Proxy.SendSetup(new XSetupRecord
                    {
                        Datarefs = RootDataRefs().Cast<XDataRefModel>().ToList(),
                        Commands = AllCommandRefs()
                    });
                    m_Proxy.AircraftChanged(CurrentAircraftEntry());
                }
                // Without a connection, the pass ends after applying values.
                if (!connected) return;

                SendMonitored(all, false);
            }
            catch (Exception ex)
            {
                // A connection lost while sending: the setup is sent again after the next connect.
                logger.Error("ServiceWorker: " + ex.Message);
                WasConnected = false;
            }
        }

        /// <summary>
        /// Reads every monitored dataref (an array as its parent) and sends what changed, or all
        /// of them when forced.
        /// </summary>
        private void SendMonitored(List<XDataRef> all, bool force)
        {
            // Only roots are read here; their children are sent through SendUpdate.
            foreach (var dref in all.Where(d => d.Parent == d && d.IsMonitored))
            {
                dref.Update(Counter, force);
                SendUpdate(dref);
            }
        }

        /// <summary>
        /// Sends a changed value; an array's monitored children one by one.
        /// </summary>
        private void SendUpdate(XDataRef dref)
        {
            // An array is never sent itself; each monitored child goes out as its own update.
            if (dref.NumberOfChilds > 0)
            {
                dref.Childs.Where(c => c.IsMonitored).ForEach(SendUpdate);
                return;
            }
            // The dirty mark is cleared only when UpdateData reports success, so a failed send is
            // retried on a later pass.
            if (dref.IsDirty && m_Proxy.UpdateData(dref.GetUpdateEvent()))
                dref.ClearDirty();
        }

        public void BackgroundProcessingStop(ISPADBackgroundThread workerThread, object argument)
        {
        }

        public void BackgroundProcessingContinue(ISPADBackgroundThread workerThread, object argument)
        {
        }
        #endregion

        #region Remote events
        public void Schedule(NetworkEvent networkEvent)
        {
            // Before Start the queue is null and the event is dropped.
            m_EventQueue?.Push(networkEvent);
        }

        private int HandleEvent(ServiceWorker sender, NetworkEvent e)
        {
            logger.Info($"Remote {e.EventType}: {e}");
            XDataRef dref;
            switch (e.EventType)
            {
                case "XP.DISCOVER":
                    // Discovery sends each root dataref and each command one by one, then
                    // XP.ENDDISCOVER to mark the end.
                    RootDataRefs().ForEach(d => m_Proxy.AddDataRef(d));
                    AllCommandRefs().ForEach(c => m_Proxy.AddCommandRef(c));
                    m_Proxy.SendEvent("XP.ENDDISCOVER");
                    break;
                case "XP.ENDDISCOVER":
                    logger.Info("IXROREN.neXt ended the discovery");
                    break;
                case "GP.StartMonitoring":
                case "GP.StopMonitoring":
                    dref = FindDataRef(e.EventKey);
                    if (dref == null)
                    {
                        logger.Warn($"{e.EventType}: Dataref '{e.EventKey}' unknown");
                        break;
                    }
                    // Both event types share this branch, and the type decides the flag.
                    dref.IsMonitored = e.EventType == "GP.StartMonitoring";
                    if (dref.IsMonitored)
                    {
                        // Starting to monitor forces a read of the parent, so the current value is
                        // sent at once rather than on the next change.
                        dref.Parent.Update(Counter, true);
                        SendUpdate(dref);
                    }
                    break;
                case "GP.SetValue":
                    SetValue(e.EventKey, e.GetData<double>("VALUE"));
                    break;
                case "GP.ExecuteCommand":
                    // A missing or unknown trigger runs the command as FireAndForget; parsing
                    // ignores case.
                    XPLMInterface.ExecuteCommand(e.EventKey, Enum.TryParse<XCommandType>(e.EventTrigger, true, out var cmdType) ? cmdType : XCommandType.FireAndForget);
                    break;
                case "GP.ExecuteKeys":
                    PressKeys(e);
                    break;
                case "GP.ForceUpdate":
                    // Forced, so every monitored value is sent whether it changed or not.
                    SendMonitored(AllDataRefs(), true);
                    break;
                case "GP.GetAircrafts":
                    SendAircrafts();
                    break;
                case "GP.RequestAttention":
                    // The NoShoutout preference silences spoken requests.
                    if (!XPLMInterface.Preferences.NoShoutout)
                        NativeMethods.XPLMSpeakString(e.EventKey);
                    break;
                case "GP.Shutdown":
                    m_Proxy.Disconnect();
                    break;
                default:
                    logger.Warn($"Unhandled event {e.EventType}");
                    break;
            }
            // Always returns 0, whatever the event.
            return 0;
        }

        /// <summary>
        /// Bits for XPLMSimulateKeyPress: modifiers combine (shift with control gives 5), and DOWN
        /// or UP is added for each press.
        /// </summary>
        private const int KEY_SHIFT = 1, KEY_OPTION_ALT = 2, KEY_CONTROL = 4, KEY_DOWN = 8, KEY_UP = 16;

        /// <summary>
        /// Shift (16), control (17) and alt (18) become the flags of the other keys.
        /// </summary>
        private void PressKeys(NetworkKeyMacro macro)
        {
            if (macro.IsPause)
            {
                // A pause blocks the handling thread for Pause ms and presses nothing.
                Thread.Sleep(macro.Pause);
                return;
            }
            // For example, keys 17 and 65 give flags 4, so only 65 is pressed, with control held.
            int flags = (macro.Keys.Contains(16) ? KEY_SHIFT : 0) | (macro.Keys.Contains(17) ? KEY_CONTROL : 0) | (macro.Keys.Contains(18) ? KEY_OPTION_ALT : 0);
            var keys = macro.Keys.Where(k => k < 16 || k > 18).ToList();
            // Runs Repeat + 1 times: Repeat 0 presses once, and Repeat 2 presses three times.
            for (int i = 0; i <= macro.Repeat; i++)
            {
                keys.ForEach(k => NativeMethods.XPLMSimulateKeyPress(flags | KEY_DOWN, k));
                // All keys are held down together for Duration ms before any is released.
                Thread.Sleep(macro.Duration);
                keys.ForEach(k => NativeMethods.XPLMSimulateKeyPress(flags | KEY_UP, k));
            }
        }

        /// <summary>
        /// Every text .acf below the X-Plane folder's Aircraft/, with the datarefs and commands that
        /// the Lua scripts of its folder create.
        /// </summary>
        private void SendAircrafts()
        {
            var scanner = new DatarefScanner(XPLMInterface.SystemPath);
            foreach (var acf in DatarefScanner.GetDirectoryFiles(Path.Combine(XPLMInterface.SystemPath, "Aircraft"), "*.acf", SearchOption.AllDirectories))
            {
                var entry = scanner.ReadAircraftAcf(acf);
                // An .acf that ReadAircraftAcf returns null for is skipped.
                if (entry == null) continue;
                // A new scanner for each aircraft, so only that aircraft's folder is scanned into
                // it.
                var lua = new DatarefScanner(XPLMInterface.SystemPath);
                lua.ScanTree(entry.BaseDirectory);
                entry.Datarefs.AddRange(lua.DataRefs);
                entry.Commands.AddRange(lua.CommandRefs);
                // Each aircraft is sent as soon as it is read, not as one batch.
                m_Proxy.AddAircraft(entry);
            }
        }
        #endregion
    }
}
