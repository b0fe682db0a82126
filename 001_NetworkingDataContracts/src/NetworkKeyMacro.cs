using System;
using System.Collections.Generic;
using IXROREN.neXt.Interfaces;
using IXROREN.neXt.Interfaces.Events;

namespace NetworkingDataContracts
{
    /// <summary>
    /// A key macro rebuilt from a NetworkEvent. Timing values come from the event data, and key
    /// codes come from the trigger.
    /// </summary>
    public class NetworkKeyMacro : IKeyMacro
    {
        /// <summary>
        /// This is a pause. Instead of setting Keys, Duration and Repeat use Pause property (in ms)
        /// </summary>
        public bool IsPause {
            // Having no keys at all is what makes a macro a pause, and Duration and Repeat are
            // then left unused.
            get { return Keys == null || Keys.Count == 0; }
        }

        /// <summary>
        /// Duration in ms 
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Pause in ms between last key up and first key down
        /// </summary>
        public int Pause { get; set; }

        /// <summary>
        /// Number of repetitions of macro. Repetition after release of all keys. 
        /// 0=run only once; 1..n=number of repetition 
        /// </summary>
        public int Repeat { get; set; }

        /// <summary>
        /// All keys in this macro will be handled as pressed together.
        /// The unit is windows virtual key codes https://docs.microsoft.com/en-us/windows/win32/inputdev/virtual-key-codes
        /// </summary>
        public IList<int> Keys { get; set; } = new List<int>();

        /// <summary>
        /// Missing or non-numeric DURATION, PAUSE or REPEAT values become 0 through GetData.
        /// </summary>
        public static implicit operator NetworkKeyMacro(NetworkEvent e) {
            var result = new NetworkKeyMacro
            {
                Duration = e.GetData<int>("DURATION"),
                Pause = e.GetData<int>("PAUSE"),
                Repeat = e.GetData<int>("REPEAT")
            };
            if (!string.IsNullOrEmpty(e.EventTrigger))
            {
                // The trigger holds ';'-separated integer key codes, for example "16;65" gives
                // Keys [16, 65]. Empty segments, such as after a trailing ';', are skipped.
                Array.ForEach<string>(e.EventTrigger.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), x => result.Keys.Add(Convert.ToInt32(x)));
            }
            return result;
        }
    }
}
