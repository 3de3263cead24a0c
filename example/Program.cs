/*
 * Runs a game-side manager against a utility-side manager hosted in a second AppDomain, each
 * reading the shared region the other writes. Main sends a one-way note and one request per word,
 * then ticks its own manager until every reply arrives or five seconds pass, while the utility
 * ticks on its own thread and answers each word reversed. Teardown stops the utility's loop before
 * its manager, then the game's manager, then unloads the domain; the exit code is 0 only when each
 * word got its reply.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace ProcessCommunication.Example
{
    /// <summary>
    /// The utility process, in a second AppDomain standing in for the second process that the
    /// named maps and mutexes connect on Windows. It Ticks in its own loop and answers each word
    /// reversed.
    /// </summary>
    public class Utility : MarshalByRefObject
    {
        readonly ProcessCommunicationManager _manager = new ProcessCommunicationManager();
        /// <summary>
        /// Volatile so the loop thread sees the false that Stop writes from another thread.
        /// </summary>
        volatile bool _running = true;
        Thread _loop;

        public void Start()
        {
            // The names mirror the game's settings: the game's output region is this manager's
            // input and the other way round.
            var settings = new ProcessCommunicationManager.Settings { inputMappedFileName = "example_to_utility", outputMappedFileName = "example_to_game" };
            _manager.Initialize("utility", settings, OnMessage, new NullLogger(), false);
            _manager.StartRunning();
            _loop = new Thread(() =>
            {
                while (_running)
                {
                    _manager.Tick();
                    Thread.Sleep(10);
                }
            });
            _loop.Start();
        }

        ProcessCommunicationManager.MessageProcessResult OnMessage(ProcessCommunicationManager manager, MessageToClient message)
        {
            // message.data holds JSON, so the word is decoded, reversed by characters and encoded
            // again into the same message, e.g. "hello" goes back as "olleh".
            var word = JsonConvert.DeserializeObject<string>(message.data);
            Console.WriteLine($"utility received message {message.messageId}: {word}");
            message.data = JsonConvert.SerializeObject(new string(word.Reverse().ToArray()));
            return ProcessCommunicationManager.MessageProcessResult.returnCallbackNow;
        }

        public void Stop()
        {
            _running = false;
            // Join waits for the loop to finish its last Tick, so no Tick runs once StopRunning
            // and Deinitialize begin.
            _loop.Join();
            _manager.StopRunning();
            _manager.Deinitialize();
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            var words = args.Length > 0 ? args : new[] { "hello", "world" };
            var domain = AppDomain.CreateDomain("utility", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            var utility = (Utility)domain.CreateInstanceAndUnwrap(typeof(Utility).Assembly.FullName, typeof(Utility).FullName);
            var game = new ProcessCommunicationManager();
            var replies = 0;
            try
            {
                var settings = new ProcessCommunicationManager.Settings { inputMappedFileName = "example_to_game", outputMappedFileName = "example_to_utility" };
                game.Initialize("game", settings, (manager, message) => ProcessCommunicationManager.MessageProcessResult.returnCallbackNow, new ConsoleLogger(), false);
                game.StartRunning();
                utility.Start();

                // A one-way message: no callback, so the utility sends nothing back.
                game.SendMessage<string, string>(0, "starting");
                for (var i = 0; i < words.Length; i++)
                {
                    // Copied per iteration because a for loop's i is one variable shared by all
                    // iterations; a callback capturing it would see its value after the loop.
                    var word = words[i];
                    game.SendMessage<string, string>(i + 1, word, reply =>
                    {
                        Console.WriteLine($"game received reply to {word}: {reply}");
                        replies++;
                    });
                }

                var clock = Stopwatch.StartNew();
                while (replies < words.Length && clock.ElapsedMilliseconds < 5000)
                {
                    game.Tick();
                    Thread.Sleep(10);
                }
            }
            finally
            {
                utility.Stop();
                game.StopRunning();
                game.Deinitialize();
                AppDomain.Unload(domain);
            }
            // replies counts only callbacks that ran, so a timeout after one of two words gives 1.
            return replies == words.Length ? 0 : 1;
        }
    }
}
