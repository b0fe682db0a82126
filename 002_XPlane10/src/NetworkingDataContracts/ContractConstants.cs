/*
 * Holds one constant: the remote API version, 2.0.0.0.
 */
using System;

namespace NetworkingDataContracts
{
    public static class ContractConstants
    {
        public static readonly Version RemoteApiVersion = new Version(2, 0, 0, 0);
    }
}
