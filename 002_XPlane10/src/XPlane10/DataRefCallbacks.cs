/*
 * Connects managed objects to the X-Plane plugin API. Each custom dataref is registered as an
 * accessor whose float and float-array read callbacks find an IDataRefValue through a numeric
 * reference constant. Custom commands share one handler, which finds an Action by command handle.
 * Registration also sends the names to XPLM_NO_PLUGIN_ID, which the SDK treats as every plugin.
 * The expected order is RegisterDataRef for each value, then AnnounceDataRefs, and on teardown
 * UnregisterDataRefs and UnregisterCommands, which pass the same callback delegates used at
 * registration.
 */
using NetworkingDataContracts.GamePlugin;
using NLog;
using IXROREN.neXt.Globals;
using System;
using System.Collections.Concurrent;
using System.EnumerableExtensions;
using System.Linq;
using System.Runtime.InteropServices;
using XPlane10.DataRefs;

namespace XPlane10
{
    public static class DataRefCallbacks
    {
        private static Logger logger = new Logger("DataRefCallbacks");

        /// <summary>
        /// Keyed by the reference constant that RegisterDataRef hands out (1, 2, 3 and so on),
        /// which X-Plane passes back to the read callbacks as inRefCon.
        /// </summary>
        static ConcurrentDictionary<long, IDataRefValue> DataRefData = new ConcurrentDictionary<long, IDataRefValue>();
        /// <summary>
        /// Keyed by the handle returned from XPLMCreateCommand, which X-Plane passes back to
        /// CommandCallback as inCommand.
        /// </summary>
        static ConcurrentDictionary<long, Action> CommandRefData = new ConcurrentDictionary<long, Action>();
        /// <summary>
        /// Keeping the delegates in static fields keeps them reachable, so the garbage collector
        /// does not free them while native code holds pointers to them.
        /// </summary>
        public static NativeMethods.Callbacks.XPLMGetDataf_f GetFloatValue_c = new NativeMethods.Callbacks.XPLMGetDataf_f(GetFloatValue);
        public static NativeMethods.Callbacks.XPLMGetDatavf_f GetFloatArrayValue_c = new NativeMethods.Callbacks.XPLMGetDatavf_f(GetFloatArrayValue);
        public static NativeMethods.Callbacks.XPLMCommandCallback_f CommandCallback_c = new NativeMethods.Callbacks.XPLMCommandCallback_f(CommandCallback);

        private static SmartLock LockObject = new SmartLock("IntDataRefs");
        /// <summary>
        /// Holds the last reference constant handed out. Because it starts at 0, the first
        /// registered dataref gets 1.
        /// </summary>
        private static long lastReference = 0;
        /// <summary>
        /// Acts only on the CommandEnd phase, so a press and release runs the action once, on
        /// release. It returns 1 whether or not an action is registered, and 0 when an exception is
        /// caught.
        /// </summary>
        public static int CommandCallback(long inCommand, XPLMCommandPhase inPhase, long inRefCon)
        {
            try
            {
                if (inPhase != XPLMCommandPhase.CommandEnd) return 1;
                Action action;
                if (CommandRefData.TryGetValue(inCommand, out action))
                {
                    action.Invoke();
                }
                return 1;
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("CommandCallback {0} {1}", inCommand, ex.Message));
                return 0;
            }
        }

