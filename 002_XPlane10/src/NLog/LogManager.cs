/*
 * Returns a new Logger carrying the given name on every call.
 */
namespace NLog
{
    public static class LogManager
    {
        public static Logger GetLogger(string name)
        {
            return new Logger(name);
        }
    }
}
