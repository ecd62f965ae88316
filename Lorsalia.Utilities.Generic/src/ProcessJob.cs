/*
 * Wraps a Win32 job object so that a group of processes can be limited, queried and waited on as
 * one unit. The constructor creates the job, applies the kill-on-close flag and memory limit in
 * one SetInformationJobObject call, and can start a background thread that waits for the job to
 * empty and then invokes a callback. Add puts processes into the job and records them in
 * m_Processes, which Dispose waits on after closing the job handle. WaitForAllProcessesToExit
 * lazily ties an I/O completion port to the job and reads job messages from it until the
 * active-process count reaches zero. The static query helpers take an optional handle and fall
 * back to a null handle when none is given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;


//
// The Job Class.
//
namespace Lorsalia.Utilities.Generic
{
    public class ProcessJob : IDisposable
    {
        /// <summary>
        /// Converts the constructor's megabyte limit to the byte count the job memory limit
        /// expects.
        /// </summary>
        public const int BYTES_PER_MEGABYTE = 1024 * 1024;

        /// <summary>
        /// A maxMemMB of 0 sets no memory limit. When jobExited is given, it runs on a background
        /// thread once every process in the job has exited.
        /// </summary>
        public ProcessJob(uint maxMemMB, bool killOnJobClose, Action<ProcessJob>? jobExited = null)
        {
            //
            // Create the job and set the kill on close limit.
            //
            m_JobHandle = new Handle(NativeMethods.CreateJobObject(IntPtr.Zero, IntPtr.Zero));
            var info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();

            // The native structure has a fixed size per pointer width: 48 bytes in a 32-bit
            // process and 64 in a 64-bit one. The asserts stop a layout mismatch before the
            // structure is passed to native code.
            int sizeOfExpectedBasicLimitStructure = IntPtr.Size == 4 ? 48 : 64;
            Debugging.AlwaysAssert(UtilityError.SizeOfJobObjectBasicLimitInformationIsButExpectItToBe,
                Marshal.SizeOf(typeof(JOBOBJECT_BASIC_LIMIT_INFORMATION)) == sizeOfExpectedBasicLimitStructure,
            Marshal.SizeOf(typeof(JOBOBJECT_BASIC_LIMIT_INFORMATION)), sizeOfExpectedBasicLimitStructure);

            int sizeOfExpectedExtendedLimitStructure = IntPtr.Size == 4 ? 112 : 144;
            Debugging.AlwaysAssert(UtilityError.SizeOfJobObjectExtendedLimitInformationIsButExpectItToBe,
                Marshal.SizeOf(typeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION)) == sizeOfExpectedExtendedLimitStructure,
                Marshal.SizeOf(typeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION)), sizeOfExpectedExtendedLimitStructure);

            // Flags start at zero, so when killOnJobClose is false and maxMemMB is 0, the job is
            // created with no limits at all.
            info.BasicLimitInformation.LimitFlags = 0;
            if (killOnJobClose)
            {
                //
                // If you want to wait on a dead job, then don't set this.
                //
                info.BasicLimitInformation.LimitFlags |= LimitFlags.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
            }
            if (maxMemMB != 0)
            {
                info.BasicLimitInformation.LimitFlags |= LimitFlags.JOB_OBJECT_LIMIT_JOB_MEMORY;
                // The cast to long comes before the multiply so large limits do not overflow: 4096
                // MB gives 4096 * 1048576 = 4294967296 bytes, which does not fit in a uint or an
                // int.
                info.jobMemoryLimit = (long)maxMemMB * BYTES_PER_MEGABYTE;
            }


            // Both limits go in a single call, so a failure here throws before any waiting thread
            // is started.
            if (!NativeMethods.SetInformationJobObject(m_JobHandle.IntPtr,
                JobObjectInfoClass.JobObjectExtendedLimitInformation,
                ref info, Marshal.SizeOf(info)))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (jobExited != null)
            {
                // The job is passed as the thread argument. The thread is a background thread, so
                // it does not keep the application alive while it waits.
                new Thread(delegate (object? j)
                {
                    var job = (ProcessJob)j!;
                    try
                    {
                        // If the wait throws, jobExited is not called and the exception is written
                        // only to debug output.
                        job.WaitForAllProcessesToExit();
                        jobExited(job);
                    }
                    catch (Exception x)
                    {
                        DebuggingNoTranslate.OutputDebugString($"Error in WaitForAllProcessesToExit {x}");
                    }
                })
                { IsBackground = true, Name = "Job wait" }.Start(this);
            }
        }



        /// <summary>
        /// Holds the process last returned by GetFirstProcess, so repeated calls reuse one Process
        /// object while it is still running.
        /// </summary>
        Process? m_CachedFirstProcess;


        public Process? GetFirstProcess()
        {
            // A missing or exited cached process is replaced by the first id the job reports. If
            // the job holds no ids, or that process vanished before GetProcessById ran, the result
            // is null.
            if ((m_CachedFirstProcess == null || m_CachedFirstProcess.HasExited))
            {
                m_CachedFirstProcess = null;
                var processIds = GetProcessIds();
                if (processIds.Count == 0) return null;
                try
                {
                    m_CachedFirstProcess = Process.GetProcessById(processIds.First());
                }
                catch { return null; }
            }
            else
            {
                // Refresh discards property values the Process object has cached, so a reused
                // object reports current data.
                m_CachedFirstProcess.Refresh();
            }

            try
            {
                return m_CachedFirstProcess;
            }
            catch { return null; }
        }

        /// <summary>
        /// Will block waiting for all processes inside our job to exit.
        /// </summary>
        /// <exception cref="Win32Exception"></exception>
        public bool WaitForAllProcessesToExit(TimeSpan? timeToWait = null)
        {
            // The completion port is created and tied to the job on the first wait only, then
            // reused by later waits. The lock keeps a second thread that waits at the same time
            // from making and tying a port of its own.
            lock (m_PortLock)
            if (m_JobCompletionPortHandle == null)
            {

                // Passing INVALID_HANDLE_VALUE creates a new port that is not tied to any file. A
                // concurrency value of 1 lets one thread process its packets at a time.
                var portPtr = NativeMethods.CreateIoCompletionPort(Handle.INVALID_HANDLE_VALUE, IntPtr.Zero, UIntPtr.Zero, 1);
                Debugging.AlwaysAssert(UtilityError.CouldNotOpenCompletionPort, portPtr != IntPtr.Zero);
                m_JobCompletionPortHandle = new Handle(portPtr);
                NativeMethods.JOBOBJECT_ASSOCIATE_COMPLETION_PORT info = new NativeMethods.JOBOBJECT_ASSOCIATE_COMPLETION_PORT();

                // The job handle doubles as the completion key, so packets from this job can be
                // told apart on the port.
                info.CompletionKey = m_JobHandle.IntPtr;
                info.CompletionPort = m_JobCompletionPortHandle.IntPtr;

                if (!NativeMethods.SetInformationJobObject(m_JobHandle.IntPtr,
                JobObjectInfoClass.JobObjectAssociateCompletionPortInformation,
                ref info, Marshal.SizeOf(info)))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            uint messageId;
            UIntPtr completionKey;
            IntPtr overlappedPtr;

            var sw = Stopwatch.StartNew();
            // With no timeout, uint.MaxValue is passed, which GetQueuedCompletionStatus treats as
            // an infinite wait. Otherwise, for example, 2.5 s becomes 2500 ms.
            uint numRemainingMs = timeToWait == null ? uint.MaxValue : ((uint)timeToWait.Value.TotalMilliseconds);
            // GetQueuedCompletionStatus returns false when the wait times out, which ends the loop
            // with false.
            while (NativeMethods.GetQueuedCompletionStatus(m_JobCompletionPortHandle.IntPtr, out messageId,
                    out completionKey, out overlappedPtr, numRemainingMs))
            {
                // This message means the job's active process count has dropped to zero.
                if (messageId == NativeMethods.JOB_OBJECT_MSG_ACTIVE_PROCESS_ZERO)
                {
                    return true;
                }

                if (timeToWait != null)
                {
                    // Each unrelated message uses up part of the budget. With a 5 s timeout and
                    // 1.2 s elapsed, the next wait is 3800 ms.
                    var newRemainingMs = (timeToWait.Value - sw.Elapsed).TotalMilliseconds;
                    if (newRemainingMs <= 0)
                    {
                        return false;
                    }
                    numRemainingMs = (uint)newRemainingMs;
                }
            }
            return false;
        }

        public void Close()
        {
            Dispose(true);
        }

        ~ProcessJob()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {

            // A second Dispose or Close returns here. A finalizer call passes disposing as false
            // and releases nothing.
            if (m_Disposed)
                return;
            if (disposing)
            {
                m_Disposed = true;
                if (m_JobHandle != null)
                {
                    // When the job was created with kill-on-close, closing its last handle
                    // terminates the processes in it. The loop below then waits for each tracked
                    // process.
                    m_JobHandle.Close();
                    m_JobHandle = null;

                    foreach (var process in m_Processes)
                    {
                        // A process that exits within 100 ms gets a second, unbounded WaitForExit,
                        // which also lets asynchronous output handlers finish. A process still
                        // running after 100 ms is not waited on further.
                        if (process.WaitForExit(100))
                        {
                            process.WaitForExit();
                        }
                    }
                }
                if (m_JobCompletionPortHandle != null)
                {
                    m_JobCompletionPortHandle.Close();
                }
            }
        }
        private bool m_Disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// AsReadOnly returns a live wrapper, so it reflects processes added after the property is
        /// read, but callers cannot add to it.
        /// </summary>
        public IList<Process> Processes
        {
            get
            {
                return m_Processes.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns false when assignment fails because the process has already exited. Any other
        /// assignment failure throws. Only processes that were assigned are recorded.
        /// </summary>
        public bool Add(Process process)
        {
            //
            // Put the process into the job.
            //
            if (!NativeMethods.AssignProcessToJobObject(m_JobHandle.IntPtr, process.Handle))
            {
                if (!process.HasExited)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return false;
            }
            m_Processes.Add(process);
            return true;
        }

        // Query the information.
        public JOBOBJECT_EXTENDED_LIMIT_INFORMATION Query()
        {
            return GetJobInfo(m_JobHandle);
        }

        public JOBOBJECT_BASIC_ACCOUNTING_INFORMATION GetAccountingInfo()
        {
            return GetJobBasicAccountingInfo(m_JobHandle);
        }


        public static JOBOBJECT_EXTENDED_LIMIT_INFORMATION GetJobInfo(Handle? jobHandle = null)
        {
            // With no handle given, a null job handle is passed, which Win32 reads as the job that
            // contains the calling process.
            jobHandle = jobHandle ?? new Handle(IntPtr.Zero);

            JOBOBJECT_EXTENDED_LIMIT_INFORMATION info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
            int length = 0;
            // Query ontop the struct to get the length we need.
            info.BasicLimitInformation.LimitFlags = 0;

            if (!NativeMethods.QueryInformationJobObject(jobHandle.IntPtr,
                JobObjectInfoClass.JobObjectExtendedLimitInformation,
                ref info, Marshal.SizeOf(info), ref length))
            {
                // Handle the error here.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // The length reported back must equal the structure size, which confirms the native
            // side filled the whole structure.
            Debugging.AlwaysAssert(UtilityError.IncorrectReturnSizeFromQueryInformationJobObject,
                length == Marshal.SizeOf(info));

            return info;
        }

        public static JOBOBJECT_BASIC_ACCOUNTING_INFORMATION GetJobBasicAccountingInfo(Handle? jobHandle = null)
        {
            jobHandle = jobHandle ?? new Handle(IntPtr.Zero);

            var info = new JOBOBJECT_BASIC_ACCOUNTING_INFORMATION();
            int length = 0;

            if (!NativeMethods.QueryInformationJobObject(jobHandle.IntPtr,
                JobObjectInfoClass.JobObjectBasicAccountingInformation,
                ref info, Marshal.SizeOf(info), ref length))
            {
                // Handle the error here.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            Debugging.AlwaysAssert(UtilityError.IncorrectReturnSizeFromQueryInformationJobObject,
                length == Marshal.SizeOf(info));

            return info;
        }


        /// <summary>
        /// The result is a fixed-size structure, so it can hold only as many ids as its array has
        /// room for. NumberOfProcessIdsInList says how many entries are valid.
        /// </summary>
        public static JOBOBJECT_PROCESS_ID_LIST GetJobProcessIds(Handle? jobHandle = null)
        {
            jobHandle = jobHandle ?? new Handle(IntPtr.Zero);

            JOBOBJECT_PROCESS_ID_LIST info = new JOBOBJECT_PROCESS_ID_LIST();
            int length = 0;

            if (!NativeMethods.QueryInformationJobObject(jobHandle.IntPtr,
                JobObjectInfoClass.JobObjectBasicProcessIdList,
                ref info, Marshal.SizeOf(info), ref length))
            {
                // Handle the error here.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return info;
        }

        public List<int> GetProcessIds()
        {
            var jobProcessIds = GetJobProcessIds(m_JobHandle);

            // Only the first NumberOfProcessIdsInList entries are read, because the rest of the
            // fixed array is unused.
            return jobProcessIds.ProcessIdList.Take((int)jobProcessIds.NumberOfProcessIdsInList).Select(x => x.ToInt32()).ToList();
        }


        public static bool CurrentProcessIsInJob()
        {
            int result;
            // A null job handle asks whether the current process belongs to any job at all.
            if (!NativeMethods.IsProcessInJob(Process.GetCurrentProcess().Handle, IntPtr.Zero, out result))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return result != 0;
        }

        // Private Variables
        Handle? m_JobHandle;
        /// <summary>
        /// Created on the first WaitForAllProcessesToExit and closed in Dispose.
        /// </summary>
        Handle? m_JobCompletionPortHandle;
        /// <summary>
        /// Processes successfully assigned by Add, which Dispose waits on.
        /// </summary>
        List<Process> m_Processes = new List<Process>();
        /// <summary>
        /// Serialises creation of the completion port across concurrent waiters.
        /// </summary>
        readonly object m_PortLock = new object();
    }
}
