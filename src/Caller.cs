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
            using (Process self = Process.GetCurrentProcess())
            {
                uint parent = ParentId(self);
                // Un parent plus récent que nous n'est pas notre parent : son numéro a été réattribué.
                return parent == 0 ? null : ImageOf(parent, StartOf(self.Handle));
            }
        }

        /// <summary>
        /// Vrai seulement quand le parent est l'hôte de service du Planificateur (svchost, session 0 des services).
        /// Il tourne en SYSTEM et un utilisateur standard ne peut pas l'ouvrir : son nom et sa session se lisent
        /// dans la liste des processus.
        /// </summary>
        public static bool LaunchedByScheduler()
        {
            try
            {
                uint id;
                using (Process self = Process.GetCurrentProcess()) id = ParentId(self);
                if (id == 0) return false;
                using (Process parent = Process.GetProcessById((int)id))
                    return string.Equals(parent.ProcessName, "svchost", StringComparison.OrdinalIgnoreCase) && parent.SessionId == 0;
            }
            catch (Exception) { return false; }
        }

        private static uint ParentId(Process self)
        {
            Native.PROCESS_BASIC_INFORMATION info = new Native.PROCESS_BASIC_INFORMATION();
            int size;
            if (Native.NtQueryInformationProcess(self.Handle, 0, ref info, Marshal.SizeOf(info), out size) != 0) return 0;
            return (uint)info.InheritedFromUniqueProcessId.ToInt64();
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
