namespace NetworkingDataContracts.GamePlugin
{
    /// <summary>
    /// How a remote command is run: once, or held from StartCommand until EndCommand.
    /// </summary>
    public enum XCommandType
    {
        FireAndForget,
        StartCommand,
        EndCommand
    }
}
