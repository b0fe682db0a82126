/*
 * Priority and severity levels that an ISPADEventArgs event carries.
 */
namespace IXROREN.neXt.Interfaces
{
    public enum EventPriority
    {
        Low = 0,
        Normal
    }

    public enum EventSeverity
    {
        Normal = 0,
        Info
    }
}
