/*
 * Declares a class that holds no members and has no behavior.
 */
namespace NetworkingDataContracts.GamePlugin
{
    public class XConfig
    {
    }
}
