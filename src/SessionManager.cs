using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;

namespace NormeFen
{
    /// <summary>Un document ouvert : sa copie de travail privée et le .myv qu'elle rejoindra.</summary>
    public sealed class OpenSession
    {
        public string Name { get; internal set; }
        public bool Wiped { get; internal set; }
        internal string MyvPath;
        internal string CopyPath;
        internal string Hash;
        internal DateTime OpenedUtc;
        internal bool Held;
        internal bool Reported;
    }

    /// <summary>
    /// Ouverture des documents chiffrés par une copie de travail privée, non indexée ; quand l'application
    /// lâche la copie, celle-ci est rechiffrée si elle a changé, puis effacée. Les événements partent de fils
    /// de travail.
    /// </summary>
    public sealed class SessionManager : IDisposable
    {
        public event Action<string> Log;
        public event Action Changed;

        /// <summary>Remplacée, jamais modifiée sur place : l'interface peut la parcourir pendant un contrôle.</summary>
        public List<OpenSession> Sessions { get; private set; }

        private const string SourceFile = ".source";
        private static readonly TimeSpan TakeDelay = TimeSpan.FromMinutes(1);
        private static readonly string[] Programs =
        {
            ".exe", ".com", ".scr", ".pif", ".cpl", ".msi", ".msp", ".dll", ".msc", ".bat", ".cmd", ".ps1", ".psm1",
            ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".lnk", ".url", ".reg", ".jar", ".inf", ".scf",
            ".application", ".appref-ms"
        };

        private readonly VaultKeys keys;
        private readonly string root;
        private readonly object sync = new object();
        private readonly Timer timer;
        private bool recovered;

        public SessionManager(VaultKeys keys)
        {
            this.keys = keys;
            Sessions = new List<OpenSession>();
            root = Path.Combine(PathGuard.AppDataDir, "ouverts");
            Directory.CreateDirectory(root);
            // Hors de l'index de recherche : les fichiers créés dedans héritent de l'attribut.
            File.SetAttributes(root, File.GetAttributes(root) | FileAttributes.NotContentIndexed);
            timer = new Timer(_ => Poll(), null, 2000, 2000);
        }

