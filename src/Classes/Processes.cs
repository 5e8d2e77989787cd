using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WELLELIN.Classes
{
    /// <summary>
    /// Provides global functions to check whether a process is running Dual Universe matching a specified
    /// executable path, and to run processes.
    /// </summary>
    static class Processes
    {
        /// <summary>
        /// Windows "API" mutex.
        /// </summary>
        private static Mutex s_gmutex;

        /// <summary>
        /// Release mutex if lock completes.
        /// </summary>
        public static void ReleaseMutex() {
            // This must only be called after a successful wait, because ReleaseMutex throws when
            // the calling thread does not own the mutex.
            s_gmutex.ReleaseMutex();
            s_gmutex.Close();
        }

        /// <summary>
        /// Try to lock the mutex without waiting.
        /// </summary>
        public static bool TryLockMutex() {
            // This throws if CreateMutex failed and left s_gmutex null.
            return s_gmutex.WaitOne(1);
        }

        /// <summary>
        /// Create a system mutex to ensure only one launcher instance runs at the same time.
        /// </summary>
        public static void CreateMutex() {
            try {
                string execpath = Process.GetCurrentProcess().MainModule.FileName;

                // Replace invalid characters ':' and '\' : WE have absolute path !!!
                execpath = execpath.Replace(":", "").Replace("\\", "-");
                // The Global\ prefix makes the mutex visible across all user sessions, not only
                // the current one.
                string global_obj = @"Global\" + execpath;

                s_gmutex = new Mutex(false, global_obj);
            }
            catch (Exception exc) {
                Logging.WriteLine("Could not create global mutex: " + exc.ToString());
            }
        }


        /// <summary>
        /// Will keep trying to acquire a system-wide mutex with the specified signature.
        /// </summary>
        public static void LockMutex() {
            CreateMutex();

            while (true) {
                try {
                    // Each wait blocks for 5 seconds before the retry prompt appears again.
                    if (s_gmutex.WaitOne(5000)) {
                        break;
                    }
                    else if (MessageBox.Show(Localization.MESSAGE_ALREADY_LAUNCHED_TRY_AGAIN, Consts.DialogTitle(), MessageBoxButtons.RetryCancel, MessageBoxIcon.Question) == DialogResult.Cancel) {
                        System.Environment.Exit(0);
                    }
                }
                catch {
                    // Any exception, including an abandoned mutex or a null mutex after a failed
                    // CreateMutex, ends the loop so the launcher starts anyway.
                    break;
                }
            }
        }

        /// <summary>
        /// Normalize path for comparison in HowManyProcessesRunning
        /// </summary>
        private static string NormalizePath(string path) {
            // Paths are compared case-insensitively and without trailing separators, matching
            // Windows path semantics.
            return Path.GetFullPath(path)
                       .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       .ToUpperInvariant();
        }

        /// <summary>
        /// Joins arguments into one command line, each quoted so that one with spaces stays whole.
        /// </summary>
        public static string JoinArguments(IEnumerable<string> arguments) {
            return string.Join(" ", arguments.Select(argument => $"\"{argument}\""));
        }

        /// <summary>
        /// Retrieve the number of processes matching the specified signature.
        /// </summary>
        public static int HowManyProcessesRunning(string processFilepath, int lookForMaxTimeout = 0, int maxCount = 1) {
            int processCount = 0;
            // The timeout is polled in 100 ms steps, so 1000 gives 11 checks, and 0 gives a single
            // check.
            int i = lookForMaxTimeout / 100;
            var progName = Path.GetFileNameWithoutExtension(processFilepath);

            while (i >= 0) {
                processCount = 0;

                Process[] processes = Process.GetProcessesByName(progName);

                foreach (var process in processes) {
                    try {
                        if (NormalizePath(process.MainModule.FileName) == NormalizePath(processFilepath)) {
                            processCount++;
                        }
                    } catch { // This check only works in admin mode: count the process
                        processCount++;
                    } finally {
                        process.Dispose();
                    }
                }

                // The loop stops as soon as fewer than maxCount matches are seen; otherwise it
                // keeps waiting until the polls run out and returns the last count.
                if (processCount < maxCount) {
                    break;
                }

                // Wait 100ms
                System.Threading.Thread.Sleep(100);

                i--;
            }

            return processCount;
        }

        /// <summary>
        /// Asynchronously run a shell command.
        /// See https://stackoverflow.com/a/470163 for reference.
        /// 
        /// This command relies on the Exited event, it will fail in case the executable requires UAC (since
        /// a wait is needed between the launch and the completion).
        /// </summary>
        public static async Task<int> RunProcessAsync(ProcessStartInfo startInfo, bool redirectOutput = false) {
            using (var process = new Process {
                StartInfo = startInfo,
                EnableRaisingEvents = true,
            }) {
                var tcs = new TaskCompletionSource<int>();

                // SetResult would throw if Exited fired twice; the task completes only through
                // this event.
                process.Exited += (s, ea) => tcs.SetResult(process.ExitCode);  

                if (redirectOutput) {
                    process.OutputDataReceived += (s, e) => Logging.WriteLine(e.Data);

                    process.ErrorDataReceived += (s, e) => Logging.WriteLine($"ERR: {e.Data}");  
                }

                if (!process.Start()) {
                    throw new InvalidOperationException("Could not start process: " + process?.ToString());
                }

                if (redirectOutput) {
                    // The asynchronous reads must begin only after Start, and only when
                    // redirection was requested.
                    process.BeginOutputReadLine();  
                    process.BeginErrorReadLine();   
                }

                // Awaiting inside the using block keeps the Process alive until it exits, so
                // ExitCode is still readable when the event fires.
                return await tcs.Task.ConfigureAwait(false);
            }
        }
    }
}
