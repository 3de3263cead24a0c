/*
 * Defines the logging sink the communication manager writes to, with three severity levels.
 */
namespace ProcessCommunication
{
    public interface ILogger
    {
        void Log(string message);
        void LogWarning(string message);
        void LogError(string message);
    }
}
