/*
 * Compares every file in a server folder with the same-named file in a local folder and, when
 * ApplyUpdates is set, copies new or changed files across. HasUnappliedUpdates is the entry point:
 * it checks both folders, then CheckDir runs a compare pass through FileNeedsUpdate followed by a
 * copy pass. A file that cannot be overwritten is staged in a per-application holding directory
 * instead, and the run reports UpdatesNeeded. A same-named file left there by an earlier run makes
 * the result UpdatesFailed until ResetFailedUpdate clears it. Progress and errors are raised as
 * events and also kept in an in-memory log that WriteLogFile saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;

namespace IOT.Common.Update
{
    public class UpdateUtility
    {
        /// <summary>
        /// Chunk size for the byte comparison: 2 MiB (2 × 1024 × 1024 bytes).
        /// </summary>
        private const int batchSize = 2097152;

        public UpdateUtility(string HomeDir, string LocalDir)
        {
            // The holding directory is LocalApplicationData\<entry assembly name>\Updates, e.g.
            // ...\Foo\Updates for Foo.exe. Assigning it through the property creates the folder at
            // once.
            HoldingDirectory = Path.Combine(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)), @"Updates");
            ApplyUpdates = true;
            ServerDir = HomeDir;
            this.LocalDir = LocalDir;
        }

        private string _holdingDirectory;
        public string HoldingDirectory 
        {
            get { return _holdingDirectory; }
            // Setting the path creates the directory if it is absent, so later copies into it and
            // listings of it can assume it exists.
            set
            {
                _holdingDirectory = value;
                if (!Directory.Exists(_holdingDirectory))
                {
                    Directory.CreateDirectory(_holdingDirectory);
                }
            }
        }

        /// <summary>
        /// True by default. When it is false, CheckDir only compares and reports UpdatesNeeded or
        /// UpdatesApplied without copying anything.
        /// </summary>
        public bool ApplyUpdates { get; set; }

        /// <summary>
        /// Holds only the most recent error: each new failure overwrites it, and a successful run
        /// never clears it.
        /// </summary>
        public string ErrorMsg { get; protected set; }

        protected string ServerDir { get; set; }

        protected string LocalDir { get; set; }

        public event EventHandler<ProgressChangedEventArgs> StatusUpdated;

        public event EventHandler<StatusEventArgs> FileUpdateError;

        protected StringBuilder log = new StringBuilder();

        public UpdateStatus HasUnappliedUpdates()
        {
            // Starts as UpdatesFailed, so a missing server folder or an unusable local folder
            // returns that value.
            UpdateStatus uStatus = UpdateStatus.UpdatesFailed;

            if (!Directory.Exists(ServerDir))
            {
                ErrorMsg = string.Format("Server directory {0} does not exist.", ServerDir);
                AddLogEntry(ErrorMsg);
            }
            else
            {
                // A missing local folder is created rather than treated as an error.
                if (!Directory.Exists(LocalDir))
                {
                    Directory.CreateDirectory(LocalDir);
                }

                if (!Directory.Exists(LocalDir))
                {
                    ErrorMsg = string.Format("Local directory {0} does not exist.", LocalDir);
                    AddLogEntry(ErrorMsg);
                }
                else
                {
                    DirectoryInfo ServerInfo = new DirectoryInfo(ServerDir);
                    DirectoryInfo LocalInfo = new DirectoryInfo(LocalDir);
                    OnStatusUpdated("Checking folder : " + ServerInfo.FullName, 0, 0);

                    uStatus = CheckDir(ServerInfo.FullName, LocalInfo.FullName);
                    // In check-only mode a failure can come only from CheckDir's exception
                    // handler, such as an unreadable file, and it is reported as UpdatesNeeded
                    // instead.
                    if (uStatus == UpdateStatus.UpdatesFailed && !ApplyUpdates)
                    {
                        uStatus = UpdateStatus.UpdatesNeeded;
                    }
                }
            }
            return uStatus;
        }

        private UpdateStatus CheckDir(string sourceDir, string destinationDir)
        {
            UpdateStatus result = UpdateStatus.UpdatesApplied;
            try
            {
                // The first pass only decides which files differ. Nothing is copied until every
                // file has been checked, so a comparison error leaves the local folder untouched.
                List<string> filesToBeUpdated = GetFileList(sourceDir);
                List<string> serverFilesToBeCopied = new List<string>();
                int i = 0;
                //Add all the files to a queue to compare local and server files
                foreach (string file in filesToBeUpdated)
                {
                    OnStatusUpdated("Checking file : " + file, ++i, filesToBeUpdated.Count);

                    if (FileNeedsUpdate(file, destinationDir))
                    {
                        serverFilesToBeCopied.Add(file);
                    }
                }

                //if needed copy any new or different files to updated directory
                if (ApplyUpdates)
                {
                    // The counter restarts so that copy progress runs from 1 to the number of
                    // files to copy.
                    i = 0;
                    foreach (string file in serverFilesToBeCopied)
                    {
                        OnStatusUpdated(string.Format("Copying file {0} to {1}", Path.GetFileName(file), destinationDir), ++i, serverFilesToBeCopied.Count);
                        string DestFile = Path.Combine(destinationDir, Path.GetFileName(file));
                        try
                        {
                            if (File.Exists(DestFile))
                            {
                                // Clears attributes such as read-only so the overwriting copy
                                // below is not refused for that reason. Any failure here is
                                // ignored and left for the copy to report.
                                File.SetAttributes(DestFile, FileAttributes.Normal);
                            }
                        }
                        catch {}

                        try
                        {
                            File.Copy(file, DestFile, true);
                        }
                        catch
                        {
                            // A failed copy downgrades UpdatesApplied to UpdatesNeeded but never
                            // lifts an earlier UpdatesFailed back up.
                            if (result == UpdateStatus.UpdatesApplied)
                            {
                                result = UpdateStatus.UpdatesNeeded;
                            }
                            DestFile = Path.Combine(HoldingDirectory, Path.GetFileName(file));
                            // A same-named file already in the holding directory is treated as an
                            // earlier update that was never applied. This file is not staged
                            // again, and the whole run reports UpdatesFailed.
                            if (File.Exists(DestFile))
                            {
                                OnFileUpdateError(string.Format("Unable to copy file {0}: Previous Update failed", Path.GetFileName(file)));
                                result = UpdateStatus.UpdatesFailed;
                            }
                            else
                            {
                                try
                                {
                                    // If staging succeeds the result stays UpdatesNeeded, and the
                                    // new version waits in the holding directory.
                                    File.Copy(file, DestFile, true);
                                }
                                catch (Exception ex)
                                {
                                    OnFileUpdateError(string.Format("Unable to copy file {0}: {1}", Path.GetFileName(file), ex.Message));
                                    result = UpdateStatus.UpdatesFailed;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Check-only result: any differing file means UpdatesNeeded. For example, 2 of
                    // 10 files changed gives UpdatesNeeded, and none changed gives UpdatesApplied.
                    result = (serverFilesToBeCopied.Count > 0) ? UpdateStatus.UpdatesNeeded : UpdateStatus.UpdatesApplied;
                }
            }
            catch (Exception ex)
            {
                // Errors from listing the server folder or from comparing a file end up here. They
                // abandon the rest of the run, including files not yet copied.
                ErrorMsg = ex.Message;
                AddLogEntry(ex);
                result = UpdateStatus.UpdatesFailed;
            }

            return result;
        }

        /// <summary>
        /// Decides per file, matching by file name only. A missing local copy always needs
        /// updating. A .config file (extension in any case) needs it only when the server copy was
        /// written later, so a local config with a newer time is kept. Any other file needs it when
        /// write time or length differ, and otherwise only if the contents differ.
        /// </summary>
        public bool FileNeedsUpdate(string serverFile, string destinationDir)
        {
            string destFile = Path.Combine(destinationDir, Path.GetFileName(serverFile));

            bool needsUpdate = false;

            if (!File.Exists(destFile))
            {
                this.AddLogEntry(string.Format("{0} does not exist", destFile));
                needsUpdate = true;
            }
            else
            {
                FileInfo ServerInfo = new FileInfo(serverFile);
                FileInfo LocalInfo = new FileInfo(destFile);

                if (Path.GetExtension(serverFile).ToLower() == ".config")
                {
                    if (ServerInfo.LastWriteTimeUtc > LocalInfo.LastWriteTimeUtc)
                        needsUpdate = true;
                }
                else
                {
                    if ((ServerInfo.LastWriteTimeUtc != LocalInfo.LastWriteTimeUtc) || (ServerInfo.Length != LocalInfo.Length))
                    {
                        AddLogEntry(string.Format("Server write time: {0}\tLocal write time: {1}", ServerInfo.LastWriteTimeUtc, LocalInfo.LastWriteTimeUtc));
                        AddLogEntry(string.Format("Server length: {0}\tLocal length: {1}", ServerInfo.Length, LocalInfo.Length));
                        needsUpdate = true;
                    }
                    else
                    {
                        // Write time and length match, so the contents are compared in chunks as a
                        // last check.
                        needsUpdate = DiffFilesByteComparison(ServerInfo, LocalInfo);
                    }
                }
            }
            return needsUpdate;
        }

        private List<string> GetFileList(string Dir)
        {
            return GetFileList(Dir, true);
        }

        private List<string> GetFileList(string Dir, bool KeepPath)
        {
            List<string> result = new List<string>();
            try
            {
                DirectoryInfo dir = new DirectoryInfo(Dir);
                // Only top-level files are listed, and a file named exactly Thumbs.db is skipped;
                // this name comparison is case-sensitive.
                var tempList = dir.EnumerateFiles().Where<FileInfo>(fileInfo => { return !fileInfo.Name.Equals("Thumbs.db"); });
                if (KeepPath)
                {
                    result.AddRange(tempList.Select<FileInfo, string>(fileInfo => fileInfo.FullName));
                }
                else
                {
                    result.AddRange(tempList.Select<FileInfo, string>(fileInfo => fileInfo.Name));
                }
            }
            catch (Exception ex)
            {
                // A folder that cannot be listed is passed on to CheckDir, which reports
                // UpdatesFailed rather than an empty, up-to-date folder.
                ErrorMsg = ex.Message;
                throw;
            }

            return result;
        }

        private bool DiffFiles(string File1, string File2)
        {
            bool result = false;
            // Both MD5 hashes are computed on pool threads at the same time, and the method blocks
            // on both results. An exception from either surfaces wrapped in an AggregateException.
            Task<byte[]> serverHashTask = Task.Factory.StartNew<byte[]>(() => ComputeHash(File1));
            Task<byte[]> localHashTask = Task.Factory.StartNew<byte[]>(() => ComputeHash(File2));

            byte[] serverHash = serverHashTask.Result;
            byte[] localHash = localHashTask.Result;

            if (serverHash.LongLength != localHash.LongLength)
            {
                AddLogEntry(string.Format("Server hash length: {0}\tLocal hash length: {1}", serverHash.LongLength, localHash.LongLength));
                result = true;
            }
            else
            {
                result = !serverHash.SequenceEqual<byte>(localHash);
                if (result)
                {
                    AddLogEntry(string.Format("Server hash: {0}\tLocal hash: {1}", serverHash, localHash));
                }
            }
            return result;
        }

        private bool DiffFilesByteComparison(FileInfo serverInfo, FileInfo localInfo)
        {
            long fileSize = localInfo.Length;

            // Splits the server length into 2 MiB batches that are checked in parallel. A
            // 5,000,000-byte file gives 5,000,000 / 2,097,152 = 2, plus 1, so batches 0 to 2 start
            // at 0, 2,097,152 and 4,194,304; the plus one covers the partial last batch. Any stops
            // as soon as one batch differs.
            return Enumerable.Range(0, (int)((serverInfo.Length / batchSize) + 1)).AsParallel<int>().Any<int>((batchNum) =>
            {
                long startPosition = (long)batchNum * batchSize;
                // A batch starting at or past the local length counts as equal. This covers the
                // extra batch when the length is an exact multiple of 2 MiB; FileNeedsUpdate only
                // calls this after the lengths have matched.
                if (startPosition >= fileSize)
                    return false;

                // Each batch opens its own pair of streams, so parallel batches never share a
                // stream position.
                using (FileStream localStream = localInfo.OpenRead())
                using (FileStream serverStream = serverInfo.OpenRead())
                {
                    Task<byte[]> localBytes = Task.Factory.StartNew<byte[]>(() => GetBytes(localStream, startPosition, batchSize));

                    Task<byte[]> serverBytes = Task.Factory.StartNew<byte[]>(() => GetBytes(serverStream, startPosition, batchSize));
                    return !localBytes.Result.SequenceEqual<byte>(serverBytes.Result);
                }
            });
        }

        /// <summary>
        /// Always returns a buffer of the full requested size, so the two buffers compared for a
        /// batch are equal in length.
        /// </summary>
        private static byte[] GetBytes(Stream stream, long startPosition, int batchSize)
        {
            byte[] bytes = new byte[batchSize];
            stream.Position = startPosition;
            stream.Read(bytes, 0, batchSize);
            return bytes;
        }

        /// <summary>
        /// Returns the 16-byte MD5 digest of the whole file as read from disk.
        /// </summary>
        internal static byte[] ComputeHash(string filename)
        {
            byte[] result = null;
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                MD5 hashProvider = new MD5CryptoServiceProvider();
                result = hashProvider.ComputeHash(stream);
                stream.Close();
            }
            return result;
        }

        internal void AddLogEntry(string status)
        {
            log.AppendLine(string.Format("{0} - {1}", DateTime.Now, status));
        }

        /// <summary>
        /// Logs the message and then walks inner exceptions recursively: every inner exception of
        /// an AggregateException, or else the single InnerException chain.
        /// </summary>
        internal void AddLogEntry(Exception ex)
        {
            AddLogEntry(ex.Message);
            if (ex is AggregateException)
            {
                foreach (Exception innerEx in (ex as AggregateException).InnerExceptions)
                {
                    AddLogEntry(innerEx);
                }
            }
            else if (ex.InnerException != null)
            {
                AddLogEntry(ex.InnerException);
            }
        }

        public void WriteLogFile()
        {
            // Saved in the temp folder as the entry assembly's base name plus Updates_ and the
            // time to the minute (yyyyMMddHHmm). A second save in the same minute overwrites the
            // first.
            string logFile = Path.Combine(Path.GetTempPath(),
                string.Format("{0}Updates_{1:yyyyMMddHHmm}.log", Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location), DateTime.Now));

            WriteLogFile(logFile);
        }

        public void WriteLogFile(string fileName)
        {
            File.WriteAllText(fileName, log.ToString());
        }

        /// <summary>
        /// Deletes everything staged in the holding directory, which lets CheckDir stage files
        /// again instead of reporting a previous failed update. The first file that cannot be
        /// deleted ends the loop, and only that failure is logged.
        /// </summary>
        public void ResetFailedUpdate()
        {
            try
            {
                foreach (var file in Directory.GetFiles(HoldingDirectory))
                {
                    AddLogEntry(string.Format("Removing failed update for {0}", file));
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                AddLogEntry(string.Format("Reset failed: {0}", ex.Message));
            }
        }
        /// <summary>
        /// Every status goes to the log even when there are no subscribers. The percentage uses
        /// integer division, so item 3 of 8 gives 300 / 8 = 37, and an item count of zero gives 0,
        /// as for the initial folder message.
        /// </summary>
        protected virtual void OnStatusUpdated(string status, int currentItem, int itemCount)
        {
            AddLogEntry(status);

            if (StatusUpdated != null)
            {
                int percentComplete = 0;
                if(itemCount != 0)
                    percentComplete = (currentItem * 100)/itemCount;
                
                StatusUpdated(this, new ProgressChangedEventArgs(percentComplete, status));
            }
        }

        /// <summary>
        /// Writes the error to the log and to ErrorMsg before notifying subscribers, so ErrorMsg
        /// shows the last reported file error.
        /// </summary>
        protected virtual void OnFileUpdateError(string status)
        {
            AddLogEntry(status);
            this.ErrorMsg = status;
            if (FileUpdateError != null)
            {
                FileUpdateError(this, new StatusEventArgs(status));
            }
        }
    }

    /// <summary>
    /// Outcome of a check or update run: everything is current, changes are still pending or
    /// staged, or the run failed.
    /// </summary>
    public enum UpdateStatus
    {
        UpdatesApplied, UpdatesNeeded, UpdatesFailed
    }
}
