using System;

namespace NetworkingDataContracts.vFIP
{
    /// <summary>
    /// Constants used by xPlane Adapter for vFIP applications
    /// </summary>
    public static class vFIPServiceConstants
    {
        /// <summary>
        /// Version of Remote API
        /// </summary>
        public static readonly Version RemoteApiVersion = new Version(1, 2, 0, 0);
     
        /// <summary>
        /// Event to add an gauge to the virtual instrument
        /// </summary>
        public const string VFIP_EVENT_GAUGE_ADD = "ADDGAUGE";
        /// <summary>
        /// Event to remove an gauge from the virtual instrument
        /// </summary>
        public const string VFIP_EVENT_GAUGE_REMOVE = "DELGAUGE";
        /// <summary>
        /// Event to switch an gauge inside the virtual instrument
        /// </summary>
        public const string VFIP_EVENT_GAUGE_SWITCH = "SWITCHGAUGE";
        /// <summary>
        /// Event for the physical instruments to reflect a new LED state
        /// </summary>
        public const string VFIP_EVENT_LEDUPDATE = "LEDUPDATE";
        /// <summary>
        /// Sets the whole brightness of the physical instrument
        /// </summary>
        public const string VFIP_EVENT_BRIGHTNESS = "BRIGHTNESS";
    }
}
