/*
 * Runs a worker delegate over queued items, pacing the time between items. Producers call Push,
 * which can trim the oldest items first and, with AutoSignal, wakes the background worker through
 * Signal. The background worker is built in the constructor with this object as its handler.
 * BackgroundProcessingDoWork dequeues items and hands each one, with the constructor's argument,
 * to the worker. The worker's return value and ScheduleRate set NextScheduleTick, which both the
 * drain loop and Signal read, so a signal that arrives before that time is deferred with a timed
 * SignalIfNotEmpty instead of starting a pass early. Pop, PopItems and Clear take items out
 * directly, and the worker never sees those items.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXROREN.neXt.Base;
using IXROREN.neXt.Interfaces.Base;

namespace IXROREN.neXt.Globals
{
    /// <summary>
    /// A is the type of the argument passed back to the worker; the class constraint allows the "as
    /// A" cast in DoWork, which yields null if the stored argument is of another type.
    /// </summary>
    public class ManagedQueue<T, A> :ISPADBackgroundWorker where A : class
    {
        public bool IsPaused => m_Thread?.IsPaused ?? false;
        public int Size { get { return m_Queue.Count; } }
        public bool IsEmpty { get { return Size == 0; } }

        private NLog.Logger logger;
        public bool AutoSignal { get;set; } = false;
        /// <summary>
        /// Values of 0 or below turn trimming off. With a limit of 5 and 5 items queued, Push drops
        /// the oldest one, so the count is 5 again after the new item is enqueued.
        /// </summary>
        public int MaxQueueSize { get;  set; } = -1;
        /// <summary>
        /// Used as an inclusive bound: at the default of 10, PopItems takes up to 11 items, and
        /// DoWork ends a pass on the cooldown branch only after more than 10.
        /// </summary>
        public int MaxQueuePerSchedule { get;set; } = 10;
        /// <summary>
        /// Minimum wait in milliseconds before the next pass, once a pass has handled more than
        /// MaxQueuePerSchedule items.
        /// </summary>
        public int ScheduleCooldown { get; set; } = 100;
        /// <summary>
        /// Minimum gap in milliseconds after each item. Any delay above 0 ends the pass after that
        /// item, so at the default of 20 each pass handles a single item.
        /// </summary>
        public int ScheduleRate { get;set; } = 20;
        /// <summary>
        /// When set, the worker is called with default(T) and DoWork never consumes the queue, so
        /// the loop keeps calling the worker while items remain queued.
        /// </summary>
        public bool NoDequeing = false;

        /// <summary>
        /// The returned int is an extra delay in milliseconds; DoWork waits the larger of it and
        /// ScheduleRate.
        /// </summary>
        public delegate int ManagedQueueDelegate(A sender, T o);
        private ConcurrentQueue<T> m_Queue = new ConcurrentQueue<T>();
        private ISPADBackgroundThread m_Thread = null;

        private ManagedQueueDelegate m_Worker = null;

        /// <summary>
        /// Earliest time the next pass may start; Signal defers any wake-up until this time.
        /// </summary>
        private DateTime NextScheduleTick = DateTime.MinValue;
        private bool IsWaitingForSchedule = false;
        /// <summary>
        /// The argument comes back as the argument of DoWork. The thread is started before the
        /// constructor returns, so worker must be ready to be called at once.
        /// </summary>
        public ManagedQueue(string name, A argument, ManagedQueueDelegate worker, bool autosignal = true, bool autoSchedule = false)
        {
            logger = NLog.LogManager.GetLogger("ManagedQueue." + name);
            AutoSignal = autosignal;
            m_Worker = worker;
            m_Thread = new IXRORENBackgroundWorker("ManagedQueue " + name, this);
            m_Thread.SetArgument(argument);
            if (autoSchedule)
                m_Thread.SetScheduleOnTimeout(autoSchedule);
            m_Thread.Start();
        }

        /// <summary>
        /// Drops items from the head, so the oldest items are lost first.
        /// </summary>
        private void BalanceQueue()
        {
            if (MaxQueueSize > 0 && m_Queue.Count >= MaxQueueSize)
            {
                logger.Warn($"QueueSize Limit {m_Queue.Count} > {MaxQueueSize}");

                while (m_Queue.Count >= MaxQueueSize) {
                    T t;
                    m_Queue.TryDequeue(out t);
                }
            }
        }

        /// <summary>
        /// Dequeues until empty; the worker never sees the removed items.
        /// </summary>
        public void Clear()
        {
            while (!m_Queue.IsEmpty)
            {
                T e;
                m_Queue.TryDequeue(out e);
            }
        }

     

        public void Pause()
        {
            m_Thread?.Pause();
        }

        public void Continue()
        {
            m_Thread?.Continue();
        }

        public void Start()
        {
            m_Thread?.Start();
        }

        public void Stop()
        {
            m_Thread?.Stop();
        }

       

        public void Push(T o)
        {
            BalanceQueue();
            m_Queue.Enqueue(o);
            if (AutoSignal)
                Signal();
        }

        /// <summary>
        /// Returns default(T) when empty, which for value types cannot be told apart from a queued
        /// default value.
        /// </summary>
        public T Pop()
        {
            if (m_Queue.IsEmpty)
                return default(T);

            T t;
            if (m_Queue.TryDequeue(out t))
                return t;
            return default(T);
        }

        public List<T> PopItems()
        {
            List<T> l = new List<T>();
            
            T item = default(T);
            int i = 0;
            // The i <= bound lets one extra item through: with MaxQueuePerSchedule 10, up to 11
            // items are taken.
            while (i <= MaxQueuePerSchedule)
            {
                if (m_Queue.TryDequeue(out item))
                {
                    l.Add(item);
                    i++;
                }
                else
                    break;
            }

            return l;
        }

        /// <summary>
        /// If NextScheduleTick is still ahead, a SignalIfNotEmpty is queued for the remaining time,
        /// and it checks the tick again when it fires; otherwise the thread is woken now.
        /// </summary>
        public void Signal()
        {
            var now = DateTime.Now;
            if(DateTime.Now < NextScheduleTick)
            {
                Task.Delay(NextScheduleTick - now).ContinueWith((task)=>SignalIfNotEmpty());
            }
            else
                m_Thread?.Signal();
        }

        /// <summary>
        /// The delayed continuations go through this method, so a queue that emptied in the
        /// meantime does not wake the thread.
        /// </summary>
        public void SignalIfNotEmpty()
        {
            if (!m_Queue.IsEmpty)
                Signal();
        }

        /// <summary>
        /// The Continue, Start and Stop callbacks need no work here; only DoWork reads the queue.
        /// </summary>
        public void BackgroundProcessingContinue(ISPADBackgroundThread workerThread, object argument)
        {
        }

        public void BackgroundProcessingDoWork(ISPADBackgroundThread workerThread, object argument)
        {
            // Counts the items of this whole pass, so MaxQueuePerSchedule can end it.
            int myCount = 0;
            // The loop ends when the queue empties, when the thread is asked to stop, or when no
            // worker is set.
            while (!m_Queue.IsEmpty && workerThread.CanContinue() && m_Worker!=null)
            {
                T o = default(T);
                int xtdDelay = 0;
                if (!NoDequeing)
                {
                    if (m_Queue.TryDequeue(out o))
                    {
                        try
                        {
                            xtdDelay = m_Worker(argument as A, o);
                            
                        }
                        catch (Exception e)
                        {
                            logger.Warn($"Error in ManagedQueueWorker {workerThread.WorkerName} : {e}");
                        }
                        // Counted even when the worker threw.
                        myCount++;
                    }
                }
                else
                {
                    try
                    {
                        xtdDelay = m_Worker(argument as A, o);
                    }
                    catch (Exception e)
                    {
                        logger.Warn($"Error in ManagedQueueWorker {workerThread.WorkerName} : {e}");
                    }
                }
           
                // Example: ScheduleRate 20 and a worker returning 50 give 50 ms before the next
                // item.
                var delay = Math.Max(ScheduleRate, xtdDelay);
                NextScheduleTick = DateTime.Now.AddMilliseconds(delay);

                // If the queue is now empty, the tick still stands, so a Push shortly afterwards
                // is deferred by Signal.
                if (!m_Queue.IsEmpty)
                {
                    if (myCount > MaxQueuePerSchedule)
                    {
                        // The cooldown overrides a shorter delay: with rate 0, if the 11th item
                        // returns 5, the next pass waits max(100, 5) = 100 ms.
                        delay = Math.Max(ScheduleCooldown, delay);
                        NextScheduleTick = DateTime.Now.AddMilliseconds(delay);
                        Task.Delay(delay).ContinueWith((t)=>SignalIfNotEmpty());
                        return;
                    }
                    else if (delay>0)
                    {
                        // Returning ends this pass, and the delayed SignalIfNotEmpty starts the
                        // next one. This happens only when the delay is above 0. With ScheduleRate
                        // 0 and a worker returning 0, a pass ends once it has handled more than
                        // MaxQueuePerSchedule items, and the next waits ScheduleCooldown.
                        Task.Delay(delay).ContinueWith((t) => SignalIfNotEmpty());
                        return;
                    }
                       
                }
                
            }
                
        }

        public void BackgroundProcessingStart(ISPADBackgroundThread workerThread, object argument)
        {
        }

        public void BackgroundProcessingStop(ISPADBackgroundThread workerThread, object argument)
        {
        }
    }
}
