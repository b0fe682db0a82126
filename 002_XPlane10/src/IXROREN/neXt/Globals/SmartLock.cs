/*
 * Guards a private object with a Monitor: callers either run a delegate under it with Lock, or
 * pair Request with Release themselves. Enter retries TryEnter in one-second slices and logs how
 * long it has waited, along with the trace of the current holder. Enter records that trace in
 * HoldingTrace and Exit clears it, while an Interlocked counter tracks outstanding holds. When the
 * static dispatcher switch is on, an entry from managed thread 1 by a caller not on the allow-list
 * is warned about once per lock and caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace IXROREN.neXt.Globals
{
    public class SmartLock
    {
        private static NLog.Logger logger = NLog.LogManager.GetLogger("IXROREN.neXt.Globals.SmartLock");
        private object LockObject = new object();

        internal string HoldingTrace = "";

        /// <summary>
        /// Callers with these member names skip the thread-1 check for every lock.
        /// </summary>
        private static HashSet<string> _AllowedDispatcherLocks = new HashSet<string>() { "AddDeviceToCurrentProfile", "SetRawValue", "RegisterChildCache" };
        /// <summary>
        /// Holds 1 when dispatcher warnings are on and 0 when they are off; it is read and written
        /// only through Interlocked.
        /// </summary>
        private static long _DispatcherWarnings = 0;
        private string Name = "Unkown";
        /// <summary>
        /// Counts holds taken by Enter and not yet given back by Exit; IsLocked is true while this
        /// is 1 or more.
        /// </summary>
        private long _IsLocked = 0;

        /// <summary>
        /// Per-instance keys of the form Name.callerName, so each lock warns a given caller at most
        /// once.
        /// </summary>
        private HashSet<string> _AlreadyWarned = new HashSet<string>();

        public SmartLock(string name)
        {
            this.Name = name;
        }

        internal static void DisableDispatcherWarnings()
        {
            Interlocked.Exchange(ref _DispatcherWarnings, 0);
        }

        internal static void EnableDispatcherWarnings()
        {
            Interlocked.Exchange(ref _DispatcherWarnings, 1);
        }

        internal static bool IsDispatcherWarningEnabled
        {
            get => Interlocked.Read(ref _DispatcherWarnings) == 1;
        }

        public bool IsLocked
        {
            get => Interlocked.Read(ref _IsLocked) >= 1;
        }

        public long NumLocks
        {
            get => Interlocked.Read(ref _IsLocked);
        }

        /// <summary>
        /// Optional hook that receives the same text logged for Lock exceptions and dispatcher
        /// warnings, but not Enter wait warnings.
        /// </summary>
        public static Action<string> WarnCallback = null;

        /// <summary>
        /// An exception from the check, Enter or the delegate is logged and swallowed, and the call
        /// then returns default(TOut), for example 0 for an int result.
        /// </summary>
        public TOut Lock<TOut>(Func<TOut> action, [CallerMemberName] string callerName = "")
        {
            try
            {
                CheckDispatcherLock(callerName);
                Enter(callerName);
                return action.Invoke();
            }
            catch (Exception ex)
            {
                var trace = string.Format("SmartLock {0} Lock Func from {1}  {2} : {3}", this.Name, callerName, ex, GetStackTrace(callerName, true));
                logger.Warn(trace);
                WarnCallback?.Invoke(trace);
                return default(TOut);
            }
            finally
            {
                Exit();
            }
        }

        /// <summary>
        /// When waitForLock is false, this returns false after the first 1000 ms wait fails; on
        /// true, the caller holds the lock and must call Release.
        /// </summary>
        public bool Request([CallerMemberName] string callerName = "", bool waitForLock = true)
        {
            CheckDispatcherLock(callerName);
            return Enter(callerName, waitForLock);
        }

        public void Release()
        {
            Exit();
        }

        private void CheckDispatcherLock(string callerName)
        {
            if (!IsDispatcherWarningEnabled)
                return;

            if (_AllowedDispatcherLocks.Contains(callerName))
                return;

            // Managed thread id 1 is the thread treated as the dispatcher here.
            if (Thread.CurrentThread.ManagedThreadId == 1)
            {
                string id = Name + "." + callerName;
                if (_AlreadyWarned.Contains(id))
                    return;

                var trace = "Smartlock in Dispatcher?! " + GetStackTrace(id, true);
                logger.Warn(trace);
                WarnCallback?.Invoke(trace);
                _AlreadyWarned.Add(id);
            }
        }

        private static int WARN_TIMEOUT_MS = 1000;

        public void Lock(Action action, [CallerMemberName] string callerName = "")
        {
            try
            {
                CheckDispatcherLock(callerName);
                Enter(callerName);
                action.Invoke();
            }
            catch (Exception ex)
            {
                var trace = string.Format("SmartLock {0} Lock action from {1} {2} : {3}", this.Name, callerName, ex, GetStackTrace(callerName, true));
                logger.Warn(trace);
                WarnCallback?.Invoke(trace);
            }
            finally
            {
                Exit();
            }
        }

        protected bool Enter(string callerName, bool waitForLock = true)
        {
            try
            {
                bool lockTaken = false;
                int waitTime = 0;
                while (!lockTaken)
                {
                    CheckDispatcherLock(callerName);
                    // Each failed try adds WARN_TIMEOUT_MS to the wait, so after three misses the
                    // warning reports 3 secs; the dispatcher check also runs again before every
                    // retry.
                    lockTaken = Monitor.TryEnter(LockObject, WARN_TIMEOUT_MS);
                    if (!lockTaken)
                    {
                        waitTime += WARN_TIMEOUT_MS;
                        var trace = string.Format("{0} Lock ({1}) held: {2} secs by {3} requested by {4}", this.Name, this.NumLocks, waitTime / 1000, this.HoldingTrace, GetStackTrace(callerName, false));
                        logger.Warn(trace);
                        if (!waitForLock)
                            return false;
                    }
                }

                // The hold is counted only after the monitor is actually taken.
                Interlocked.Increment(ref _IsLocked);
                this.HoldingTrace = GetStackTrace(callerName, false);
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("SmartLock {0} Enter {1}", this.Name, ex));
                return false;
            }

            return true;
        }

        private string GetStackTrace(string callerName, bool full = false)
        {
            try
            {
                string threadName = Thread.CurrentThread?.Name ?? $"{Thread.CurrentThread?.ManagedThreadId ?? 0}";
                // The single | does not short-circuit; a full stack is captured when trace logging
                // is on or full is true.
                if (logger.IsTraceEnabled  | full)
                {
                    StackTrace trace = new StackTrace();
                    return "[" + threadName + "]" + callerName + " " + trace?.ToString();
                }
                else
                    return "[" + threadName + "] " + callerName;
            }
            catch
            {

            }
            // Reached only if building the trace threw.
            return string.Empty;
        }

        protected void Exit()
        {
            try
            {
                // HoldingTrace is cleared before the monitor is released, so the trace of a
                // thread that enters next is kept.
                this.HoldingTrace = "";
                Monitor.Exit(LockObject);
                Interlocked.Decrement(ref _IsLocked);
            }
            catch (Exception ex)
            {
                logger.Warn(string.Format("SmartLock {0} Exit {1}", this.Name, ex));
            }
        }
    }
}
