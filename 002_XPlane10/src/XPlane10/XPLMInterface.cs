/*
 * Bridges the X-Plane plugin API to the connector's ServiceWorker through static entry points that
 * the host calls: start, enable, disable, stop, a message handler, a menu handler and a flight
 * loop. Enable builds the worker, registers the custom datarefs, the commands and the plugin menu,
 * and registers the flight loop inactive. Loading a user aircraft then schedules the loop, which
 * moves PluginFlightStatus from NotLoaded through WaitingForInit to Running; it waits out pauses
 * and a 30 s settling period before starting the worker. Once running, the loop drains m_CmdQueue
 * each frame, so commands that ExecuteCommand queues from other threads run inside the simulator's
 * callback. Preferences, paths and the version string are read from the host on first use and
 * cached in static fields.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using NetworkingDataContracts.GamePlugin;
using NLog;
using IXROREN.neXt.Base;
using IXROREN.neXt.Data.DataContracts;
using XPlane10.Datarefs;


namespace XPlane10
{
    public class XPLMInterface
    {
        /// <summary>
        /// Created in XPluginEnable; the message handler, the menu and the registered commands all
        /// reach the worker through this field.
        /// </summary>
        private static ServiceWorker m_ServiceWorker;
        /// <summary>
        /// These delegates are handed to native code, so they are kept in static fields to stay
        /// referenced for as long as the host may call them.
        /// </summary>
        private static NativeMethods.XPLMMenuHandlerCallback myMenuCallback;
        private static NativeMethods.XPLMFlightLoopCallback myFlightLoop;
        private static Logger logger = LogManager.GetLogger("XPLMInterface");
        /// <summary>
        /// -1 until the menu is created. XPluginEnable checks PluginMenuID so the menu is built
        /// only once, even across disable and enable.
        /// </summary>
        private static int PluginSubMenuID = -1;
        private static long PluginMenuID = -1;
        /// <summary>
        /// Holds the dataref handle for sim/time/paused, not the paused value; -1 means it has not
        /// been looked up yet.
        /// </summary>
        private static long SimPauseStatus = -1;
        /// <summary>
        /// Set only as a side effect of GetXPlaneVersion, which runs the first time XPlaneVersion
        /// is read.
        /// </summary>
        private static bool IsXPlane12 = false;

        /// <summary>
        /// NotLoaded means the aircraft init has not run, WaitingForInit means the 30 s settling
        /// wait is under way, and Running means the worker is started and queued commands are
        /// executed.
        /// </summary>
        private static PluginFlightStatus PluginFlightStatus = PluginFlightStatus.NotLoaded;  
        /// <summary>
        /// Empty until the first user aircraft load; XPluginEnable treats a non-empty name as
        /// "enabled again with an aircraft already loaded".
        /// </summary>
        private static string CurrentAircraftName = string.Empty;

        public static string SystemPath
        {
            get
            {
                return _SystemPath ?? (_SystemPath = InitSystemPath());
            }
        }

        public static string PrefsPath
        {
            get
            {
                return _PrefsPath ?? (_PrefsPath = InitPrefsPath());
            }
        }

        /// <summary>
        /// Lives in the directory of the host's prefs file; a sibling with ".disable" appended
        /// makes XPluginEnable and XPluginDisable skip all their setup and teardown.
        /// </summary>
        private static string PreferencesFile
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(PrefsPath), "SPADneXtConnector.sdm");                
            }
        }

        /// <summary>
        /// Read once, on first use. Later changes, such as the shout-out toggle, stay in memory
        /// until SavePreferences writes them.
        /// </summary>
        public static ServiceWorkerPrefs Preferences
        {
            get
            {
                return _Preferences ?? (_Preferences = ReadPreferences ());
            }
        }

        private static ServiceWorkerPrefs ReadPreferences()
        {
            if (File.Exists(PreferencesFile))
            {
                var p = DataLoader.ReadFromFile<ServiceWorkerPrefs>(PreferencesFile);
                if (p != null && p.ServerHost=="172.0.0.1")
                    p.ServerHost = "127.0.0.1";
                return p ?? new ServiceWorkerPrefs();
            }
            else
            {
                return new ServiceWorkerPrefs();
            }   
        }
   

        /// <summary>
        /// Called when the host announces that it will write its own preferences.
        /// </summary>
        public static void SavePreferences()
        {
            DataLoader.SaveToFile<ServiceWorkerPrefs>(PreferencesFile, Preferences);
        }

        public static string XPlaneVersion
        {
            get
            {
                return _XPlaneVersion ?? (_XPlaneVersion = GetXPlaneVersion());
            }
        }

        /// <summary>
        /// The first value from the host is divided by 1000: 11550 gives "11.55", and 12000 gives
        /// 12.0, which sets IsXPlane12. The invariant culture keeps a dot as the separator.
        /// </summary>
        private static string GetXPlaneVersion()
        {
            int num1;
            int num2;
            int num3;
            NativeMethods.XPLMGetVersions(out num1, out num2, out num3);
            logger.Info($"X-Plane {num1} XPLM {num2} Host {num3}");
            double r = num1 / 1000.0;
            IsXPlane12 = (r >= 12);
            return string.Format(CultureInfo.InvariantCulture, "{0:0.00}", r);
        }

        /// <summary>
        /// Returning 1 tells the host the plugin started and 0 that it failed. The log-level steps
        /// are wrapped in their own try blocks, so a bad preference value cannot fail the start.
        /// </summary>
        public static int XPluginStart([In] IntPtr outName, [In] IntPtr outSig, [In] IntPtr outDesc)
        {          
            try
            {            
                logger = LogManager.GetLogger("XPLMInterface");
                NativeMethods.SetString(outName, "IXROREN.neXt X-Plane Connector");
                NativeMethods.SetString(outSig, "IXROREN.neXt.XPLane10.Connecter");
                NativeMethods.SetString(outDesc, "Connects X-Plane to IXROREN.neXt (https://www.connector-vendor.example/)");
                try {
                    var x = Preferences.LogLevel;
                    LogLevel lvl = LogLevel.Info;
                    // Parsing ignores case; a value that does not parse leaves the logger's level
                    // unchanged.
                    if (Enum.TryParse<LogLevel>(x, true, out lvl))
                    {
                        logger.SetLogLevel(lvl);
                    }
                 }catch{ }

                InitSystemPath();
                logger.Info($"XPluginStart SystemPath={SystemPath} PluginVersion {Assembly.GetExecutingAssembly().GetName().Version}");

                try
                {
                    LogLevel ll = LogLevel.Info;
                    if (Enum.TryParse<LogLevel>(Preferences.LogLevel, true, out ll))
                    {
                        // After this class's own logger, the level is also applied to the shared
                        // Logger.LogLevel.
                        NLog.Logger.LogLevel = ll;
                    }
                }
                catch { }
         
                return 1;
            }
            catch (Exception ex)
            {
                logger.Error("XPluginStart failed: " + ex.Message);
                return 0;
            }
              
        }

        private static string InitSystemPath()
        {
            // The host fills this fixed 1024-byte buffer, and ToAnsiString converts it to a
            // string.
            byte[] num = new byte[1024];
            NativeMethods.XPLMGetSystemPath(num);
            return num.ToAnsiString();
        }

        private static string InitPrefsPath()
        {
            byte[] outPrefsPath = new byte[1024];
            NativeMethods.XPLMGetPrefsPath(outPrefsPath);
            return outPrefsPath.ToAnsiString();
        }

        /// <summary>
        /// Looks up the handle on first use. If the dataref cannot be found, the sim counts as
        /// paused, which keeps the flight loop deferring the init.
        /// </summary>
        private static bool IsSimPaused()
        {
            if (SimPauseStatus == -1)
                SimPauseStatus = NativeMethods.XPLMFindDataRef("sim/time/paused");
            if (SimPauseStatus == -1)
                return true;
            return NativeMethods.XPLMGetDatai(SimPauseStatus) == 1;
        }
        public static void MyEnumerator([In] IntPtr device, [In] IntPtr target)
        {
            XPLMInterface.logger.Info("MyEnumerator");
            // PtrToStringAnsi gives null for a zero pointer, so an empty string is logged instead.
            logger.Info(Marshal.PtrToStringAnsi(device) ?? "");
        }


        /// <summary>
        /// Only logs; all teardown happens in XPluginDisable.
        /// </summary>
        public static void XPluginStop()
        {
            try
            {
                logger.Info("XPluginStop");
            }
            catch (Exception ex)
            {
                logger.Error("XPluginStop failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 1 for success and 0 for failure. When the ".disable" file exists, it reports
        /// success without creating the worker, so nothing is registered.
        /// </summary>
        public static int XPluginEnable()
        {
            logger.Info("XPluginEnable");
            
            if (File.Exists(PreferencesFile + ".disable"))
                return 1;
            try
            {
                m_ServiceWorker = new ServiceWorker();
                myFlightLoop = FlightLoopCallback;
                // The menu keeps the delegate it was created with, so that one stays referenced.
                myMenuCallback = myMenuCallback ?? MenuHandlerCallback;

                DataRefCallbacks.RegisterDataRef(new DataRefs.Ixroren_Has_Plugin("ixroren/settings/plugin"));
                DataRefCallbacks.RegisterDataRef(new DataRefs.Units_of_Measure("ixroren/settings/units_of_measure"));
                DataRefCallbacks.RegisterDataRef(new DataRefs.right_main_level("ixroren/aircraft/fuel/right_main_level"));
                DataRefCallbacks.RegisterDataRef(new DataRefs.left_main_level("ixroren/aircraft/fuel/left_main_level"));
                DataRefCallbacks.RegisterDataRef(new DataRefs.fuel_level("ixroren/aircraft/fuel/level"));
                DataRefCallbacks.RegisterDataRef(new DataRefs.GENERAL_ENG_PCT_MAX_RPM("ixroren/aircraft/engine/general_eng_pct_max_rpm"));
                DataRefCallbacks.RegisterDataRef(new DataRefs.GENERAL_ENG_MAX_REACHED_RPM("ixroren/aircraft/engine/general_eng_max_reached_rpm"));
                DataRefCallbacks.RegisterDataRef(new DataRefs.Suction_Pressure("ixroren/aircraft/suction_pressure"));
                // The two registered commands set the flap request dataref to 1 (full down) or 0
                // (full up) through the worker.
                DataRefCallbacks.RegisterCommand("ixroren/flight_controls/flaps_full_down", "Sets flap handle to full extension position", () =>
                {
                    m_ServiceWorker.SetValue("sim/flightmodel/controls/flaprqst", 1);
                });
                DataRefCallbacks.RegisterCommand("ixroren/flight_controls/flaps_full_up", "Sets flap handle to full retract position", () =>
                {
                    m_ServiceWorker.SetValue("sim/flightmodel/controls/flaprqst", 0);
                });


                if (PluginMenuID == -1)
                {
                    long num1 = NativeMethods.XPLMFindPluginsMenu();                   
                    // The refcons 0 and 1 given to the menu items below come back as inItemRef in
                    // MenuHandlerCallback: 0 reloads datarefs and 1 toggles shout-outs.
                    PluginSubMenuID = NativeMethods.XPLMAppendMenuItem(num1, "IXROREN.neXt", 0, 1);
                    PluginMenuID = NativeMethods.XPLMCreateMenu("IXROREN.neXt", num1, PluginSubMenuID, myMenuCallback, 0L);                    
                    int menuItem = NativeMethods.XPLMAppendMenuItem(PluginMenuID, "Reload DataRefs", 0, 1);
                    NativeMethods.XPLMEnableMenuItem(PluginMenuID, menuItem, 1);
                    menuItem = NativeMethods.XPLMAppendMenuItem(PluginMenuID, "Toggle Shoutouts", 1, 1);
                    NativeMethods.XPLMEnableMenuItem(PluginMenuID, menuItem, 1);
                }
                // An interval of 0 registers the callback inactive. It is first scheduled on
                // PLANE_LOADED.
                NativeMethods.XPLMRegisterFlightLoopCallback(myFlightLoop, 0.0f, 0);
                // Enabled again with an aircraft loaded: no PLANE_LOADED follows, so its init
                // sequence starts here.
                if (CurrentAircraftName.Length > 0)
                {
                    PluginFlightStatus = PluginFlightStatus.NotLoaded;
                    XPluginReceiveMessage(0, XPLMMessageID.XPLM_MSG_PLANE_LOADED, IntPtr.Zero);
                }

                DataRefCallbacks.AnnounceDataRefs();

                // Looks up the pause dataref again now that the plugin is enabled.
                SimPauseStatus = NativeMethods.XPLMFindDataRef("sim/time/paused");                

                logger.Info("XPluginEnable exit");
                return 1;
            }
            catch (Exception ex)
            {
                logger.Error("XPluginEnable failed: " + ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Skipped under the same ".disable" file as XPluginEnable, so teardown mirrors setup. The
        /// flight loop is unregistered first, then commands, datarefs, the worker and all
        /// background workers, first with a soft stop and then a hard stop. The menu is left in
        /// place, matching the once-only guard in XPluginEnable.
        /// </summary>
        public static void XPluginDisable()
        {
            try
            {
                logger.Info("XPluginDisable");
                if (File.Exists(PreferencesFile + ".disable"))
                    return;
                NativeMethods.XPLMUnregisterFlightLoopCallback(myFlightLoop, 0L);
                
                DataRefCallbacks.UnregisterCommands();
                DataRefCallbacks.UnregisterDataRefs();
                m_ServiceWorker.Shutdown();

                IXRORENBackgroundWorker.SoftStopAll();
                IXRORENBackgroundWorker.StopAll();
            }
            catch (Exception ex)
            {
                logger.Error("XPluginDisable failed: " + ex.Message);
            }
        }

        public static void XPluginReceiveMessage(int inFrom, XPLMMessageID inMessage, IntPtr inParam)
        {
            try
            {
                switch (inMessage)
                {
                    case XPLMMessageID.XPLM_MSG_PLANE_LOADED:
                        // A parameter of 0 is the user's aircraft; loads of other aircraft are
                        // ignored.
                        if (inParam.ToInt32() == 0)
                        {

                            var modelPath = new byte[1024];
                            var moPath = new byte[1024];
                            NativeMethods.XPLMGetNthAircraftModel(0, modelPath, moPath);
                            logger.Info("UserAircraft loaded " + modelPath.ToAnsiString() + " in " + moPath.ToAnsiString());

                            // The built-in command list is loaded first, then the plugin's own
                            // list from its Resources folder.
                            DatarefReader.LoadCommandRefs(Path.Combine(SystemPath, "Resources/Plugins/Commands.txt"), m_ServiceWorker, true);
                            DatarefReader.LoadCommandRefs(Path.Combine(SystemPath, "Resources/Plugins/IXROREN.neXt/Commands.txt"), m_ServiceWorker, true);
                            logger.Info("Loaded default DataRefs");

                            // The model's file name is the fallback name; a readable .acf file
                            // supplies its name instead.
                            var publicname = Path.GetFileNameWithoutExtension(modelPath.ToAnsiString());
                            var x  = DatarefReader.ReadAircraftAcf(moPath.ToAnsiString());
                            if (x != null)
                                publicname = x.Name;
                            logger.Info("Public name is " + publicname);
                            CurrentAircraftName = publicname;

                            // When a worker is already past NotLoaded and the sim is running, this
                            // is an aircraft change and the worker is told at once. Otherwise the
                            // init sequence restarts: the status returns to NotLoaded and the
                            // flight loop is scheduled 5 s from now (the 1 makes the interval
                            // relative to now). Example of a first load: the loop runs after 5 s,
                            // switches to WaitingForInit and asks for 30 s, then starts the worker
                            // and sets Running.
                            if (PluginFlightStatus!= PluginFlightStatus.NotLoaded && !IsSimPaused())
                            {
                                m_ServiceWorker?.Start();
                                m_ServiceWorker?.AircraftChanged(CurrentAircraftName, false);
                            }
                            else
                            {
                                PluginFlightStatus = PluginFlightStatus.NotLoaded;
                                logger.Info("delaying init, waiting for sim to unpause");
                                NativeMethods.XPLMSetFlightLoopCallbackInterval(myFlightLoop, (float)5, 1, 0L);
                            }
                           
                        }
                        break;
                    case XPLMMessageID.XPLM_MSG_PLANE_CRASHED:
                        break;
                    case XPLMMessageID.XPLM_MSG_AIRPORT_LOADED:
                        break;
                    case XPLMMessageID.XPLM_MSG_SCENERY_LOADED:
                        break;
                    case XPLMMessageID.XPLM_MSG_AIRPLANE_COUNT_CHANGED:
                        break;
                    case XPLMMessageID.XPLM_MSG_PLANE_UNLOADED:
                        break;
                    case XPLMMessageID.XPLM_MSG_WILL_WRITE_PREFS:
                        SavePreferences();
                        break;
                    case XPLMMessageID.XPLM_MSG_LIVERY_LOADED:
                        break;

                    case XPLMMessageID.XPLM_MSG_ADD_DATAREF:
                        // The parameter is a pointer to the ANSI name of the dataref or command
                        // that was added.
                        logger.Info("MSG AddDataref " + Marshal.PtrToStringAnsi(inParam));
                        m_ServiceWorker?.AddDataRef(Marshal.PtrToStringAnsi(inParam), false);
                        break;
                    case XPLMMessageID.XPLM_MSG_ADD_COMMANDREF:
                        logger.Info("MSG AddCommand " + Marshal.PtrToStringAnsi(inParam));
                        m_ServiceWorker?.AddCommandRef(Marshal.PtrToStringAnsi(inParam), "Plugin Command", false, true);
                        break;
                }
            }
            catch (Exception exc)
            {
                logger.Error($"XPluginReceiveMessage {exc}");
            }

        }

        /// <summary>
        /// A toggle changes only the in-memory preferences; it is saved on the next preferences
        /// write.
        /// </summary>
        public static void MenuHandlerCallback(long inMenuRef, long inItemRef)
        {
            if (inItemRef != 0L)
            {
                if (inItemRef == 1L)
                {
                    Preferences.NoShoutout = !Preferences.NoShoutout;            
                    return;
                }
            }
            else
            {
                m_ServiceWorker?.ReloadDatarefs();
            }
        }

        private static ServiceWorkerPrefs _Preferences;

        private static string _SystemPath;

        private static string _PrefsPath;

        private static string _XPlaneVersion;

        public static  NativeMethods.ValueChangedCallback myValueChange;

        /// <summary>
        /// Concurrent because ExecuteCommand may be called from other threads while the flight loop
        /// drains it.
        /// </summary>
        private static ConcurrentQueue<EnqueuedCommand> m_CmdQueue = new ConcurrentQueue<EnqueuedCommand>();

        /// <summary>
        /// The return value is the number of seconds until the host calls again, and -1 means the
        /// next frame.
        /// </summary>
        public static float FlightLoopCallback(float inElapsedSinceLastCall,
            float inElapsedTimeSinceLastFlightLoop,
            int inCounter,
            long inRefcon)
        {
            try
            {
                logger.LogMessages();
                logger.Debug(()=>$"FlightLoopCallback {inElapsedSinceLastCall} {inElapsedTimeSinceLastFlightLoop} {inCounter} Paused {IsSimPaused()}");
     

            // Until Running, every call returns early, so queued commands wait until the worker
            // has started.
            if (PluginFlightStatus != PluginFlightStatus.Running)
            {
                    if (IsSimPaused())
                    {
                        logger.Info("Sim loading/paused .. defer 5s");
                        return 5.0f;
                    }

                    // The first call that is not paused only starts the 30 s wait for aircraft
                    // plugins to finish their own setup.
                    if (PluginFlightStatus == PluginFlightStatus.NotLoaded)
                    {
                        PluginFlightStatus = PluginFlightStatus.WaitingForInit;
                        logger.Info("FlightLoop started. Deferring 30s for aircraft plugin inits");
                        return 30.0f;                     
                    }

                    logger.Info($"All loaded. Initiating connection {inElapsedSinceLastCall} {inElapsedTimeSinceLastFlightLoop} {inCounter}");

                  
                        m_ServiceWorker.SetCurrentAircraft(CurrentAircraftName);

                        m_ServiceWorker.Start();

                    PluginFlightStatus = PluginFlightStatus.Running;
                    // Commands queued during init run 10 s later, the others in the next frame.
                    if (m_CmdQueue.Count>0)
                        return 10.0f; 
                    return -1.0f;


                }

                // A command ref of 0 means "not resolved yet". It is looked up by name here, and a
                // command that cannot be found is logged and dropped.
                EnqueuedCommand cmd = null;
                while (m_CmdQueue.TryDequeue(out cmd))
                {
                    logger.Info($"Dequeue Command {cmd}");
                    if (cmd.cmdRef == 0)
                    {
                        cmd.cmdRef = NativeMethods.XPLMFindCommand(cmd.cmdName);
                    }
                    if (cmd.cmdRef == 0)
                    {
                        logger.Warn($"Execute Command {cmd} : Command not found!");
                    }
                    else
                    {
                        // FireAndForget runs the command once, while StartCommand and EndCommand
                        // begin and end a held command.
                        switch (cmd.cmdType)
                        {
                            case XCommandType.FireAndForget:
                                NativeMethods.XPLMCommandOnce(cmd.cmdRef);
                                break;
                            case XCommandType.StartCommand:
                                NativeMethods.XPLMCommandBegin(cmd.cmdRef);
                                break;
                            case XCommandType.EndCommand:
                                NativeMethods.XPLMCommandEnd(cmd.cmdRef);
                                break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error("FlightLoopCallback " + exc.Message);
            }

            // -1 calls it again in the next frame, so commands queued from any thread run on the
            // simulator's main thread.
            return -1;
    }

        /// <summary>
        /// Only enqueues the command by name. It runs on a later flight-loop call, and only once
        /// PluginFlightStatus is Running.
        /// </summary>
        internal static void ExecuteCommand(string cmdRef, XCommandType cmdType)
        {
            try
            {
                // q the command. the flight loop, called every frame, executes all q'd commands
                m_CmdQueue.Enqueue(new EnqueuedCommand()
                {
                    cmdName = cmdRef,
                    cmdRef = 0,
                    cmdType = cmdType
                });
            }
            catch (Exception exc)
            {
                logger.Error("ExecuteCommand " + exc.Message);
            }
        }

    }


}
