using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ProcessCommunication.Tests
{
    public class LoggerTests
    {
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
            // The folder that FileLogger's constructor names, which the game creates.
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "") + "LocalLow/ValvoLio/Outcore/";
            Directory.CreateDirectory(folder);
            var name = "test_" + Guid.NewGuid().ToString("N");
            File.WriteAllText(folder + name + ".log", "earlier run" + Environment.NewLine);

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

            var lines = File.ReadAllLines(folder + name + ".log");
            File.Delete(folder + name + ".log");
            Assert.Equal(300, lines.Length);
            Assert.Equal(100, lines.Count(line => line == "error: bad"));
            Assert.Equal(100, lines.Count(line => line == "warning: odd"));
            Assert.Equal(100, lines.Distinct().Count(line => line.StartsWith("line ")));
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

            Assert.Equal("plain" + Environment.NewLine + "error: bad" + Environment.NewLine + "warning: odd" + Environment.NewLine, console);
        }
    }
}
