namespace IXROREN.neXt.Base
{
    using IXROREN.neXt.Interfaces.Base;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    /// <summary>
    /// Defined Interface for basic Background Processing
    ///  - Worker Can be started
    ///  - optional after delay
    ///  - Can be stopped and signalled
    /// </summary>
    public class IXRORENBackgroundWorker: ISPADBackgroundThread, IDisposable
    {
        #region private Fields

        /// <summary>
        /// Every constructed worker is registered here so that the static StopAll and SoftStopAll
        /// can reach it; Dispose removes it.
        /// </summary>
        static readonly List<IXRORENBackgroundWorker> _AllWorkers = new List<IXRORENBackgroundWorker>();

        private static NLog.Logger logger = NLog.LogManager.GetLogger("Internal.BackgroundWorker");

        /// <summary>
        /// Shared by all workers. Nothing here ever resets it, so after PreStopAll every non-immune
        /// worker, including one started later, ends at its next wait.
        /// </summary>
        private static ManualResetEvent preStopEvent = new ManualResetEvent(false);

        private delegate bool StateChecker();

        /// <summary>
        /// The bg worker.
        /// </summary>
        private Thread workerThread = null;

        /// <summary>
        /// The thread currently executing the worker loop.
        /// </summary>
        private Thread _workerThread = null;

        /// <summary>
        /// The signal event handle.
        /// </summary>
        private EventWaitHandle workEvent = new AutoResetEvent(false);

        /// <summary>
        /// The continue event handle.
        /// </summary>
        private AutoResetEvent continueEvent = new AutoResetEvent(false);

        private ManualResetEvent stopEvent = new ManualResetEvent(false);

        private ManualResetEvent pauseEvent = new ManualResetEvent(false);

        private ManualResetEvent stoppedEvent = new ManualResetEvent(false);

        private ManualResetEvent isPausedEvent = new ManualResetEvent(false);

        /// <summary>
        /// The delegate calling code.
        /// </summary>
        private ISPADBackgroundWorker workerDelegate = null;

        /// <summary>
        /// The interval between calls
        /// </summary>
        private TimeSpan interval = TimeSpan.FromMilliseconds(10000);

        /// <summary>
        /// Flag continuous mode
        /// </summary>
        private bool continuousMode = false;

        bool IsImmuneToPreStop = false;

        /// <summary>
        /// Arguments for background call
        /// </summary>
        private object Argument = null;

        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked, so IsWorking can be read from
        /// other threads.
        /// </summary>
        private long _IsWorking = 0;

        #endregion private Fields

