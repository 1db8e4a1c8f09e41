using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NormeFen
{
    /// <summary>Provenance des demandes : programme parent et programme à l'autre bout du canal local.</summary>
    public static class Caller
    {
        /// <summary>Chemin complet du programme qui a lancé ce processus, ou null.</summary>
        public static string ParentImage()
        {
            Native.PROCESS_BASIC_INFORMATION info = new Native.PROCESS_BASIC_INFORMATION();
            int size;
            using (Process self = Process.GetCurrentProcess())
            {
                if (Native.NtQueryInformationProcess(self.Handle, 0, ref info, Marshal.SizeOf(info), out size) != 0) return null;
                // Un parent plus récent que nous n'est pas notre parent : son numéro a été réattribué.
                long selfStart = StartOf(self.Handle);
                return ImageOf((uint)info.InheritedFromUniqueProcessId.ToInt64(), selfStart);
            }
        }

        /// <summary>Vrai seulement quand le parent est l'hôte de service du Planificateur, dans le dossier système.</summary>
        public static bool LaunchedByScheduler()
        {
            try
            {
                string parent = ParentImage();
                return parent != null && PathGuard.Same(parent, Path.Combine(Environment.SystemDirectory, "svchost.exe"));
            }
            catch (Exception) { return false; }
        }

        public static string PipeServerImage(SafePipeHandle pipe)
        {
            uint pid;
            try { return Native.GetNamedPipeServerProcessId(pipe, out pid) ? ImageOf(pid, long.MaxValue) : null; }
            catch (Exception) { return null; }
        }

        public static string PipeClientImage(SafePipeHandle pipe)
        {
            uint pid;
            try { return Native.GetNamedPipeClientProcessId(pipe, out pid) ? ImageOf(pid, long.MaxValue) : null; }
            catch (Exception) { return null; }
        }

        public static bool IsThisApp(string image)
        {
            return image != null && PathGuard.Same(image, Integrity.ExePath);
        }

        public static string Describe(string image)
        {
            if (string.IsNullOrEmpty(image)) return "programme inconnu";
            return "« " + Path.GetFileName(image) + " » (" + Path.GetDirectoryName(image) + ")";
        }

        /// <summary>Image du processus, s'il a démarré avant startedBefore (FILETIME).</summary>
        private static string ImageOf(uint pid, long startedBefore)
        {
            IntPtr process = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                if (StartOf(process) >= startedBefore) return null;
                StringBuilder name = new StringBuilder(1024);
                int length = name.Capacity;
                return Native.QueryFullProcessImageName(process, 0, name, ref length) ? name.ToString(0, length) : null;
            }
            finally { Native.CloseHandle(process); }
        }

        private static long StartOf(IntPtr process)
        {
            long creation, exit, kernel, user;
            return Native.GetProcessTimes(process, out creation, out exit, out kernel, out user) ? creation : long.MaxValue;
        }
    }
}
