/*
 * Creates one Windows job object on demand, set so the kernel ends its processes when its last
 * handle closes. It adds processes to that job under a lock and closes the handle at shutdown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dubblettkoll
{
    // Ett Job Object med KILL_ON_JOB_CLOSE: ffmpeg-processerna läggs i jobbet, och när
    // handtaget stängs (programavslut eller krasch) avslutas de av kärnan.
    internal static class Jobb
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr attribut, string namn);

        /// <summary>
        /// These structs mirror the Win32 limit-information layouts. Field order and sizes must
        /// match so SetInformationJobObject finds the flags at the right offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Grund { public long PerProcessUserTimeLimit, PerJobUserTimeLimit; public uint flaggor; public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass, SchedulingClass; }
        [StructLayout(LayoutKind.Sequential)]
        struct Io { public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; }
        [StructLayout(LayoutKind.Sequential)]
        struct Utokad { public Grund grund; public Io io; public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed; }

        [DllImport("kernel32.dll")]
        static extern bool SetInformationJobObject(IntPtr job, int klass, ref Utokad info, uint len);

        [DllImport("kernel32.dll")]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        const int JobObjectExtendedLimitInformation = 9, JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;

        static IntPtr job = IntPtr.Zero;
        static readonly object las = new object();

        public static void Lagg(Process p)
        {
            lock (las)
            {
                // The job is created on the first Lagg, and again after a Stang if Lagg is called
                // later.
                if (job == IntPtr.Zero)
                {
                    job = CreateJobObject(IntPtr.Zero, null);
                    var b = new Utokad();
                    b.grund.flaggor = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
                    SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref b, (uint)Marshal.SizeOf(typeof(Utokad)));
                }
                // Each process joins the shared job and is ended with it when the handle closes.
                AssignProcessToJobObject(job, p.Handle);
            }
        }

        // Programavslut: stänger handtaget så kvarvarande ffmpeg:ar i jobbet dör med processen.
        public static void Stang()
        {
            lock (las)
            {
                // Clearing the handle means repeated Stang calls close it only once.
                if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
            }
        }
    }
}