        /// <summary>
        /// Returns -1 for an unknown reference constant and -2 when the value's GetValue throws, so
        /// callers can tell these cases from real readings only by sign.
        /// </summary>
        private static float GetFloatValue(long inRefCon)
        {
            try
            {
                IDataRefValue info;
                if (DataRefData.TryGetValue(inRefCon, out info))
                {
                    return info.GetValue();
                }
                return -1;
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("GetFloatValue {0} {1}", inRefCon, ex.Message));
                return -2;
            }
        }
        /// <summary>
        /// A null buffer is a size query and gets ArraySize back. Otherwise up to inMax values are
        /// copied, starting at inPosition. For example, with 8 values, inPosition 6 and inMax 4, it
        /// copies min(4, 8-6) = 2 values from arr[6] onward and returns 2.
        /// </summary>
        private static int GetFloatArrayValue(long inRefCon, IntPtr inFloat, int inPosition, int inMax)
        {
            try
            {
                IDataRefValue info;
                if (DataRefData.TryGetValue(inRefCon, out info))
                {
                    if (inFloat == IntPtr.Zero) return info.ArraySize;
                    // A request starting past the end returns no values; one larger than the rest
                    // of the array gets the values there are.
                    if (inPosition > info.ArraySize-1) return 0;
                    float[] arr = info.GetArrayValue();
                    if (arr == null) return 0;

                    Marshal.Copy(arr, inPosition, inFloat, Math.Min(inMax, arr.Length - inPosition));
                    return Math.Min(inMax, arr.Length - inPosition);
                }
                return 0;
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("GetFloatArrayValue {0} {1}", inRefCon, ex.ToString()));
                return 0;
            }
        }

        public static unsafe void RegisterCommand(string commandName, string commandDescription, Action action)
        {
            try
            {
                // A handle of 0 is treated as failure, and nothing is registered for that name.
                long cmd = NativeMethods.XPLMCreateCommand(commandName, commandDescription);
                if (cmd != 0)
                {
                    // Registered with inBefore 1 and refcon 0. The handler finds the action by
                    // command handle, so the refcon carries nothing.
                    NativeMethods.XPLMRegisterCommandHandler(cmd, CommandCallback_c, 1, 0);
                    // The fixed block pins the ANSI byte array so the pointer stays valid for the
                    // duration of the native call.
                    fixed (void* ptr = NativeMethods.GetAnsiString(commandName))
                    {
                        NativeMethods.XPLMSendMessageToPlugin(NativeMethods.XPLM_NO_PLUGIN_ID, XPLMMessageID.XPLM_MSG_ADD_COMMANDREF, ptr);
                    }

                    logger.Info($"{commandName} = {cmd}");
                    // TryAdd keeps the first action if the same handle is registered twice; the
                    // later action is dropped.
                    CommandRefData.TryAdd(cmd, action);
                }
                else
                {
                    logger.Error("CreateCommand " + commandName + " failed!");
                }
            }
            catch (Exception ex)
            {
                logger.Error("CreateCommand " + commandName + " failed: "+ ex.Message);
            }
        }
        /// <summary>
        /// Passes the same callback, inBefore 1 and refcon 0 used in RegisterCommand, because
        /// X-Plane matches handlers by these values when removing them.
        /// </summary>
        public static void UnregisterCommands()
        {
            CommandRefData.Keys.ForEach(k => NativeMethods.XPLMUnregisterCommandHandler(k, CommandCallback_c, 1, 0));
        }


        /// <summary>
        /// Only the float and float-array getters are supplied, so these datarefs are readable but
        /// have no setters. The same constant, lastReference + 1, is passed as both read and write
        /// refcon and used as the dictionary key before the counter advances; the first call, for
        /// example, uses 1.
        /// </summary>
        public static void RegisterDataRef(IDataRefValue dataRefValue)
        {
            dataRefValue.DataRef = NativeMethods.XPLMRegisterDataAccessor(dataRefValue.Name, dataRefValue.DataType, 0,
                null, null, // Int
                GetFloatValue_c, null, // Float
                null, null, // double
                null, null, // int[]
                GetFloatArrayValue_c, null, // float[]
                null, null, // byte[]
                  lastReference + 1, lastReference + 1
                );


            logger.Info($"{dataRefValue.Name} = {dataRefValue.DataRef}");
            DataRefData.TryAdd(lastReference + 1, dataRefValue);
            lastReference++;
        }
        /// <summary>
        /// Sends the name of every dataref registered so far, so it is meant to run after all
        /// RegisterDataRef calls.
        /// </summary>
        public static unsafe void AnnounceDataRefs()
        {
            foreach (var ds in DataRefData.Values.Select(v => v.Name))
            {
                fixed (void* ptr = NativeMethods.GetAnsiString(ds))
                {
                    NativeMethods.XPLMSendMessageToPlugin(NativeMethods.XPLM_NO_PLUGIN_ID, XPLMMessageID.XPLM_MSG_ADD_DATAREF, ptr);
                }
            }
        }

        /// <summary>
        /// Uses the handle that RegisterDataRef stored on each value.
        /// </summary>
        public static void UnregisterDataRefs()
        {
            DataRefData.Values.ForEach(v => NativeMethods.XPLMUnregisterDataAccessor(v.DataRef));
        }
    }
}
