/*
 * Declares a contract with one member that returns a name as a string.
 */
namespace NetworkingDataContracts.GamePlugin
{
    public interface IXDataModel
    {
        string GetName();
    }
}
