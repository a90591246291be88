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
        static extern IntPtr CreateJobObject(IntPtr a, string namn);

        [StructLayout(LayoutKind.Sequential)]
        struct Grund { public long a, b; public uint flaggor; public UIntPtr c, d; public uint e; public UIntPtr f; public uint g, h; }
        [StructLayout(LayoutKind.Sequential)]
        struct Io { public ulong a, b, c, d, e, f; }
        [StructLayout(LayoutKind.Sequential)]
        struct Utokad { public Grund grund; public Io io; public UIntPtr p1, p2, p3, p4; }

        [DllImport("kernel32.dll")]
        static extern bool SetInformationJobObject(IntPtr job, int klass, ref Utokad info, uint len);

        [DllImport("kernel32.dll")]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// Information class 9 is the extended limit information, and 0x2000 is the kill-on-close
        /// flag.
        /// </summary>
        const int GrundLopLimiter = 9, KillOn = 0x2000; // JOB_OBJECT_LIMIT

        static IntPtr job = IntPtr.Zero;
        static readonly object las = new object();

        public static void Lagg(Process p)
        {
            lock (las)
            {
                // The job is created lazily on the first process, under the lock so concurrent
                // ffmpeg starts share one job.
                if (job == IntPtr.Zero)
                {
                    job = CreateJobObject(IntPtr.Zero, null);
                    var b = new Utokad();
                    b.grund.flaggor = KillOn;
                    SetInformationJobObject(job, GrundLopLimiter, ref b, (uint)Marshal.SizeOf(typeof(Utokad)));
                }
                AssignProcessToJobObject(job, p.Handle);
            }
        }

        // Programavslut: stänger handtaget så kvarvarande ffmpeg:ar i jobbet dör med processen.
        public static void Stang()
        {
            lock (las)
            {
                // The handle is cleared so a later call to Lagg would create a new job rather than
                // use a closed handle.
                if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
            }
        }
    }
}
