/*
 * Tests the three loggers by capturing console output: FileLogger must replace an earlier file and
 * keep every line written concurrently, ConsoleLogger must prefix errors and warnings, and
 * NullLogger must print nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace ProcessCommunication.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Redirects Console.Out to a buffer while log runs and restores it in finally, so a
        /// throwing action can't leave later code writing into the buffer.
        /// </summary>
        static string Capture(Action log)
        {
            var console = new StringWriter();
            var original = Console.Out;
            Console.SetOut(console);
            try
            {
                log();
            }
            finally
            {
                Console.SetOut(original);
            }
            return console.ToString();
        }

        [Fact]
        public void FileLoggerReplacesAnEarlierFileAndKeepsEveryLine()
        {
            // The game creates the folder that FileLogger's constructor names.
            var name = "test_" + Guid.NewGuid().ToString("N");
            // Reads the private _path from a throwaway instance so the test knows where the logger
            // writes before any logging starts.
            var path = (string)typeof(FileLogger).GetField("_path", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new FileLogger(name));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "earlier run" + Environment.NewLine);

            var console = Capture(() =>
            {
                var logger = new FileLogger(name);
                Parallel.For(0, 100, i =>
                {
                    logger.Log("line " + i);
                    logger.LogError("bad");
                    logger.LogWarning("odd");
                });
            });

            var lines = File.ReadAllLines(path);
            File.Delete(path);
            // Exactly 300 lines, three for each of the 100 iterations, shows the earlier line is
            // gone and no concurrent write was lost.
            Assert.Equal(300, lines.Length);
            Assert.Equal(100, lines.Count(line => line == "error: bad"));
            Assert.Equal(100, lines.Count(line => line == "warning: odd"));
            Assert.Equal(100, lines.Distinct().Count(line => line.StartsWith("line ")));
            // Both sides are sorted because Parallel.For gives no order; this checks the console
            // got exactly the file's lines.
            Assert.Equal(lines.OrderBy(line => line), console.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).OrderBy(line => line));
        }

        [Fact]
        public void ConsoleLoggerPrefixesAndNullLoggerPrintsNothing()
        {
            var console = Capture(() =>
            {
                foreach (ILogger logger in new ILogger[] { new NullLogger(), new ConsoleLogger() })
                {
                    logger.Log("plain");
                    logger.LogError("bad");
                    logger.LogWarning("odd");
                }
            });

            // NullLogger runs first, so any output from it would lead the string.
            Assert.Equal("plain" + Environment.NewLine + "error: bad" + Environment.NewLine + "warning: odd" + Environment.NewLine, console);
        }
    }
}
