using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace NormeFen
{
    using System.Security.Principal;

    /// <summary>
    /// Contrôles d'intégrité : contenu du dossier d'installation, modules chargés et empreinte de l'exécutable.
    /// </summary>
    public static class Integrity
    {
        /// <summary>Chemin de l'exécutable en cours.</summary>
        public static string ExePath
        {
            get { return System.Reflection.Assembly.GetEntryAssembly().Location; }
        }

        /// <summary>
        /// Le dossier d'installation ne doit contenir ni bibliothèque, ni fichier de configuration ou de
        /// redirection, ni exécutable ou script autre que le programme et son désinstalleur.
        /// Renvoie le message d'alerte, ou null si rien d'inattendu n'a été trouvé.
        /// </summary>
        public static string CheckInstallFolder()
        {
            string folder = Path.GetDirectoryName(ExePath);
            string self = Path.GetFileName(ExePath).ToLowerInvariant();

            // These names are compared after ToLowerInvariant, so the checks ignore case.
            bool extOk(string n) { return n == self || n == "uninstall.exe" || n == "desinstaller.exe"; }
            // Subdirectories are listed too, so a folder with a matching name such as "x.local"
            // also blocks startup.
            foreach (string entry in Directory.GetFileSystemEntries(folder))
            {
                string n = Path.GetFileName(entry).ToLowerInvariant();
                bool ok = extOk(n);
                // Library, config, manifest and ".local" redirection files are rejected even when
                // their name matches an allowed executable; the allow-list only exempts the listed
                // programs from the executable and script check.
                if (n.EndsWith(".dll") || n.EndsWith(".config") || n.EndsWith(".manifest") || n.EndsWith(".local")
                    || (!ok && (n.EndsWith(".exe") || n.EndsWith(".com") || n.EndsWith(".bat")
                        || n.EndsWith(".cmd") || n.EndsWith(".ps1"))))
                {
                    // Only the first offending entry is reported; enumeration stops there.
                    return "Un fichier inattendu a été trouvé à côté du programme : « " + Path.GetFileName(entry)
                         + " ».\n\nCe type de fichier peut servir à détourner une application pour lui faire "
                         + "exécuter du code étranger. Par précaution, Oblivio ne démarre pas.\n\n"
                         + "Supprimez ce fichier ou réinstallez l'application.";
                }
            }
            return null;
        }

        /// <summary>
        /// Efface les anciens exemplaires du programme (« *.ancien-* ») laissés dans le dossier d'installation ;
        /// ceux encore verrouillés restent en place.
        /// </summary>
        public static void CleanLeftovers()
        {
            try
            {
                // This matches program copies renamed with "ancien-", for example
                // "Oblivio.exe.ancien-1".
                foreach (string old in Directory.GetFiles(Path.GetDirectoryName(ExePath), "*.ancien-*"))
                {
                    // A copy that is still locked or still running throws; it is skipped and
                    // retried on a later call.
                    try { File.Delete(old); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Modules chargés dans ce processus hors des dossiers du système, des programmes installés et du
        /// dossier de l'application (au plus six).
        /// </summary>
        public static List<string> ForeignModules()
        {
            List<string> trusted = new List<string>();
            List<string> found = new List<string>();
            try
            {
                Trust(trusted, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                Trust(trusted, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                // ProgramW6432 names the 64-bit Program Files even from a 32-bit process, where
                // SpecialFolder.ProgramFiles resolves to the x86 folder.
                Trust(trusted, Environment.GetEnvironmentVariable("ProgramW6432"));
                Trust(trusted, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                Trust(trusted, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                Trust(trusted, Path.GetDirectoryName(ExePath));
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    string file;
                    // Reading a module's FileName can throw for modules that are unloading or
                    // inaccessible; those modules are skipped.
                    try { file = module.FileName; } catch (Exception) { continue; }
                    if (string.IsNullOrEmpty(file)) continue;
                    bool sane = false;
                    foreach (string t in trusted)
                        if (PathGuard.Same(file, t) || PathGuard.IsInside(file, t)) { sane = true; break; }
                    // At most six entries are collected, which keeps the report short; the
                    // remaining modules are still enumerated but not recorded.
                    if (!sane && found.Count < 6)
                        found.Add(Path.GetFileName(file) + " (" + Path.GetDirectoryName(file) + ")");
                }
            }
            catch (Exception) { /* lecture du processus impossible : on s'abstient plutot que d'approximer */ }
            return found;
        }

        private static void Trust(List<string> list, string dir)
        {
            if (!string.IsNullOrWhiteSpace(dir)) list.Add(PathGuard.Trim(dir));
        }

        private static string sha;

        /// <summary>
        /// Empreinte SHA-256 de l'exécutable, calculée paresseusement ; "indisponible"
        /// si la lecture elle-même échoue.
        /// </summary>
        public static string ExeSha256
        {
            get
            {
                // Failure is cached as "indisponible", so the file is read at most once per
                // process.
                if (sha == null)
                {
                    try { sha = Secrets.Sha256File(ExePath); }
                    catch (Exception) { sha = "indisponible"; }
                }
                return sha;
            }
        }

        /// <summary>Le jeton du processus porte-t-il l'appartenance au groupe Administrateurs.</summary>
        public static bool IsElevated
        {
            get
            {
                WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                // With UAC filtering, a non-elevated admin token reports false here.
                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
