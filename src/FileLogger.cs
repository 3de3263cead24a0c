/*
 * Logs to a per-name file under the user's application data folder, deleting any earlier file of
 * that name on construction so each run starts empty; each entry is appended under a write lock
 * and also echoed to the console.
 */
using System;
using System.IO;
using System.Threading;

namespace ProcessCommunication
{
    public class FileLogger : ILogger
    {
        string _path;
		bool _isWritingFile = false;
        ReaderWriterLockSlim lock_ = new ReaderWriterLockSlim();
        
        public FileLogger(string fileName)
        {
            _path =  Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            // Every "Roaming" in the path is removed before the fixed subfolder, the given name
            // and ".log" are appended; the path is built once and reused by every write.
            _path = _path.Replace("Roaming", "");//going through a little hack to get LocalLow
            _path += "LocalLow/ValvoLio/Outcore/" + fileName + ".log";
            if (File.Exists(_path))
            {
                System.IO.File.Delete(_path);
            }
        }

        public void Log(string message)
        {
            WriteToFile(message);
        }

        public void LogError(string message)
        {
            WriteToFile("error: " +message);
        }

        public void LogWarning(string message)
        {
            WriteToFile("warning: " +message);
        }
        
        void WriteToFile(string message) {

            lock_.EnterWriteLock();
            try
            {
                System.IO.File.AppendAllText(_path, message + Environment.NewLine);
                Console.WriteLine(message);
            }
            finally
            {
                lock_.ExitWriteLock();
            }
        }
    }
}
