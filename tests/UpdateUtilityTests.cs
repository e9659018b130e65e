using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace IOT.Common.Update.Tests
{
    public class UpdateUtilityTests : IDisposable
    {
        private readonly TempDir dir = new TempDir();
        private readonly string server;
        private readonly string local;
        private readonly List<string> errors = new List<string>();

        public UpdateUtilityTests()
        {
            server = Directory.CreateDirectory(dir.Sub("server")).FullName;
            // Left uncreated: applying has to create it, and tests that write local files first
            // create it themselves.
            local = dir.Sub("local");
        }

        public void Dispose() => dir.Dispose();

        private UpdateUtility NewUtility(string serverDir = null)
        {
            // Staged files go under the temporary folder, so Dispose removes them too.
            var utility = new UpdateUtility(serverDir ?? server, local) { HoldingDirectory = dir.Sub("holding") };
            utility.FileUpdateError += (sender, e) => errors.Add(e.Status);
            return utility;
        }

        private string Server(string name, string text)
        {
            string path = Path.Combine(server, name);
            File.WriteAllText(path, text);
            return path;
        }

        private string Local(string name) => Path.Combine(local, name);

        [Fact]
        public void CheckCopiesNothingAndSaysWhetherUpdatesAreNeeded()
        {
            Server("a.dll", "a");
            var check = NewUtility();
            // Check only: reports whether updates are needed without copying.
            check.ApplyUpdates = false;
            Assert.Equal(UpdateStatus.UpdatesNeeded, check.HasUnappliedUpdates());
            Assert.False(File.Exists(Local("a.dll")));

            Assert.Equal(UpdateStatus.UpdatesApplied, NewUtility().HasUnappliedUpdates());
            // The same instance checks again rather than reusing its first answer.
            Assert.Equal(UpdateStatus.UpdatesApplied, check.HasUnappliedUpdates());
        }

        [Fact]
        public void MissingServerFolderFails()
        {
            var utility = NewUtility(dir.Sub("missing"));
            Assert.Equal(UpdateStatus.UpdatesFailed, utility.HasUnappliedUpdates());
            Assert.Contains("missing", utility.ErrorMsg);

            // A server folder that cannot be listed, here one that vanishes once the check has
            // begun, fails too instead of passing as up to date.
            string vanishing = Directory.CreateDirectory(dir.Sub("vanishing")).FullName;
            var unlisted = NewUtility(vanishing);
            // The folder is deleted after the existence check has passed, so the later listing
            // fails.
            unlisted.StatusUpdated += (sender, e) => Directory.Delete(vanishing);
            Assert.Equal(UpdateStatus.UpdatesFailed, unlisted.HasUnappliedUpdates());
            Assert.Contains("vanishing", unlisted.ErrorMsg);
        }

        [Fact]
        public void ApplyCopiesNewAndChangedFilesButNotThumbsDb()
        {
            Server("a.dll", "a");
            Directory.CreateDirectory(local);
            File.WriteAllText(Local("b.dll"), "old");
            Server("b.dll", "new");
            Server("Thumbs.db", "cache");
            var utility = NewUtility();
            var progress = new List<int>();
            utility.StatusUpdated += (sender, e) => progress.Add(e.ProgressPercentage);

            Assert.Equal(UpdateStatus.UpdatesApplied, utility.HasUnappliedUpdates());
            Assert.Equal("a", File.ReadAllText(Local("a.dll")));
            Assert.Equal("new", File.ReadAllText(Local("b.dll")));
            Assert.False(File.Exists(Local("Thumbs.db")));
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void FileNeedsUpdateRules()
        {
            Directory.CreateDirectory(local);
            var utility = NewUtility();
            // A .config file is replaced only when the server copy is newer.
            string config = Server("app.config", "server");
            File.WriteAllText(Local("app.config"), "local edit");
            DateTime localEdit = File.GetLastWriteTimeUtc(Local("app.config"));
            // An older server copy leaves the local edit in place even though the contents differ.
            File.SetLastWriteTimeUtc(config, localEdit.AddHours(-1));
            Assert.False(utility.FileNeedsUpdate(config, local));
            File.SetLastWriteTimeUtc(config, localEdit.AddHours(1));
            Assert.True(utility.FileNeedsUpdate(config, local));

            // Same write time and length: a byte that differs in the second 2 MB batch is found.
            byte[] bytes = new byte[2097152 + 100];
            string big = Path.Combine(server, "big.bin");
            File.WriteAllBytes(Local("big.bin"), bytes);
            DateTime localWrite = File.GetLastWriteTimeUtc(Local("big.bin"));
            void WriteServerCopy()
            {
                File.WriteAllBytes(big, bytes);
                // Matching write times keep the timestamp from deciding, so only the contents can
                // tell the copies apart.
                File.SetLastWriteTimeUtc(big, localWrite);
            }
            WriteServerCopy();
            Assert.False(utility.FileNeedsUpdate(big, local));
            bytes[2097152 + 50] = 1;
            WriteServerCopy();
            Assert.True(utility.FileNeedsUpdate(big, local));
        }

        [Fact]
        public void LockedFileIsStagedOnceThenFailsUntilReset()
        {
            Directory.CreateDirectory(local);
            File.WriteAllText(Local("app.dll"), "running");
            Server("app.dll", "new version");
            string staged = Path.Combine(dir.Sub("holding"), "app.dll");
            // FileShare.None means the local copy cannot be replaced, so it is staged instead.
            using (new FileStream(Local("app.dll"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var utility = NewUtility();
                Assert.Equal(UpdateStatus.UpdatesNeeded, utility.HasUnappliedUpdates());
                Assert.Equal("new version", File.ReadAllText(staged));
                Assert.Empty(errors);

                // While the staged file is still pending, a second check fails and reports it
                // once.
                Assert.Equal(UpdateStatus.UpdatesFailed, utility.HasUnappliedUpdates());
                Assert.Contains("Previous Update failed", Assert.Single(errors));

                // Deleting the staged file lets the next check stage it again.
                utility.ResetFailedUpdate();
                Assert.False(File.Exists(staged));
                Assert.Equal(UpdateStatus.UpdatesNeeded, utility.HasUnappliedUpdates());
            }
            // The locked local file is never overwritten.
            Assert.Equal("running", File.ReadAllText(Local("app.dll")));
        }

        [Fact]
        public void WriteLogFileWritesWhatWasLogged()
        {
            var utility = NewUtility(dir.Sub("missing"));
            utility.HasUnappliedUpdates();
            utility.WriteLogFile(dir.Sub("given.log"));
            Assert.Contains("missing does not exist", File.ReadAllText(dir.Sub("given.log")));

            utility.WriteLogFile();
            // With no path the log goes to the system temp folder, so this test finds its own log
            // by content and deletes it.
            string log = Directory.GetFiles(Path.GetTempPath(), "*Updates_*.log")
                .Single(file => File.ReadAllText(file).Contains(dir.Sub("missing")));
            File.Delete(log);
        }
    }
}
