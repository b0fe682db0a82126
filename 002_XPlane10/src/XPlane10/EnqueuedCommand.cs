/*
 * Holds a command's name, handle and type, and ToString gives a short line for logging.
 */
using NetworkingDataContracts.GamePlugin;

namespace XPlane10
{
    internal class EnqueuedCommand
    {
        public string cmdName;
        public long cmdRef;
        public XCommandType cmdType;
        public override string ToString()
        {
            return $"Command {cmdName} Type {cmdType}";
        }
    }
}
