/*
 * Implements ILogger with empty methods, discarding every message, for callers that want no log
 * output.
 */
namespace ProcessCommunication
{
    public class NullLogger : ILogger
    {
        public void Log(string message)
        {
        }

        public void LogError(string message)
        {
        }

        public void LogWarning(string message)
        {
        }
    }
}
