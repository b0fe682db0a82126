using System;

namespace NetworkingDataContracts.vFIP
{
    /// <summary>
    /// This API version is kept apart from ContractConstants.RemoteApiVersion, and the two can
    /// differ.
    /// </summary>
    public static class vFIPServiceConstants
    {
        /// <summary>
        /// Remote API version of host application and plugins
        /// Increase it only for breaking changes
        /// </summary>
        public static readonly Version RemoteApiVersion = new Version(1, 2, 0, 0);

        /// <summary>
        /// Event to add a new IPGauge virtual device
        /// </summary>
        public const string VFIP_EVENT_GAUGE_ADD = "ADDGAUGE";
        /// <summary>
        /// Event to delete/release an exisitng virtual device
        /// </summary>
        public const string VFIP_EVENT_GAUGE_REMOVE = "DELGAUGE";
        /// <summary>
        /// Event is send once when user switches gauges in frontend (QPAC)
        /// </summary>
        public const string VFIP_EVENT_GAUGE_SWITCH = "SWITCHGAUGE";
    }
}
