/*
 * Defines a read-only view of a named, triggered event with a severity, a priority and string
 * data, and one implementation of it. In that implementation the name and trigger are fixed at
 * construction, while severity and priority can still be set afterwards.
 */
using System;
using System.Collections.Generic;

namespace IXROREN.neXt.Interfaces.Events
{
    public interface ISPADEventArgs
    {
        string EventName { get; }
        string EventTrigger { get; }
        EventSeverity EventSeverity { get; }
        EventPriority EventPriority { get; }
        Dictionary<string, string> EventData { get; }
    }

    public class IXRORENEventArgs : EventArgs, ISPADEventArgs
    {
        public IXRORENEventArgs(string eventName, string eventTrigger)
        {
            EventName = eventName;
            EventTrigger = eventTrigger;
        }

        public string EventName { get; }
        public string EventTrigger { get; }
        public EventSeverity EventSeverity { get; set; }
        public EventPriority EventPriority { get; set; }
        /// <summary>
        /// Data keys match regardless of case, so "Value" and "VALUE" address the same entry.
        /// </summary>
        public Dictionary<string, string> EventData { get; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    }
}
