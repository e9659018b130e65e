/*
 * Tests the holding-directory helper by running it as its own process. Each test stages files in a
 * temporary folder, runs the helper with command-line switches and then checks the folders. Run
 * points TMPDIR at that folder, so any log the helper writes lands there and is deleted with it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IOT.Common.Update.Tests
{
    public class HoldingDirectoryUpdaterTests
    {
        // Runs the program as its users do: a process of its own, with real arguments.
        private static string Run(TempDir dir, params string[] args)
        {
            // Standard output is redirected so Run can hand back what the helper printed, which
            // the help test checks.
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "HoldingDirectoryUpdater")) { RedirectStandardOutput = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["TMPDIR"] = dir.Path;
            using var process = Process.Start(info);
            // Output is read to the end before waiting, so the helper never blocks on a full
            // output pipe.
            string output = process.StandardOutput.ReadToEnd();
            // The test fails, rather than hanging, if the helper runs for more than 90 seconds.
            Assert.True(process.WaitForExit(90000));
            return output;
        }

        /// <summary>
        /// Holding gets a.txt with "new" and local gets a.txt with "old", so reading "new" from
        /// local later proves the file moved.
        /// </summary>
        private static TempDir WithStagedFile(out string holding, out string local)
        {
            var dir = new TempDir();
            holding = Directory.CreateDirectory(dir.Sub("h")).FullName;
            local = Directory.CreateDirectory(dir.Sub("l")).FullName;
            File.WriteAllText(Path.Combine(holding, "a.txt"), "new");
            File.WriteAllText(Path.Combine(local, "a.txt"), "old");
            return dir;
        }

        [Fact]
        public void HelpPrintsUsageAndMovesNothing()
        {
            using var dir = WithStagedFile(out string holding, out string local);
            string output = Run(dir, "/h=" + holding, "/l=" + local, "/?");
            Assert.Contains("HoldingDirectoryUpdater /h=HOLDINGDIRECTORY /l=LOCALDIRECTORY", output);
            // With /? present nothing may move: local a.txt stays "old" and holding still has its
            // copy.
            Assert.Equal("old", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.True(File.Exists(Path.Combine(holding, "a.txt")));
        }

        [Fact]
        public void MovesEveryFileAndGoesOnPastOneThatFails()
        {
            using var dir = WithStagedFile(out string holding, out string local);
            File.WriteAllText(Path.Combine(holding, "b.txt"), "b");
            File.WriteAllText(Path.Combine(holding, "c.txt"), "c");
            // A folder standing where c.txt should go makes its copy fail.
            Directory.CreateDirectory(Path.Combine(local, "c.txt"));

            // The "-h:" form checks a second switch syntax next to "/l=".
            Run(dir, "-h:" + holding, "/l=" + local);

            Assert.Equal("new", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(local, "b.txt")));
            // Only c.txt is left in holding, so moved files leave holding and the one that failed
            // stays behind.
            Assert.Equal(new[] { Path.Combine(holding, "c.txt") }, Directory.GetFiles(holding));
        }

        [Fact]
        public void WaitsForTheApplicationThenMovesAndRestartsIt()
        {
            using var dir = WithStagedFile(out string holding, out string local);
            string app = dir.Sub("app" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string record = dir.Sub("record");
            // The application records what it was started with and whether the file had moved.
            File.WriteAllText(app, $"#!/bin/sh\necho \"$* $(cat '{local}/a.txt')\" >> '{record}'\n[ \"$1\" = first ] && sleep 2\nexit 0\n");
            File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var running = Process.Start(app, "first");

            var watch = Stopwatch.StartNew();
            Run(dir, "/h=" + holding, "/l=" + local, "/app=" + app, "/args=x y");

            Assert.True(running.HasExited);
            // At least a second passing shows the helper waited for the running application
            // instead of moving files at once.
            Assert.True(watch.ElapsedMilliseconds >= 1000);
            Assert.Equal("new", File.ReadAllText(Path.Combine(local, "a.txt")));
            // The restarted application runs on its own, so the record is polled up to 100 times,
            // 100 ms apart, for its second line.
            for (int i = 0; i < 100 && File.ReadAllLines(record).Length < 2; i++)
                Thread.Sleep(100);
            // "first old" shows the move came after the first run had read the file. "x y new"
            // shows the restart got the /args value and saw the moved file.
            Assert.Equal(new[] { "first old", "x y new" }, File.ReadAllLines(record));
        }

        [Fact]
        public void FailureWritesTheLogToTheTempFolder()
        {
            using var dir = new TempDir();
            Run(dir, "/app=/opt/myapp", "");
            // The log name starts with "myapp", the file name taken from the /app path, and ends
            // in twelve digits.
            string log = Assert.Single(Directory.GetFiles(dir.Path, "myappHoldingDirectoryUpdates_*.log"));
            Assert.Matches(@"_\d{12}\.log$", log);
            Assert.Contains("Index was outside the bounds", File.ReadAllText(log));
        }
    }
}
