using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace NormeFen
{
    /// <summary>
    /// Surveille les coffres et chiffre avec la seule clé publique tout document en clair qui s'y trouve ou
    /// y arrive, une fois que son auteur l'a lâché ; l'original est ensuite effacé de façon sécurisée.
    /// Les événements partent de fils de travail.
    /// </summary>
    public sealed class VaultManager : IDisposable
    {
        public event Action<string> Log;
        public event Action StateChanged;

        private const int SettleMs = 1500;
        private const int RetryMs = 5000;

        private readonly VaultKeys keys;
        private readonly object sync = new object();
        private readonly object sweeping = new object();
        private readonly Dictionary<string, FileSystemWatcher> watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        // Échecs déjà signalés (chemin et date d'écriture) : retentés seulement si le fichier change.
        private readonly HashSet<string> reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer timer;
        // Tant qu'un coffre n'a pas de surveillance vivante (lecteur amovible ou réseau absent), il est recherché à nouveau.
        private readonly Timer recheck;
        private List<string> roots = new List<string>();
        private bool disposed;

        public VaultManager(VaultKeys keys)
        {
            this.keys = keys;
            timer = new Timer(_ => Sweep(), null, Timeout.Infinite, Timeout.Infinite);
            recheck = new Timer(_ => Watch(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void SetVaults(List<string> paths)
        {
            lock (sync)
            {
                if (disposed) return;
                foreach (FileSystemWatcher w in watchers.Values) w.Dispose();
                watchers.Clear();
                roots = new List<string>(paths);
            }
            Watch();
        }

        /// <summary>Surveille chaque coffre présent qui n'a pas de surveillance vivante ; tant qu'il en manque, revient plus tard.</summary>
        private void Watch()
        {
            List<string> current;
            lock (sync) { if (disposed) return; current = roots; }
            // Hors du verrou : un lecteur réseau absent peut faire attendre longtemps, et SetVaults ou Schedule avec lui.
            HashSet<string> present = new HashSet<string>(current.Where(Directory.Exists), StringComparer.OrdinalIgnoreCase);
            bool missing = false, added = false;
            lock (sync)
            {
                if (disposed) return;
                foreach (string path in roots)
                {
                    FileSystemWatcher live;
                    if (watchers.TryGetValue(path, out live))
                    {
                        // Après une erreur (lecteur retiré), la surveillance s'arrête d'elle-même : elle est refaite.
                        if (live.EnableRaisingEvents) continue;
                        live.Dispose();
                        watchers.Remove(path);
                    }
                    if (!present.Contains(path)) { missing = true; continue; }
                    FileSystemWatcher watcher = new FileSystemWatcher();
                    try
                    {
                        watcher.Path = path;
                        watcher.IncludeSubdirectories = true;
                        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size;
                        watcher.Created += (s, e) => Schedule(SettleMs);
                        watcher.Changed += (s, e) => Schedule(SettleMs);
                        watcher.Renamed += (s, e) => Schedule(SettleMs);
                        watcher.Error += (s, e) => { Schedule(SettleMs); lock (sync) { if (!disposed) recheck.Change(RetryMs, Timeout.Infinite); } };
                        watcher.EnableRaisingEvents = true;
                    }
                    catch (Exception)
                    {
                        // Le dossier a disparu entre-temps : il sera recherché à nouveau.
                        watcher.Dispose();
                        missing = true;
                        continue;
                    }
                    watchers[path] = watcher;
                    added = true;
                }
                recheck.Change(missing ? RetryMs : Timeout.Infinite, Timeout.Infinite);
            }
            // Les documents déjà présents sont chiffrés dès que le coffre est surveillé.
            if (added) Schedule(0);
        }

        private void Schedule(int delay)
        {
            lock (sync) { if (!disposed) timer.Change(delay, Timeout.Infinite); }
        }

        /// <summary>Un passage sur tous les coffres ; un document encore ouvert par son auteur attend le suivant.</summary>
        private void Sweep()
        {
            if (!Monitor.TryEnter(sweeping)) { Schedule(SettleMs); return; }
            try
            {
                List<string> current;
                lock (sync) { if (disposed) return; current = roots; }
                bool waiting = false;
                foreach (string root in current)
                {
                    List<string> plain = new List<string>();
                    Walk(root, null, plain);
                    foreach (string file in plain)
                    {
                        if (disposed) return;
                        string stamp;
                        try { stamp = file + "|" + File.GetLastWriteTimeUtc(file).Ticks; }
                        catch (Exception) { continue; }
                        if (reported.Contains(stamp)) continue;
                        try
                        {
                            string target = EncryptInPlace(file);
                            if (target == null) { waiting = true; continue; }
                            Raise("Chiffré : " + target);
                        }
                        catch (Exception error)
                        {
                            reported.Add(stamp);
                            Raise("Chiffrement impossible de « " + Fmt.Plain(Path.GetFileName(file)) + " » : " + Native.Describe(error));
                        }
                    }
                }
                if (waiting) Schedule(RetryMs);
            }
            finally { Monitor.Exit(sweeping); }
        }

        /// <summary>Le .myv écrit à côté, ou null si le document est encore ouvert par un programme.</summary>
        private string EncryptInPlace(string file)
        {
            FileStream input;
            try { input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None); }
            catch (IOException) { return null; }
            using (input)
            {
                string target = FreeName(Path.GetDirectoryName(file), Path.GetFileName(file));
                Write(input, target, keys);
                input.Close();
                WipeOriginal(file);
                return target;
            }
        }

        private void Raise(string message)
        {
            Action<string> log = Log;
            if (log != null) log(message);
            Action changed = StateChanged;
            if (changed != null) changed();
        }

        /// <summary>Fichiers .myv et autres documents sous le dossier, liens non suivis.</summary>
        public static void Count(string vault, out int encrypted, out int plain)
        {
            List<string> myv = new List<string>(), others = new List<string>();
            Walk(vault, myv, others);
            encrypted = myv.Count;
            plain = others.Count;
        }

        /// <summary>Chiffre un fichier dans le dossier de tête du coffre, puis efface l'original. Lève en cas d'échec.</summary>
        public static void EncryptTo(string file, string vaultPath, VaultKeys keys)
        {
            using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                Write(input, FreeName(vaultPath, Path.GetFileName(file)), keys);
            WipeOriginal(file);
        }

        /// <summary>Écrit le .myv puis le relit entier : un fichier mal écrit est retiré et l'original reste.</summary>
        internal static void Write(Stream input, string target, VaultKeys keys)
        {
            try
            {
                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    byte[] fileKey = Myv.Encrypt(input, output, keys);
                    output.Flush(true);
                    string error = Myv.VerifyWritten(output, fileKey);
                    if (error != null) throw new IOException("Vérification du fichier chiffré : " + error + ".");
                }
            }
            catch (Exception)
            {
                try { File.Delete(target); } catch (Exception) { }
                throw;
            }
        }

        private static void WipeOriginal(string file)
        {
            File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
            Eraser.WipeFile(file);
        }

        /// <summary>« nom.ext.myv », ou « nom (2).ext.myv »… quand il est pris.</summary>
        private static string FreeName(string dir, string name)
        {
            string target = Path.Combine(dir, name + Myv.Extension);
            for (int i = 2; File.Exists(target); i++)
                target = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name) + Myv.Extension);
            return target;
        }

        /// <summary>Les documents : ni cachés ni système (desktop.ini, fichiers de verrouillage des applications).</summary>
        private static void Walk(string root, List<string> myv, List<string> plain)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                try
                {
                    foreach (FileSystemInfo info in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        FileAttributes a = info.Attributes;
                        if ((a & FileAttributes.ReparsePoint) != 0) continue;
                        if ((a & FileAttributes.Directory) != 0) pending.Push(info.FullName);
                        else if (Myv.HasExtension(info.Name)) { if (myv != null) myv.Add(info.FullName); }
                        else if ((a & (FileAttributes.Hidden | FileAttributes.System)) == 0) plain.Add(info.FullName);
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                foreach (FileSystemWatcher w in watchers.Values) w.Dispose();
                watchers.Clear();
                timer.Dispose();
                recheck.Dispose();
            }
        }
    }
}
