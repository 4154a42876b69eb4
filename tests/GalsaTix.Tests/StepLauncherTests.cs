/*
 * Tests StepLauncher both as a separate process and through its non-public Main, called by
 * reflection on the assembly that holds Extensions. Its arguments are a process id to wait for,
 * then pairs of program and arguments. A shell log file records which commands ran and in what
 * order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using StepLauncher;
using Xunit;

namespace GalsaTix.Tests
{
    public class StepLauncherTests
    {
        private static void RunMain(params string[] args)
        {
            typeof(Extensions).Assembly.GetType("StepLauncher.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args });
        }

        private static string Append(string text, string file)
        {
            // Builds a sh -c argument that appends the text as one line to the file.
            return $"-c \"echo {text} >> '{file}'\"";
        }

        [Fact]
        public void StepLauncherWaitsForAProcessNotItsOwnRunsEachPairInTurnAndStartsTheLast()
        {
            var log = Path.GetTempFileName();
            var waited = Process.Start("/bin/sh", $"-c \"sleep 1; echo waited >> '{log}'\"");

            // The first argument is the id of the sleeping shell; it is followed by three program
            // and argument pairs, with sleeps set so that finishing order differs from starting
            // order if they ran at once.
            var launcher = Process.Start(new ProcessStartInfo(typeof(Extensions).Assembly.Location,
                $@"{waited.Id} ""/bin/sh"" ""-c 'sleep 0.3; echo first >> {log}'"" ""/bin/sh"" ""-c 'echo second >> {log}'"" ""/bin/sh"" ""-c 'sleep 0.5; echo last >> {log}'""")
            {
                CreateNoWindow = true,
            });
            Assert.True(launcher.WaitForExit(10000));

            Assert.True(waited.HasExited);
            // By the time the launcher exits, the log already holds the waited line and the first
            // two pairs in turn, even though the first pair sleeps. The last pair has been started
            // but not waited for.
            Assert.Equal(new[] { "waited", "first", "second" }, File.ReadAllLines(log));
            // Polls up to 50 times at 100 ms intervals, so up to five seconds, for the fourth line
            // written by the last pair.
            for (var i = 0; i < 50 && File.ReadAllLines(log).Length < 4; i++)
                Thread.Sleep(100);
            Assert.Equal("last", File.ReadAllLines(log).Last());
        }

        [Fact]
        public void PartitionRefusesSizeZeroAndKeepsAnOddTrailingPath()
        {
            // Partition is enumerated lazily, so the exception appears only when ToList enumerates
            // it.
            Assert.Throws<ArgumentOutOfRangeException>(() => new[] { "a" }.Partition(0).ToList());
            Assert.Equal(new[] { new[] { "a", "b" }, new[] { "c" } }, new[] { "a", "b", "c" }.Partition(2));

            var log = Path.GetTempFileName();
            // Process id 0 and a trailing "/bin/sh" with no arguments.
            RunMain("0", "/bin/sh", Append("first", log), "/bin/sh");

            Thread.Sleep(300);
            // 300 ms after Main returns, the log is still empty, so the pair before the unpaired
            // path has not run.
            Assert.Empty(File.ReadAllText(log));
        }
    }
}
