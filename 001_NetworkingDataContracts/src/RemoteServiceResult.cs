namespace NetworkingDataContracts
{
    /// <summary>
    /// The answer to a connect request, sent as UInt32 by NetworkConnectResponse.
    /// </summary>
    public enum RemoteServiceResult : uint
    {
        CONNECTION_OK = 0,
        CONNECTION_OUTDATED,
        CONNECTION_DENIED,
        CONNECTION_BUSY,
        CONNECTION_INCOMPATIBLE,
        AUTH_FAILED,
        CONNECTION_REJECTED
    }
}
