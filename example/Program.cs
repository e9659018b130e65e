/*
 * Runs one update check between a server folder and a local folder, printing progress and per-file
 * errors through the updater's events. When updates are needed it starts the holding-directory
 * helper that sits beside this executable. It passes the helper the holding directory, the local
 * folder, this program's path and its own two arguments, so the helper can restart it the same
 * way. Main then returns and the process ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using IOT.Common.Update;

namespace IOT.Common.Update.Example
{
    /// <summary>
    /// Plays the application that updates itself: Example SERVERDIR LOCALDIR
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string serverDir = args[0];
            string localDir = args[1];
            var updater = new UpdateUtility(serverDir, localDir);
            // {0,3} right-aligns the percentage in three columns, so 5 prints as "  5%".
            updater.StatusUpdated += (sender, e) => Console.WriteLine("{0,3}% {1}", e.ProgressPercentage, e.UserState);
            updater.FileUpdateError += (sender, e) => Console.WriteLine("Error: {0}", e.Status);

            UpdateStatus status = updater.HasUnappliedUpdates();
            Console.WriteLine(status);

            if (status == UpdateStatus.UpdatesNeeded)
            {
                // Files were staged: the helper moves them in once this program has closed, then
                // starts it again.
                var helper = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "HoldingDirectoryUpdater"));
                helper.ArgumentList.Add("/h=" + updater.HoldingDirectory);
                helper.ArgumentList.Add("/l=" + localDir);
                helper.ArgumentList.Add("/app=" + Environment.ProcessPath);
                helper.ArgumentList.Add(string.Format("/args=\"{0}\" \"{1}\"", serverDir, localDir));
                // Main returns right after this call, and the helper waits for this process to
                // exit before it moves anything.
                Process.Start(helper);
            }
            else if (status == UpdateStatus.UpdatesFailed)
            {
                Console.WriteLine(updater.ErrorMsg);
                updater.WriteLogFile();
            }
        }
    }
}
