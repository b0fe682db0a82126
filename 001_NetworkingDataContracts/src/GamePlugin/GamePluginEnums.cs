namespace NetworkingDataContracts.GamePlugin
{
    /// <summary>
    /// The value type of a game dataref, sent as Int32.
    /// </summary>
    public enum GamePluginTypeID
    {
        Double = 0,
        Bool,
        Long,
        String
    }

    /// <summary>
    /// The simulation an aircraft entry belongs to, sent as Int32.
    /// </summary>
    public enum XSimulationType
    {
        XPLANE = 0
    }
}
