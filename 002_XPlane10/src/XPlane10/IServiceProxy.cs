namespace XPlane10
{
    /// <summary>
    /// Receives the events that IXROREN.neXt sends to the plugin.
    /// </summary>
    public interface IServiceProxy
    {
        void Schedule(NetworkingDataContracts.NetworkEvent networkEvent);
    }
}
