namespace NetworkingDataContracts.vFIP
{
    /// <summary>
    /// The kind of a virtual device, sent as Int32.
    /// </summary>
    public enum VirtualDeviceType
    {
        UNKNOWN = 0
    }
}