        #region Public Properties
        /// <summary>
        /// Gets the name of the worker.
        /// </summary>
        /// <value>
        /// The name of the worker.
        /// </value>
        public string WorkerName { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is running; otherwise, <c>false</c>.
        /// </value>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Gets the signals the handle.
        /// </summary>
        /// <value>
        /// The signal handle.
        /// </value>
        public EventWaitHandle SignalHandle { get => workEvent; }

        /// <summary>
        /// Gets the stop event handle.
        /// </summary>
        /// <value>
        /// The stop handle.
        /// </value>
        public EventWaitHandle StopHandle { get => stopEvent; }

        /// <summary>
        /// Gets the interval.
        /// </summary>
        /// <value>
        /// The interval.
        /// </value>
        public TimeSpan Interval { get => interval; }

        /// <summary>
        /// Gets a value indicating whether this instance is working (executing his delegate).
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is working; otherwise, <c>false</c>.
        /// </value>
        public bool IsWorking { get => Interlocked.Read(ref _IsWorking) == 1; }

        /// <summary>
        /// Gets a value indicating whether this instance is with manual signal.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is with manual signal; otherwise, <c>false</c>.
        /// </value>
        public bool IsManualSignal { get; private set; }

        /// <summary>
        /// Determines whether this instance is active.
        /// </summary>
        /// <returns></returns>
        public bool IsActive()
        {
            // The stoppedEvent check makes a finished loop count as inactive even before IsRunning
            // is cleared in its finally block.
            return (IsRunning && (_workerThread != null) && workerThread.IsAlive && !stoppedEvent.WaitOne(0));
        }

        /// <summary>
        /// Gets or sets a value indicating whether [execute on timeout].
        /// </summary>
        /// <value>
        /// <c>true</c> if [execute on timeout]; otherwise, <c>false</c>.
        /// </value>
        public bool ScheduleOnTimeout
        {
            get;set;
        } = false;

        /// <summary>
        /// Gets a value indicating whether this instance is paused.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is paused; otherwise, <c>false</c>.
        /// </value>
        public bool IsPaused
        {
            get;
            private set;
        }= false;
        public ThreadPriority WorkerPriority { get; private set; } = ThreadPriority.Normal;
        #endregion Public Properties

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="IXRORENBackgroundWorker"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="worker">The worker.</param>
        public IXRORENBackgroundWorker(string name, ISPADBackgroundWorker worker)
        {
            WorkerName = name;
            workerThread = new Thread(worker_DoWork);
            workerThread.IsBackground = true;
            workerDelegate = worker;
            IsRunning = false;
            RegisterWorker(this);
        }
        #endregion Ctor

        #region Configuration

        /// <summary>
        /// Sets the contious mode with immediate call after "DoWork".
        /// </summary>
        /// <param name="mode">if set to <c>true</c> [mode].</param>
        public void SetContinousMode(bool mode)
        {
            continuousMode = mode;
        }

        /// <summary>
        /// Sets the execute on timeout.
        /// </summary>
        /// <param name="mode">if set to <c>true</c> [mode].</param>
        public void SetScheduleOnTimeout(bool mode)
        {
            ScheduleOnTimeout = mode;
        }

        /// <summary>
        /// This will change the Signal behaviour from AutoReset to ManualReset.
        /// </summary>
        public void SetManualSignal()
        {
            IsManualSignal = true;
            // Must be called before Start: the loop copies workEvent into its wait array when it
            // starts. A manual event stays set until the loop resets it after each pass.
            workEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Sets the intervall.
        /// </summary>
        /// <param name="newInterval">The new interval.</param>
        public void SetIntervall(TimeSpan newInterval)
        {
            interval = newInterval;
        }

        /// <summary>
        /// Sets the priority.
        /// </summary>
        /// <param name="priority">The priority.</param>
        public void SetPriority(ThreadPriority priority)
        {
            this.WorkerPriority = priority;
        }

        /// <summary>
        /// Sets the argument.
        /// </summary>
        /// <param name="argument">The argument.</param>
        public void SetArgument(object argument)
        {
            Argument = argument;
        }
        #endregion Configuration

        #region ControlMethods

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // The checks run under the lock so that concurrent Start calls cannot start the same
            // thread twice. A Thread cannot be started again once it has run, so restarting after
            // a stop goes through Continue, which creates a new thread.
            lock (this)
            {
                if (workerThread == null) return;
                if (IsActive()) return;
                if (workerThread.IsAlive) return;
                if (logger != null) logger.Debug("{0}: Starting ...", WorkerName);
                // Both events are cleared first; otherwise a stop left over from an earlier run
                // would end the new loop at once.
                stoppedEvent.Reset();
                stopEvent.Reset();
                workerThread.Start(Argument);
            }
        }

        /// <summary>
        /// Starts the specified wait interval.
        /// </summary>
        /// <param name="waitInterval">The wait interval.</param>
        public void Start(uint waitInterval)
        {
            this.SetIntervall(TimeSpan.FromMilliseconds(waitInterval));
            Start();
        }

        /// <summary>
        /// Starts the specified interval.
        /// </summary>
        /// <param name="waitInterval">The interval.</param>
        /// <param name="argument">The argument.</param>
        public void Start(uint waitInterval, object argument)
        {
            this.SetIntervall(TimeSpan.FromMilliseconds(waitInterval));
            SetArgument(argument);
            Start();
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void SoftStop()
        {
            if (workerThread == null) return;
            if (!IsActive()) return;
            // Only requests the stop and returns without waiting for the loop to end.
            this.stopEvent.Set();
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            try
            {
            if (workerThread == null) return;
                if (!IsActive()) return;

                logger.Debug("{0}: Stopping ...", WorkerName);
                this.stopEvent.Set();
                // Polls every 200 ms. After the counter passes 25, roughly 5.2 s, the thread is
                // aborted. On .NET Framework, Thread.Abort raises ThreadAbortException inside the
                // worker.
                int counter = 0;
                while (IsActive())
                {
                    if (logger != null) logger.Debug("Stopping {0}", this.WorkerName);
                    this.stopEvent.Set();
                    Thread.Sleep(200);
                    if (IsActive())
                    {
                        this.stopEvent.Set();
                        counter++;
                        if (counter % 5 == 0)
                            logger?.Debug("Waiting for worker {0} to finish....", this.WorkerName);
                        if (counter > 25)
                        {
                            logger?.Warn(WorkerName + " did not stop in time. Aborting thread....");
                            Abort();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("{0}: Stop failed: {1}", WorkerName, ex.Message);
            }
        }

        /// <summary>
        /// Pauses this instance.
        /// </summary>
        public void Pause()
        {
            if (workerThread == null) return;
            if (!IsRunning) return;
            logger.Debug("{0}: Pausing ...", WorkerName);
            pauseEvent.Set();
            WaitHandle[] threads = new WaitHandle[] { this.isPausedEvent, this.stoppedEvent };
            int counter = 0;
            // 258 is WaitHandle.WaitTimeout. After 21 timeouts of 100 ms, about 2.1 s, it gives
            // up. IsPaused is set either way, even if the loop stopped instead of pausing.
            while (WaitHandle.WaitAny(threads, 100) == 258)
            {
                counter++;
                if (counter > 20)
                {
                    logger.Warn("{0}: Failed to enter Pausestate ....", WorkerName);
                    break;
                }
                logger.Debug("{0}: Waiting for entering Pausestate ....", WorkerName);
            }
            this.IsPaused = true;
        }

        /// <summary>
        /// Continues this instance.
        /// </summary>
        public void Continue()
        {
            if (workerThread == null)
            {
                logger.Warn("Cannot Continue " + WorkerName + ": No workerthread?!");
                return;
            }
            // A stopped worker cannot be resumed, so a fresh thread is created and started in
            // place of the finished one.
            if (!IsRunning)
            {
                if (workerDelegate != null)
                {
                    workerThread = new Thread(worker_DoWork);
                    workerThread.IsBackground = true;
                    Start();
                }
            }
            else
            {
                logger.Debug("{0}: Continuing ...", WorkerName);
                // continueEvent is auto-reset, so it releases the paused loop exactly once.
                continueEvent.Set();
            }
            IsPaused = false;
        }

        /// <summary>
        /// Signals this instance.
        /// </summary>
        public void Signal()
        {
            if (workerThread == null) return;
            workEvent.Set();
        }

        /// <summary>
        /// Determines whether this thread can continue (delegate callValue).
        /// </summary>
        /// <returns></returns>
        public bool CanContinue()
        {
            // Meant to be polled from inside DoWork. Wait index 0 (work signal) or a timeout means
            // "go on"; 1 (stop), 2 (pause) or 3 (pre-stop) means "return". Before the loop has
            // built its wait array, only the pre-stop event is checked.
            int n = 0;
            if (workWaitHandles != null)
                n = WaitHandle.WaitAny(workWaitHandles, 0);
            else
                n = (preStopEvent.WaitOne(0)) ? 3 : 0;

            // For an immune worker the pre-stop index is ignored, so it still finishes its work.
            if (IsImmuneToPreStop && n == 3)
                n = 0;

            if ((!workerThread.IsAlive) || ((n != 258) && (n >= 1))) return false;
            else return true;
        }

        public void Abort()
        {
            if (_workerThread != null)
            {
                _workerThread.Abort();
                _workerThread = null;
            }
        }
        /// <summary>
        /// Main loop calling delegates.
        /// </summary>
        /// <param name="arg">The argument.</param>
        private void worker_DoWork(object arg)
        {
            // The thread id is appended on every start, so a restarted worker's name grows, for
            // example "Reader [12]" and then "Reader [12] [15]".
            WorkerName = string.Format("{0} [{1}]", this.WorkerName, Thread.CurrentThread.ManagedThreadId);
            Thread.CurrentThread.Priority = this.WorkerPriority;
            Thread.CurrentThread.Name = WorkerName;
            _workerThread = Thread.CurrentThread;
            try
            {
                bool signaled = false;
                // Whether the pre-stop event is waited on is fixed here at loop start; changing
                // immunity afterwards only affects CanContinue.
                if (!IsImmuneToPreStop)
                    workWaitHandles = new WaitHandle[] { this.workEvent, this.stopEvent, this.pauseEvent, preStopEvent };
                else
                    workWaitHandles = new WaitHandle[] { this.workEvent, this.stopEvent, this.pauseEvent };

                workContinueHandles = new WaitHandle[] { this.continueEvent, this.stopEvent };
                logger.Debug("{0}: Worker started ", WorkerName);
                workerDelegate.BackgroundProcessingStart(this, arg);
                // IsRunning becomes true only after BackgroundProcessingStart has returned, so
                // Pause and IsActive treat a worker as not yet running until then.
                IsRunning = true;
                while (true)
                {
                    try
                    {
                        // WaitAny returns the lowest set index, so a pending work signal is
                        // reported before a stop. The stopEvent check below then keeps that signal
                        // from running the work.
                        int n = WaitHandle.WaitAny(workWaitHandles, interval);
                        if (n == 1) //Stop
                        {
                            logger.Debug("{0}: Stop requested", WorkerName);
                            break;
                        }
                        if (n == 2) // Pause
                        {
                            logger.Debug("{0}: Entering pause state", WorkerName);
                            isPausedEvent.Set();
                            // Waits without a timeout until Continue or a stop arrives.
                            int pn = WaitHandle.WaitAny(workContinueHandles);
                            isPausedEvent.Reset();
                            this.pauseEvent.Reset();

                            switch (pn)
                            {
                                case 0:
                                    logger.Debug("{0}: Leaving pause state (Continue)", WorkerName);
                                    workerDelegate.BackgroundProcessingContinue(this, arg);
                                    break;

                                case 1:
                                    logger.Debug("{0}: Leaving pause state (Stopped)", WorkerName);
                                    break;

                                default:
                                    logger.Debug("{0}: Leaving pause state (Unknown)", WorkerName);
                                    break;
                            }
                            // A stop received while paused is not handled here: stopEvent is
                            // manual-reset and stays set, so the next WaitAny returns it and the
                            // loop ends.
                            continue;
                        }
                        if (n == 3) // PreStop
                        {
                            logger.Debug("{0}: PreStop!", WorkerName);
                            break;
                        }
                        // The work runs on a signal, after every wake-up in continuous mode, or on
                        // a timeout when ScheduleOnTimeout is set, but never once a stop is
                        // pending.
                        signaled = ((n == 0) || continuousMode || ((n == 258) && ScheduleOnTimeout)) && !stopEvent.WaitOne(0);
                        if (signaled)
                        {
                            // do the work ...
                            Interlocked.Increment(ref _IsWorking);
                            workerDelegate.BackgroundProcessingDoWork(this, arg);
                            Interlocked.Exchange(ref _IsWorking, 0);
                        }
                        // A manual-reset signal does not clear itself; it is cleared here after
                        // each pass.
                        if (IsManualSignal) workEvent.Reset();
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("{0}: Error in delegate: {1}", WorkerName, ex.ToString());
                        logger.Debug(() => ex.ToString());
                        Interlocked.Exchange(ref _IsWorking, 0);
                        // An exception from the delegate ends the loop; BackgroundProcessingStop
                        // still runs below.
                        break;
                    }
                };
                // After an abort this is skipped: ThreadAbortException is raised again at the end
                // of its catch block and only reaches the outer handlers.
                workerDelegate.BackgroundProcessingStop(this, arg);
            }
            catch (Exception ex)
            {
                logger.Warn("Exception in Worker {0}: {1}", this.WorkerName, ex.Message);
            }
            finally
            {
                if (logger != null) logger.Debug("{0}: Worker ended ", WorkerName);
                // Set in finally so that waiters in Stop and Pause, and IsActive, see the end even
                // after an exception or an abort.
                stoppedEvent.Set();
                IsRunning = false;
            }
        }

        WaitHandle[] workWaitHandles;
        WaitHandle[] workContinueHandles;
        #endregion ControlMethods

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only removes the worker from the registry; a running thread is not stopped.
                    UnregisterWorker(this);
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// Registers the worker.
        /// </summary>
        /// <param name="worker">The worker.</param>
        private static void RegisterWorker(IXRORENBackgroundWorker worker)
        {
            logger.Debug(() => "Registering new worker " + worker.WorkerName);
            lock (_AllWorkers)
            {
                _AllWorkers.Add(worker);
            }
        }

        /// <summary>
        /// Unregisters the worker.
        /// </summary>
        /// <param name="worker">The worker.</param>
        private static void UnregisterWorker(IXRORENBackgroundWorker worker)
        {
            logger.Debug(() => "Unregistering  worker " + worker.WorkerName);
            lock (_AllWorkers)
            {
                _AllWorkers.Remove(worker);
            }
        }

        /// <summary>
        /// Soft Stops all Workers.
        /// </summary>
        public static void SoftStopAll()
        {
            logger.Info("Stopsignal to all workerthreads");
            // Snapshot taken under the lock, so workers registered or disposed during the loop do
            // not break the enumeration.
            Parallel.ForEach
            (
                AllWorkers(),
                x => x.SoftStop()
            );
        }

        private static List<IXRORENBackgroundWorker> AllWorkers()
        {
            lock (_AllWorkers)
                return _AllWorkers.ToList();
        }

        /// <summary>
        /// Signals the pre-stop to all workers.
        /// </summary>
        public static void PreStopAll()
        {
            // Reaches every worker at once through the shared event rather than through the
            // registry.
            preStopEvent.Set();
        }

        /// <summary>
        /// Stops all.
        /// </summary>
        public static void StopAll()
        {
            logger.Info("Stopping all workerthreads");
            Parallel.ForEach
            (
                AllWorkers(),
                x => x.SoftStop()
            );
            // Gives the soft-stopped loops a grace period before the blocking second pass.
            Thread.Sleep(200);

            foreach (var worker in AllWorkers())
            {
                try
                {
                    if (worker.IsActive())
                    {
                        logger.Info("Second stop shot for " + worker.WorkerName);
                        worker.Stop();
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Problem stopping worker {0}: {1}", worker.WorkerName, ex);
                }
            }

            // Cleared workers stay usable, but later StopAll and SoftStopAll calls no longer reach
            // them.
            lock (_AllWorkers)
                _AllWorkers.Clear();
        }

        public void SetImmuneToPreStop(bool v)
        {
            this.IsImmuneToPreStop = v;
        }
    }
}
