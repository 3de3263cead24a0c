/*
 * Provides the utility side's test doubles: a logger that records lines for later counting and,
 * built on it, a utility that runs its own manager, records every message it processes and chooses
 * per id whether to answer now, hold the message or have it offered again. Both derive from
 * MarshalByRefObject, so a test in another domain reaches them through proxies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProcessCommunication.Tests
{
    /// <summary>
    /// Keeps every line logged to it, so a test can tell what a manager did.
    /// </summary>
    public class RecordingLogger : MarshalByRefObject, ILogger
    {
        readonly List<string> _lines = new List<string>();

        public void Log(string message)
        {
            // Log and Count both lock the list, so lines added on one thread and counted on
            // another don't clash.
            lock (_lines) _lines.Add(message);
        }

        public void LogError(string message) => Log("error: " + message);

        public void LogWarning(string message) => Log("warning: " + message);

        public int Count(string text)
        {
            // Counts lines containing text, so prefixed lines such as "error: ..." match too.
            lock (_lines) return _lines.Count(line => line.Contains(text));
        }
    }

    /// <summary>
    /// The utility process's side, created in a second AppDomain: it answers a request with its
    /// data in upper case, keeps id 3 for a later reply and offers id 4 three times before it answers.
    /// </summary>
    public class UtilitySide : RecordingLogger
    {
        readonly ProcessCommunicationManager _manager = new ProcessCommunicationManager();
        readonly List<string> _seen = new List<string>();
        MessageToClient _held;

        public void Start(string inputMappedFileName, string outputMappedFileName)
        {
            var settings = new ProcessCommunicationManager.Settings
            {
                inputMappedFileName = inputMappedFileName,
                outputMappedFileName = outputMappedFileName,
            };
            // Passes itself as the logger, so Count reports this manager's lines.
            _manager.Initialize("utility", settings, Process, this, false);
            _manager.StartRunning();
        }

        ProcessCommunicationManager.MessageProcessResult Process(ProcessCommunicationManager manager, MessageToClient message)
        {
            // Recorded before upper-casing, e.g. 1 <guid> "one"; message.data is JSON, so "one"
            // becomes "ONE" with its quotes.
            _seen.Add($"{message.messageId} {message.guid} {message.data}");
            message.data = message.data.ToUpper();
            if (message.messageId == 3)
            {
                _held = message;
                return ProcessCommunicationManager.MessageProcessResult.returnCallbackLaterAndDontAutoProcess;
            }
            if (message.messageId == 4 && Seen().Count(seen => seen.StartsWith("4 ")) < 3)
                return ProcessCommunicationManager.MessageProcessResult.returnCallbackLaterAndKeepAutoProcessing;
            return ProcessCommunicationManager.MessageProcessResult.returnCallbackNow;
        }

        /// <summary>
        /// A copy, so callers get a snapshot even while Process keeps adding.
        /// </summary>
        public string[] Seen() => _seen.ToArray();

        public void Tick() => _manager.Tick();

        public void ReplyToHeldMessage() => _manager.AddCallbackToTheSendingQueue(_held);

        /// <summary>
        /// A fresh guid matches no pending request on the game's side.
        /// </summary>
        public void SendReplyNobodyWaitsFor() =>
            _manager.AddCallbackToTheSendingQueue(new MessageToClient { guid = Guid.NewGuid(), data = "\"stray\"" });

        public void Stop()
        {
            _manager.StopRunning();
            _manager.Deinitialize();
        }
    }
}
