/*
 * Moves staged update files from a holding directory into a local directory and then relaunches an
 * application, all driven by command-line switches. Main parses the switches into static fields
 * and then runs a fixed sequence. It waits up to a minute for running copies of the application to
 * exit, copies each holding file over its local counterpart and deletes the original, then starts
 * the application again. Every step appends timestamped lines to a shared in-memory log, which is
 * written to the temp folder only when a file move fails or an exception reaches Main.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace IOT.Common.Update.UI
{
    public class MainEntry
    {
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                ParseArguments(args);
                if (displayHelp)
                {
                    DisplayHelp();
                }
                else
                {
                    // Files are moved only after the application has exited or the wait has timed
                    // out, and the application is started only after the move, so it starts with
                    // the new files.
                    WaitForAppToClose();
                    MoveFiles();
                    RestartProcess();
                    if (moveFailed)
                    {
                        WriteLogFile();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any step skips all remaining steps. For example, a missing
                // holding directory thrown from MoveFiles also means the application is not
                // restarted.
                AddLogEntry(ex.Message);
                // The log is written to disk when a file could not be moved or an exception
                // reaches Main.
                WriteLogFile();
            }
        }

        private static void RestartProcess()
        {
            // Without an /app switch nothing is started. /args is applied only when it is
            // non-empty; otherwise the process starts with no arguments.
            if (!string.IsNullOrEmpty(application))
            {
                Process process = new Process();
                AddLogEntry(string.Format("Starting {0} with {1}", application, arguments));
                process.EnableRaisingEvents = false;
                process.StartInfo.FileName = application;

                if (!string.IsNullOrEmpty(arguments))
                {
                    process.StartInfo.Arguments = arguments;
                }
                process.Start();
            }
        }

        private static void WaitForAppToClose()
        {
            if (!string.IsNullOrEmpty(application))
            {
                // Running instances are matched by file name without extension, e.g.
                // /app=C:\Tools\Foo.exe looks for processes named Foo.
                string processName = Path.GetFileNameWithoutExtension(application);
                bool allExited = true;
                // Polls every 250 ms until no matching process is running or one minute has
                // passed. On timeout the update proceeds anyway, with the application possibly
                // still running.
                DateTime timeout = DateTime.Now.AddMinutes(1);
                do
                {
                    var processes = Process.GetProcessesByName(processName);
                    if (processes.Any<Process>(currApp => !currApp.HasExited))
                    {
                        Thread.Sleep(250);
                        allExited = false;
                    }
                    else
                    {
                        allExited = true;
                    }
                    // Each poll gets fresh Process objects, so they are disposed on every pass.
                    foreach (Process process in processes)
                    {
                        process.Dispose();
                    }
                }
                while (!allExited && DateTime.Now <= timeout);
            }
        }

        private static void MoveFiles()
        {
            AddLogEntry(string.Format("Moving files from {0} to {1}", holdingDirectory, localDirectory));
            if (!string.IsNullOrEmpty(localDirectory) && !string.IsNullOrEmpty(holdingDirectory))
            {
                // Only files directly in the holding directory are moved, not subfolders. If
                // either directory switch is missing nothing is moved, though the log line above
                // is still written.
                foreach (string file in Directory.GetFiles(holdingDirectory))
                {
                    try
                    {
                       AddLogEntry(string.Format("Moving file from {0} to {1}", file, Path.Combine(localDirectory, Path.GetFileName(file))));
                        // Copying with overwrite and then deleting replaces an existing local
                        // file. If the copy throws, the delete is skipped and the file stays in
                        // the holding directory.
                        File.Copy(file, Path.Combine(localDirectory, Path.GetFileName(file)), true);
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        AddLogEntry(ex.Message);
                        // One failed file does not stop the loop; the flag only makes Main write
                        // the log once the application has been restarted.
                        moveFailed = true;
                    }
                }
            }
        }

        private static void ParseArguments(string[] args)
        {
            string[] separators = { "=", ":" };

            foreach (string arg in args)
            {
                // Splits at the first '=' or ':' only, so the value keeps any later separators:
                // /app:C:\Tools\Foo.exe gives key /app and value C:\Tools\Foo.exe. An empty
                // argument yields an empty array, so arr[0] throws and Main logs the exception.
                string[] arr = arg.Split(separators, 2, StringSplitOptions.RemoveEmptyEntries);
                // Keys match case-insensitively in either / or - form. Unknown keys and keys
                // without a value are ignored, and a repeated key keeps its last value.
                switch (arr[0].ToLower())
                {
                    case "/?":
                    case "-?":
                    case "/help":
                    case "-help":
                        displayHelp = true;
                        break;
                    case "/h":
                    case "-h":
                        if (arr.Length > 1)
                        {
                            holdingDirectory = arr[1];
                        }
                        break;
                    case "/l":
                    case "-l":
                        if (arr.Length > 1)
                        {
                            localDirectory = arr[1];
                        }
                        break;
                    case "/app":
                    case "-app":
                        if (arr.Length > 1)
                        {
                            application = arr[1];
                        }
                        break;
                    case "/args":
                    case "-args":
                        if (arr.Length > 1)
                        {
                            arguments = arr[1];
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private static void DisplayHelp()
        {
            Console.WriteLine("Restores a database from a backup file");
            Console.WriteLine();
            Console.WriteLine("HoldingDirectoryUpdater /h=HOLDINGDIRECTORY /l=LOCALDIRECTORY /app=APPLICATIONPATH [/args=APPLICATIONARGS]");
            Console.WriteLine();
            Console.WriteLine("/h\tThe direcory containing the files for the updates.");
            Console.WriteLine("/l\tThe directory to move the files to");
            Console.WriteLine("/app\tThe filename of the application to run");
            Console.WriteLine("/args\tThe arguments for the application");
        }

        /// <summary>
        /// ParseArguments fills these fields and the later steps in Main read them, so parsing must
        /// come first. The log collects entries from every step until WriteLogFile saves it.
        /// </summary>
        protected static StringBuilder log = new StringBuilder();
        private static string holdingDirectory   = string.Empty;
        private static string localDirectory = string.Empty;
        private static string application = string.Empty;
        private static string arguments = string.Empty;
        private static bool displayHelp = false;
        private static bool moveFailed = false;

        internal static void AddLogEntry(string status)
        {
            log.AppendLine(string.Format("{0} - {1}", DateTime.Now, status));
        }

        public static void WriteLogFile()
        {
            // The log goes to the temp folder under a name made of the application's base name,
            // HoldingDirectoryUpdates_ and the time to the minute (yyyyMMddHHmm), e.g.
            // FooHoldingDirectoryUpdates_ followed by that stamp. A second write in the same
            // minute overwrites the first.
            WriteLogFile( Path.Combine(Path.GetTempPath(),
                string.Format("{0}HoldingDirectoryUpdates_{1:yyyyMMddHHmm}.log", Path.GetFileNameWithoutExtension(application), DateTime.Now)));
        }

        public static void WriteLogFile(string fileName)
        {
            File.WriteAllText(fileName, log.ToString());
        }
    }
}
