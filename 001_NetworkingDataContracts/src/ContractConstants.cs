using System;

namespace NetworkingDataContracts
{
    /// <summary>
    /// IXROREN.neXt network API version
    /// </summary>
    public static class ContractConstants
    {
        /// <summary>
        /// Remote API version of host application and plugins
        /// Increase it only for breaking changes
        /// </summary>
        public static readonly Version RemoteApiVersion = new Version(1, 3, 0, 0);
    }
}
