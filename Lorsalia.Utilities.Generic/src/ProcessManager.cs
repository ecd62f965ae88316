/*
 * Launches external programs, optionally streams their output line by line through a filter into
 * TextWriters, and keeps each launched process inside a ProcessJob. Start builds and starts the
 * Process through StartProcess, then the constructor places it in a caller-supplied job or in a
 * new kill-on-close job. Run starts a process, waits with or without a timeout, and disposes the
 * manager, which goes through EnsureExited: that kills a still-running process, waits for it, and
 * disposes the job. The static helpers wait for or kill processes by name, and poll a process
 * until its main window has a title so the title can be replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Contains a process and a job to help kill child processes of that process if the
    /// process exits unexpectedly.
    /// </summary>
    public class ProcessManager : IDisposable
    {
        /// <summary>
        /// Sentinel exit code that Run returns when the process has not exited within the timeout.
        /// </summary>
        public static readonly int PROCESS_TIMEOUT = -12345;

        /// <summary>
        /// Native call used by SetMainWindowTitleAsync to change a window's caption.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowText(IntPtr hWnd, string text);

        public static ProcessManager Start(
            string executable,
            string cmdline = "",
            TextWriter? stdout = null,
            TextWriter? stderr = null,
            string? workingDirectory = null,
            EventWaitHandle? exitEvent = null,
            Action? onExit = null,
            ProcessPriorityClass priority = ProcessPriorityClass.BelowNormal,
            bool createConsoleWindow = false,
            bool? useShellExecute = null,
            ProcessJob? job = null,
            IDictionary<string, string>? setEnvironmentVariables = null,
            Func<string, string>? ioFilter = null,
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal)
        {
            // StartProcess starts the process before the constructor runs, so the process is
            // already running when it is assigned to the job.
            return new ProcessManager(
                StartProcess(executable, cmdline, stdout, stderr, workingDirectory,
                    exitEvent, onExit, priority, createConsoleWindow, useShellExecute, setEnvironmentVariables, ioFilter, windowStyle), job);
        }

        public static int Run(
            string executable,
            string cmdline,
            TextWriter? stdout = null,
            TextWriter? stderr = null,
            string? workingDirectory = null,
            ProcessPriorityClass priority = ProcessPriorityClass.BelowNormal,
            bool createConsoleWindow = false,
            int timeoutMilliseconds = 0,
            TimeSpan? timeout = null,
            ProcessJob? job = null,
            bool? useShellExecute = null,
            IDictionary<string, string>? setEnvironmentVariables = null,
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal)
        {

            // The result starts as the sentinel, so a wait that times out returns PROCESS_TIMEOUT
            // without changing it.
            int result = PROCESS_TIMEOUT;
            if (timeout != null)
            {
                // A TimeSpan, when given, overrides timeoutMilliseconds: 1.5 s becomes 1500. Zero
                // or a negative value means wait without a limit.
                timeoutMilliseconds = (int)timeout.Value.TotalMilliseconds;
            }

            // Leaving the using block disposes the manager. That kills a process still running
            // after a timed-out wait and closes the job.
            using (var manager = Start(executable, cmdline, stdout, stderr, workingDirectory, priority: priority, createConsoleWindow: createConsoleWindow, job: job, useShellExecute: useShellExecute, setEnvironmentVariables: setEnvironmentVariables, windowStyle: windowStyle))
            {
                if (timeoutMilliseconds <= 0)
                {
                    manager.Process.WaitForExit();
                    result = manager.Process.ExitCode;
                }
                else
                {
                    if (manager.Process.WaitForExit(timeoutMilliseconds))
                    {
                        result = manager.Process.ExitCode;
                    }
                }
            }
            return result;
        }

        public static int RunBatScript(string script, string cmdline, TextWriter? stdout, TextWriter? stderr)
        {
            // COMSPEC gives the path of the command interpreter. The assert requires it to be set
            // and to exist on disk.
            var comspec = Environment.GetEnvironmentVariable("COMSPEC");
            Debugging.AlwaysAssert(UtilityError.CannotFindCmdExe, !String.IsNullOrEmpty(comspec) && File.Exists(comspec));
            if (string.IsNullOrEmpty(script))
            {
                return ProcessManager.Run(comspec!, $"/c  {cmdline}", stdout, stderr);
            }
            else
            {
                // Quoting the script keeps paths with spaces intact: script run.bat with cmdline
                // -v gives /c "run.bat" -v.
                return ProcessManager.Run(comspec!, $"/c \"{script}\" {cmdline}", stdout, stderr);
            }
        }

        public Process Process { get; private set; }
        public ProcessJob? Job { get; private set; }

        //
        // Constructor
        // 
        public ProcessManager(Process process, ProcessJob? job = null)
        {
            this.Process = process;
            //The following job is closed when ProcessManager object is disposed of
            this.Job = job ?? new ProcessJob(0, true);

            try
            {
                Job.Add(process);
            }
            catch
            {
                // Only a job this constructor created is disposed here. A caller's job stays open
                // for the caller to manage.
                if (job == null)
                {
                    Job.Dispose();
                }
                Job = null;
                // A failed add is expected when the process has already exited, so the warning is
                // logged only when it is still running. In either case the manager continues with
                // Job set to null.
                if (!process.HasExited)
                {
                    Log.TraceWarning(Log.UTILS_TRACE_CATEGORY, "Warning: current process is already in a job so child process cannot be added");
                }
            }
        }

        /// <summary>
        /// The handler is attached before HasExited is checked, so an exit between the two steps
        /// still completes the task. TrySetResult ignores the second completion. Exited fires only
        /// if EnableRaisingEvents is true, which StartProcess sets.
        /// </summary>
        public Task ExitedAsync()
        {
            var tcs = new TaskCompletionSource<object?>();

            this.Process.Exited += (s, e) => tcs.TrySetResult(null);

            if (this.Process.HasExited)
                tcs.TrySetResult(null);

            return tcs.Task;
        }

        public static Process StartProcess(
            string executable,
            string cmdline = "",
            TextWriter? stdout = null,
            TextWriter? stderr = null,
            string? workingDirectory = null,
            EventWaitHandle? exitEvent = null,
            Action? onExit = null,
            ProcessPriorityClass priority = ProcessPriorityClass.BelowNormal,
            bool createConsoleWindow = false,
            bool? useShellExecute = null,
            IDictionary<string, string>? setEnvironmentVariables = null,
            Func<string, string>? ioFilter = null,
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal)
        {
            // A name that is not an existing file is looked up on the PATH. The assert fails if no
            // matching file is found there either.
            if (!File.Exists(executable))
            {
                var fileOnPath = FileUtilities.FindOnPath(executable);
                Debugging.AlwaysAssert(UtilityError.CannotFind, File.Exists(fileOnPath), executable);
                executable = fileOnPath;
            }
            var process = new Process();
            try
            {
                process.StartInfo.FileName = executable;
                process.StartInfo.Arguments = cmdline;
                process.StartInfo.WindowStyle = windowStyle;
                if (setEnvironmentVariables != null)
                {
                    foreach (var nv in setEnvironmentVariables)
                    {
                        process.StartInfo.EnvironmentVariables[nv.Key] = nv.Value;
                    }
                }
                // createConsoleWindow chooses defaults for UseShellExecute and CreateNoWindow. A
                // non-null useShellExecute overrides that default.
                if (createConsoleWindow)
                {
                    process.StartInfo.UseShellExecute = useShellExecute ?? true;
                    process.StartInfo.CreateNoWindow = false;
                }
                else
                {
                    process.StartInfo.UseShellExecute = useShellExecute ?? false;
                    process.StartInfo.CreateNoWindow = true;
                }


                // Without this, the Exited handlers added below would never be raised.
                process.EnableRaisingEvents = true;
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    process.StartInfo.WorkingDirectory = workingDirectory;
                }

                if (stderr != null)
                {
                    process.StartInfo.RedirectStandardError = true;
                    // Handlers are attached before Start so no output line is missed. Both streams
                    // use the same filter.
                    process.ErrorDataReceived += (sender, args) => HandleDataReceived(stderr, ioFilter, args);
                }
                if (stdout != null)
                {
                    process.StartInfo.RedirectStandardOutput = true;
                    process.OutputDataReceived += (sender, args) => HandleDataReceived(stdout, ioFilter, args);
                }

                if (exitEvent != null)
                {

                    process.Exited += (s, e) => exitEvent.Set();
                }

                if (onExit != null)
                {
                    process.Exited += (s, e) => onExit();
                }
                Log.TraceInformation(Log.UTILS_TRACE_CATEGORY, "Start process: {0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();
                //The following is done so, as in the case when running just a batch file.
                //Process can exit before we attempt to call this on the process.
                try
                {
                    // If these calls throw, the process is killed, the exception is rethrown, and
                    // the outer catch disposes the Process object.
                    if (process.StartInfo.RedirectStandardOutput) { process.BeginOutputReadLine(); }
                    // Asynchronous reading starts only for the streams that were redirected.
                    if (process.StartInfo.RedirectStandardError) { process.BeginErrorReadLine(); }
                    //In some cases a very quick exit happens so the following will throw exceptions:
                    //a process that has exited needs no priority, so that failure is ignored
                    try { if (!process.HasExited) { process.PriorityClass = priority; } }
                    catch (Exception) when (process.HasExited) { }
                }
                catch (Exception)
                {
                    // Kill failures are ignored so the original exception is the one that
                    // propagates.
                    try { process.Kill(); } catch { }
                    throw;
                }

                return process;
            }
            catch
            {
                // The Process object is disposed on any failure, including a failed Start, before
                // the exception goes to the caller.
                process.Dispose();
                throw;
            }
        }


        /// <summary>
        /// A null Data value marks the end of a stream and is skipped. A filter that returns null
        /// drops the line. Locking the writer keeps lines whole when stdout and stderr share one
        /// writer and their events arrive on different threads.
        /// </summary>
        private static void HandleDataReceived(TextWriter writer, Func<string, string>? ioFilter, DataReceivedEventArgs args)
        {
            if (args.Data != null && writer != null)
            {
                try
                {
                    string? newMsg = args.Data;
                    if (ioFilter != null)
                    {
                        newMsg = ioFilter(args.Data);
                    }
                    if (newMsg != null)
                    {
                        lock (writer)
                        {
                            writer.WriteLine(newMsg);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Polls every 250 ms. A numberExpected of 0 waits until no process has that name, and a
        /// positive value waits until at least that many are running: with 2 expected and 3
        /// running, it returns true. A negative value never matches, so the call returns false once
        /// maxTime has passed.
        /// </summary>
        public static bool WaitForProcess(string procName, TimeSpan maxTime, int numberExpected = 1)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed <= maxTime)
            {
                var processesCount = Process.GetProcessesByName(procName).Length;
                if (numberExpected == 0 && processesCount == 0)
                {
                    return true;
                }
                if (numberExpected > 0 && processesCount >= numberExpected)
                {
                    return true;
                }
                Lorsalia.Utilities.Generic.ThreadUtilities.GuaranteedSleep(250);
            }
            return false;
        }

        public void EnsureExited()
        {
            try
            {
                if (!this.Process.HasExited)
                {
                    // Asynchronous reads are cancelled before the kill, so the output handlers
                    // stop writing to their writers.
                    if (Process.StartInfo.RedirectStandardError)
                    {
                        try { this.Process.CancelErrorRead(); } catch { }
                    }
                    if (Process.StartInfo.RedirectStandardOutput)
                    {
                        try { this.Process.CancelOutputRead(); } catch { }
                    }
                    try { this.Process.Kill(); } catch { }
                }
            }
            catch { }


            try
            {
                // Up to 10 s are allowed for the exit. If it comes in time, a second wait of up to
                // 20 s follows. All failures are swallowed, so the job is still disposed below.
                if (this.Process.WaitForExit(10000))
                {
                    this.Process.WaitForExit((int)TimeSpan.FromSeconds(20).TotalMilliseconds);
                }
            }
            catch { }
            if (Job != null)
            {
                Job.Dispose();
                Job = null;
            }
        }

        private bool m_Disposed = false;

        void Dispose(bool disposing)
        {
            // EnsureExited runs on both the Dispose and the finalizer paths. The Process object
            // itself is disposed only on the Dispose path.
            if (!m_Disposed && Process != null)
            {
                m_Disposed = true;
                EnsureExited();
                if (disposing)
                {
                    Process.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ProcessManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// The span is converted to whole milliseconds: 2.5 s becomes 2500.
        /// </summary>
        public bool WaitForExit(TimeSpan timeSpan)
        {
            return Process.WaitForExit((int)timeSpan.TotalMilliseconds);
        }



        public static void KillProcessesByName(params string[] processNames)
        {
            // All matches are collected into an array first, so the kill loop and the wait loop
            // see the same set of processes.
            var processesToKill = processNames.SelectMany(nm => Process.GetProcessesByName(nm)).ToArray();
            foreach (var p in processesToKill)
            {
                try
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                    }
                }
                catch { }
            }
            foreach (var p in processesToKill)
            {
                // Each process must be gone within 1 s of the kill attempts, or the assert fails
                // with its name.
                DebuggingNoTranslate.AlwaysAssert(p.WaitForExit(1000), "Unable to kill {0}", p.ProcessName);
            }
        }

        /// <summary>
        /// This asynchronous function polls the process's main window and waits till its MainWindowHandle is set.
        /// </summary>
        /// <param name="process">The process to be polled</param>
        /// <param name="title">The new title.</param>
        public static Task<bool> SetMainWindowTitleAsync(Process process, string title, TimeSpan maxWaitForStart)
        {
            // Checks every 10 ms until the window has a title, the process exits, or
            // maxWaitForStart passes. A non-empty title is used as the sign that the main window
            // exists.
            async Task<bool> SetWindowTitle()
            {
                var timer = Stopwatch.StartNew();
                while (timer.Elapsed < maxWaitForStart && !process.HasExited && string.IsNullOrEmpty(process.MainWindowTitle))
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(10));
                    // Refresh is needed because Process caches MainWindowTitle and
                    // MainWindowHandle after the first read.
                    process.Refresh();
                }
                // Returns false if the process has exited. Otherwise the result is whatever
                // SetWindowText reports for the current main window handle.
                return !process.HasExited && SetWindowText(process.MainWindowHandle, title);
            }
            return Task.Run(SetWindowTitle);
        }
    }
}
