/*
 * Implements ILogger by writing each message to standard output, adding an "error: " or "warning:
 * " prefix for the two severity methods.
 */
using System;

namespace ProcessCommunication
{
    public class ConsoleLogger : ILogger
    {
        public void Log(string message)
        {
            Console.WriteLine(message);
        }

        public void LogError(string message)
        {
            Console.WriteLine("error: " + message);
        }

        public void LogWarning(string message)
        {
            Console.WriteLine("warning: " + message);
        }
    }
}
