/*
 * Specializes the two-argument managed queue with object as the second type argument, forwarding
 * every constructor value unchanged to the base.
 */
using System.Collections.Concurrent;

namespace IXROREN.neXt.Globals
{
    public class ManagedQueue<T> : ManagedQueue<T,object>
    {
        public ManagedQueue(string name, object argument, ManagedQueueDelegate worker, bool autosignal = true, bool autoSchedule=false) : base(name, argument, worker, autosignal, autoSchedule)
        { }
    }
}