        /// <summary>Caractères invisibles ou de changement de sens (dont l'écriture inversée) qui peuvent déguiser un nom.</summary>
        public static bool IsDeceptiveChar(char c)
        {
            return char.IsControl(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format;
        }

        public void Open(string myvPath)
        {
            string name = Myv.OriginalName(myvPath);
            string refusal = Refusal(name);
            if (refusal != null) throw new InvalidOperationException(refusal);
            if (!keys.IsUnlocked) throw new VaultLockedException();
            OpenSession session;
            lock (sync)
            {
                session = Sessions.Find(s => PathGuard.Same(s.MyvPath, myvPath));
                if (session == null)
                {
                    string dir = Path.Combine(root, Hex.Of(Secrets.Random(8)));
                    Directory.CreateDirectory(dir);
                    session = new OpenSession { Name = name, MyvPath = myvPath, CopyPath = Path.Combine(dir, name), OpenedUtc = DateTime.UtcNow };
                    try
                    {
                        using (FileStream input = new FileStream(myvPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (FileStream output = new FileStream(session.CopyPath, FileMode.CreateNew, FileAccess.Write))
                            Myv.Decrypt(input, output, keys);
                        session.Hash = Secrets.Sha256File(session.CopyPath);
                        File.WriteAllText(Path.Combine(dir, SourceFile), myvPath + "\n" + session.Hash, Encoding.UTF8);
                    }
                    catch (Exception)
                    {
                        Discard(dir);
                        throw;
                    }
                    Sessions = new List<OpenSession>(Sessions) { session };
                }
            }
            RaiseChanged();
            try
            {
                using (Process.Start(new ProcessStartInfo(session.CopyPath) { UseShellExecute = true })) { }
            }
            catch (Exception)
            {
                TryClose(session, false);
                throw;
            }
        }

        /// <summary>Un nom qui cache sa vraie extension, ou un programme, n'est jamais ouvert.</summary>
        private static string Refusal(string name)
        {
            if (name.Length == 0 || name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal))
                return "Ce nom se termine par un point ou une espace, ce qui masque sa vraie extension : le document n'est pas ouvert.";
            foreach (char c in name)
                if (IsDeceptiveChar(c))
                    return "Ce nom contient un caractère invisible ou d'écriture inversée qui masque sa vraie extension : le document n'est pas ouvert.";
            if (Array.IndexOf(Programs, Path.GetExtension(name).ToLowerInvariant()) >= 0)
                return "Ce document est un programme ou un script : Oblivio ne le lance jamais depuis un coffre.";
            return null;
        }

        /// <summary>
        /// Referme maintenant (force : sans laisser à l'application le temps de prendre la copie) ; lève tant
        /// que l'application tient encore la copie.
        /// </summary>
        public void Close(OpenSession session, bool force)
        {
            if (!TryClose(session, !force))
                throw new InvalidOperationException("« " + session.Name + " » est encore ouvert dans son application. "
                    + "Fermez-le : il sera alors rechiffré et sa copie de travail effacée.");
        }

        /// <summary>Referme tout ce qui peut l'être ; renvoie le nombre de documents encore ouverts.</summary>
        public int CloseAll()
        {
            int open = 0;
            foreach (OpenSession session in Sessions)
                if (!TryClose(session, false)) open++;
            return open;
        }

        private void Poll()
        {
            if (!Monitor.TryEnter(timer)) return;
            try
            {
                if (!recovered) { recovered = true; Recover(); }
                foreach (OpenSession session in Sessions) TryClose(session, true);
            }
            finally { Monitor.Exit(timer); }
        }

        /// <summary>Copies laissées par une exécution précédente : elles redeviennent des sessions, refermées comme les autres.</summary>
        private void Recover()
        {
            List<OpenSession> found = new List<OpenSession>();
            // Sous le verrou, aucune ouverture n'est en cours : un dossier qu'aucune session de cette exécution
            // ne tient est un reste ; les copies de cette exécution ne sont ni reprises ni effacées.
            string[] leftovers;
            lock (sync)
                leftovers = Directory.GetDirectories(root)
                    .Where(dir => !Sessions.Exists(s => PathGuard.Same(Path.GetDirectoryName(s.CopyPath), dir))).ToArray();
            foreach (string dir in leftovers)
            {
                try
                {
                    string[] source = File.ReadAllText(Path.Combine(dir, SourceFile), Encoding.UTF8).Split('\n');
                    string copy = Path.Combine(dir, Myv.OriginalName(source[0]));
                    if (source.Length == 2 && File.Exists(copy))
                    {
                        found.Add(new OpenSession { Name = Path.GetFileName(copy), MyvPath = source[0], CopyPath = copy, Hash = source[1] });
                        continue;
                    }
                }
                catch (Exception) { }
                Discard(dir);
            }
            if (found.Count == 0) return;
            lock (sync) Sessions = new List<OpenSession>(found.Concat(Sessions));
            RaiseChanged();
        }

        /// <summary>
        /// Faux tant que l'application tient la copie ; un échec du rechiffrement la garde aussi. Une fermeture
        /// automatique laisse d'abord à l'application le temps de prendre la copie.
        /// </summary>
        private bool TryClose(OpenSession session, bool automatic)
        {
            bool changed;
            lock (sync)
            {
                if (session.Wiped) return true;
                try
                {
                    if (File.Exists(session.CopyPath))
                    {
                        try { using (new FileStream(session.CopyPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                        catch (IOException) { session.Held = true; return false; }
                        if (automatic && !session.Held && DateTime.UtcNow - session.OpenedUtc < TakeDelay) return false;
                        changed = Secrets.Sha256File(session.CopyPath) != session.Hash;
                        if (changed) Reencrypt(session.CopyPath, session.MyvPath);
                        Eraser.WipeFile(session.CopyPath);
                    }
                    else changed = false;
                    Discard(Path.GetDirectoryName(session.CopyPath));
                }
                catch (Exception error)
                {
                    if (!session.Reported)
                    {
                        session.Reported = true;
                        RaiseLog("« " + session.Name + " » n'a pas pu être refermé : " + Native.Describe(error));
                    }
                    return false;
                }
                session.Wiped = true;
                Sessions = Sessions.FindAll(s => s != session);
            }
            RaiseLog("« " + session.Name + " » refermé" + (changed ? " : modifications rechiffrées dans le coffre" : "")
                + ", copie de travail effacée");
            RaiseChanged();
            return true;
        }

        /// <summary>Écrit le nouveau .myv à côté, le vérifie, puis le met à la place de l'ancien.</summary>
        private void Reencrypt(string copy, string myvPath)
        {
            string temp = myvPath + "." + Hex.Of(Secrets.Random(6)) + Myv.Extension;
            using (FileStream input = new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.None))
                VaultManager.Write(input, temp, keys);
            try
            {
                if (File.Exists(myvPath)) File.Replace(temp, myvPath, null);
                else File.Move(temp, myvPath);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>Efface le dossier d'une copie et ce qu'il contient encore.</summary>
        private static void Discard(string dir)
        {
            try
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    try { Eraser.WipeFile(file); } catch (Exception) { File.Delete(file); }
                }
                Directory.Delete(dir, false);
            }
            catch (Exception) { }
        }

        private void RaiseLog(string message)
        {
            Action<string> log = Log;
            if (log != null) log(message);
        }

        private void RaiseChanged()
        {
            Action changed = Changed;
            if (changed != null) changed();
        }

        public void Dispose()
        {
            // Les copies encore ouvertes restent : elles seront reprises au prochain démarrage.
            timer.Dispose();
        }
    }
}
