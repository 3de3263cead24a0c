/*
 * Drives two ProcessCommunicationManager instances end to end: the game's in the test's domain and
 * the utility's in a second AppDomain through UtilitySide, each reading the region the other
 * writes. Each test starts what it needs, queues requests whose replies collect per id, then polls
 * with TickUntil, which ticks both managers on the test thread until a condition holds or five
 * seconds pass. Tests cover reply routing, one-way and negative ids, deferred and repeated
 * processing, a held lock, restart with resend, the process watchdog and clearing. Tests in the
 * assembly run one at a time, since they share process-wide state such as Console.Out and an
 * environment variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProcessCommunication.Tests
{
    /// <summary>
    /// The game's manager runs here; the utility's runs in a second AppDomain, as a second process
    /// would on Windows.
    /// </summary>
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets fresh region names and can't
        /// read messages left by another.
        /// </summary>
        readonly string _toUtility = "to_utility_" + Guid.NewGuid().ToString("N");
        readonly string _toGame = "to_game_" + Guid.NewGuid().ToString("N");
        readonly RecordingLogger _gameLog = new RecordingLogger();
        readonly ProcessCommunicationManager _game = new ProcessCommunicationManager();
        readonly Dictionary<int, List<string>> _replies = new Dictionary<int, List<string>>();
        AppDomain _domain;
        UtilitySide _utility;

        /// <summary>
        /// Callers may pass settings for other options; the region names are overwritten here in
        /// every case.
        /// </summary>
        void StartGame(ProcessCommunicationManager.Settings settings = null)
        {
            settings = settings ?? new ProcessCommunicationManager.Settings();
            settings.inputMappedFileName = _toGame;
            settings.outputMappedFileName = _toUtility;
            _game.Initialize("game", settings, (manager, message) => ProcessCommunicationManager.MessageProcessResult.returnCallbackNow, _gameLog, false);
            _game.StartRunning();
        }

        /// <summary>
        /// UtilitySide derives from MarshalByRefObject, so the unwrapped object is a proxy whose
        /// calls run in the new domain; it is stored so TickUntil and Dispose can reach it.
        /// </summary>
        UtilitySide StartUtility()
        {
            var assembly = typeof(UtilitySide).Assembly;
            _domain = AppDomain.CreateDomain("utility", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            _utility = (UtilitySide)_domain.CreateInstanceAndUnwrap(assembly.FullName, typeof(UtilitySide).FullName);
            _utility.Start(_toUtility, _toGame);
            return _utility;
        }

        void Request(int messageId, string data)
        {
            // The list exists before sending, so conditions can index _replies[id] at once;
            // appending each reply lets tests detect duplicates.
            _replies[messageId] = new List<string>();
            _game.SendMessage<string, string>(messageId, data, reply => _replies[messageId].Add(reply));
        }

        void TickUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Checked before each round, so a condition that never holds fails the test
                // instead of hanging it.
                Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
                _game.Tick();
                // Not _utility?.Tick(): that compiles to a plain call, which skips the proxy.
                if (_utility != null)
                    _utility.Tick();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The finally unloads the domain even when stopping a manager throws; _domain stays null
        /// in tests that never start the utility.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _game.StopRunning();
                _game.Deinitialize();
                if (_utility != null)
                    _utility.Stop();
            }
            finally
            {
                if (_domain != null)
                    AppDomain.Unload(_domain);
            }
        }

        [Fact]
        public void RequestGetsItsOwnReply()
        {
            StartGame();
            var utility = StartUtility();
            Request(1, "one");
            Request(2, "two");

            TickUntil(() => _replies[1].Count + _replies[2].Count == 2);

            Assert.Equal(new[] { "ONE" }, _replies[1]);
            Assert.Equal(new[] { "TWO" }, _replies[2]);
            // Seen entries are id, guid and JSON data; a request carries a non-empty guid, unlike
            // the one-way message tested below.
            Assert.Contains(utility.Seen(), seen => seen.StartsWith("1 ") && seen.EndsWith(" \"one\"") && !seen.Contains(Guid.Empty.ToString()));
        }

        [Fact]
        public void ManagerKeepsItsOwnLockWhenAnotherUsesOtherFiles()
        {
            var other = new ProcessCommunicationManager();
            // Named after the game's output region plus _mutex and created owned by this thread,
            // it stands in for the utility's lock.
            using (var utilityLock = new Mutex(true, _toUtility + "_mutex"))
            {
                StartGame();
                // If initializing this manager on other names touched the game's lock, the region
                // checked below would hold data.
                other.Initialize("other", new ProcessCommunicationManager.Settings { inputMappedFileName = _toGame + "_other", outputMappedFileName = _toUtility + "_other" }, null, _gameLog, false);
                Request(1, "one");
                // 300 ms gives the game's manager time to try writing request 1.
                Thread.Sleep(300);

                // The utility holds the lock on its region, so the game must not write there yet.
                using (var region = MemoryMappedFile.CreateOrOpen(_toUtility, 65535))
                using (var stream = region.CreateViewStream())
                    Assert.False(new StreamString(stream).DoesStreamContainData());
                // Released by its owning thread before the using disposes it, so the mutex isn't
                // left abandoned.
                utilityLock.ReleaseMutex();
            }
            other.Deinitialize();
        }

        [Fact]
        public void OneWayMessageGetsNoReply()
        {
            StartGame();
            var utility = StartUtility();
            _game.SendMessage<string, string>(7, "note");
            Request(1, "one");

            TickUntil(() => _replies[1].Count == 1);

            // A one-way message reaches the utility with Guid.Empty as its guid.
            Assert.Contains($"7 {Guid.Empty} \"note\"", utility.Seen());
            // The utility logs one send, its reply to id 1; id 7 produced none.
            Assert.Equal(1, utility.Count("sending message to target"));
        }

        [Fact]
        public void DeferredReplyWaitsForTheUtility()
        {
            StartGame();
            var utility = StartUtility();
            Request(3, "later");
            // Waiting until the utility has seen id 3 orders it before id 1.
            TickUntil(() => utility.Seen().Length == 1);
            Request(1, "now");
            TickUntil(() => _replies[1].Count == 1);
            // Id 1 was answered while id 3 still waits, so a held message doesn't block later
            // ones.
            Assert.Empty(_replies[3]);

            // The held message was already upper-cased by Process, so it goes back as LATER.
            utility.ReplyToHeldMessage();

            TickUntil(() => _replies[3].Count == 1);
            Assert.Equal("LATER", _replies[3][0]);
        }

        [Fact]
        public void KeptMessageIsOfferedAgainUntilAnswered()
        {
            StartGame();
            var utility = StartUtility();
            Request(4, "again");

            TickUntil(() => _replies[4].Count == 1);

            Assert.Equal("AGAIN", _replies[4][0]);
            // Three offers: Process counts the current one in Seen, so counts 1 and 2 keep it and
            // 3 answers it.
            Assert.Equal(3, utility.Seen().Length);
        }

        [Fact]
        public void MinusOneIsEchoedAndOtherNegativeIdsAreDropped()
        {
            StartGame();
            var utility = StartUtility();
            Request(-2, "dropped");
            Request(-1, "ping");

            TickUntil(() => _replies[-1].Count == 1);

            // Lower case and an empty Seen show -1 was answered without the utility's callback.
            Assert.Equal("ping", _replies[-1][0]);
            Assert.Empty(_replies[-2]);
            Assert.Empty(utility.Seen());
        }

        [Fact]
        public void RestartResendsPendingMessages()
        {
            StartGame();
            // Ids 10 to 29; no utility runs yet, so none can be answered before the restart.
            var ids = Enumerable.Range(10, 20).ToList();
            ids.ForEach(id => Request(id, "message"));
            // Waits for two sends so some messages are already written when the manager stops.
            TickUntil(() => _gameLog.Count("sending message to target") == 2);

            var pending = _game.StopAndGetRestartData(false);
            // All 20 come back, sent or not; sorting removes any order from the restart data.
            Assert.Equal(ids, pending.Select(message => message.messageId).OrderBy(id => id));

            _game.RestartAndResendMessages();
            StartUtility();
            TickUntil(() => _replies.Values.All(replies => replies.Count > 0));

            // One reply per id shows the resend caused no duplicate answers.
            Assert.All(_replies.Values, replies => Assert.Single(replies));
        }

        [Fact]
        public void WatchdogLaunchesTheTargetOnlyWhenItIsNotRunning()
        {
            var launches = Path.GetTempFileName();
            // Launched processes inherit this process's environment, so the stub can find the
            // file; each line read below is a process id.
            Environment.SetEnvironmentVariable("UTILITY_PROCESS_LOG", launches);
            // A process named sleep that runs about a second, to see whether the watchdog waits
            // for it.
            var running = Process.Start("sleep", "1");
            StartGame(new ProcessCommunicationManager.Settings
            {
                reopenTargetProcessIfClosed = true,
                targetProcessName = "sleep",
                targetProcessPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/utility-process.sh")),
                delayBetweenRestartAttempt = 100,
            });

            TickUntil(() => File.ReadAllLines(launches).Length > 0);
            // The first launch came only after the sleep process had ended.
            Assert.True(running.HasExited);
            var first = Process.GetProcessById(int.Parse(File.ReadAllLines(launches)[0]));

            TickUntil(() => File.ReadAllLines(launches).Length > 1);
            // The second launch followed the exit of the first launched process.
            Assert.True(first.HasExited);
            File.Delete(launches);
        }

        [Fact]
        public void ClearDiscardsUnreadMessagesInBothRegions()
        {
            _game.Initialize("game", new ProcessCommunicationManager.Settings { inputMappedFileName = _toGame, outputMappedFileName = _toUtility }, null, _gameLog, false);
            var regions = new[] { _toGame, _toUtility }.Select(name => MemoryMappedFile.CreateOrOpen(name, 65535)).ToList();
            foreach (var region in regions)
                using (var stream = region.CreateViewStream())
                    new StreamString(stream).WriteString("unread");

            // The game was only initialized, not started, so nothing reads the regions before they
            // are cleared.
            _game.ClearInputOutputMappedFiles();

            foreach (var region in regions)
                using (var stream = region.CreateViewStream())
                    Assert.False(new StreamString(stream).DoesStreamContainData());
        }

        [Fact]
        public void ReplyNobodyWaitsForIsLoggedAndChangesNothing()
        {
            StartGame();
            var utility = StartUtility();
            Request(3, "later");
            TickUntil(() => utility.Seen().Length == 1);

            utility.SendReplyNobodyWaitsFor();

            TickUntil(() => _gameLog.Count("received callback we're not waiting for") == 1);
            // One more game Tick after the log line, so a misrouted reply would have reached
            // _replies[3] by now.
            _game.Tick();
            Assert.Empty(_replies[3]);
            utility.ReplyToHeldMessage();
            TickUntil(() => _replies[3].Count == 1);
            Assert.Equal("LATER", _replies[3][0]);
        }
    }
}
