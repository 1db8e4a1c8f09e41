/*
 * Persists the user's settings as JSON in the application data folder and manages the per-user Run
 * registry value that starts the program in agent mode at sign-in. Load falls back to defaults
 * with a warning and repairs null lists, while Save writes the whole object back, so RecordRun
 * does a full load, modify and save cycle. FixStartupPath only updates a startup value that
 * already exists, so it never turns startup on by itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Microsoft.Win32;

namespace NormeFen
{
    [DataContract]
    public sealed class AppSettings
    {
        [DataMember(Order = 1)] public List<PurgeRule> Rules = new List<PurgeRule>();
        [DataMember(Order = 2)] public List<string> Vaults = new List<string>();
        /// <summary>
        /// Deserialization skips this initializer, so an older file without this member yields 0,
        /// which NormalizeLockMinutes maps back to 15.
        /// </summary>
        [DataMember(Order = 3)] public int LockAfterMinutes = 15;
        [DataMember(Order = 4)] public bool AskEveryOpen;
        [DataMember(Order = 5)] public bool Onboarded;
        [DataMember(Order = 6)] public bool TasksRenamed;
        [DataMember(Order = 7)] public bool TrayHintShown;
        [DataMember(Order = 8)] public string RecoveryKeyId;
    }

    /// <summary>Réglages de l'utilisateur (réglages.json) et démarrage avec Windows.</summary>
    public static class SettingsStore
    {
        public static readonly int[] LockChoices = { 5, 15, 30, 60 };

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "Oblivio";

        private static string FilePath { get { return Path.Combine(PathGuard.AppDataDir, "reglages.json"); } }

        public static AppSettings Load(out string warning)
        {
            warning = null;
            AppSettings settings = null;
            if (File.Exists(FilePath))
            {
                // Any read or parse failure leaves settings null and sets the warning, while a
                // missing file gives defaults with no warning.
                try { settings = Json.Deserialize<AppSettings>(Secrets.ReadSmall(FilePath, 16 * 1024 * 1024)); }
                catch (Exception)
                {
                    warning = "Les réglages enregistrés sont illisibles : les réglages par défaut sont utilisés. Vos règles et vos coffres sont à ressaisir.";
                }
            }
            if (settings == null) settings = new AppSettings();
            // La désérialisation n'exécute pas les initialiseurs des champs.
            if (settings.Rules == null) settings.Rules = new List<PurgeRule>();
            if (settings.Vaults == null) settings.Vaults = new List<string>();
            return settings;
        }

        public static void Save(AppSettings settings)
        {
            Secrets.WriteAtomic(FilePath, Encoding.UTF8.GetBytes(Json.Serialize(settings)));
        }

        /// <summary>Trace la dernière exécution planifiée d'une règle (relit le fichier : l'interface a pu le changer).</summary>
        public static void RecordRun(string id, string result)
        {
            string warning;
            AppSettings settings = Load(out warning);
            PurgeRule rule = settings.Rules.Find(r => r.Id == id);
            // A rule deleted since its task was scheduled is ignored, and nothing is saved.
            if (rule == null) return;
            rule.LastRunUtc = DateTime.UtcNow.ToString("o");
            // Only the first 300 characters are kept, so a 450-character summary is cut to 300.
            rule.LastRunSummary = result.Length > 300 ? result.Substring(0, 300) : result;
            Save(settings);
        }

        /// <summary>Toujours l'un des choix : une valeur enregistrée nulle, négative ou inconnue ne donne jamais un délai nul.</summary>
        public static int NormalizeLockMinutes(int minutes)
        {
            // 0 : valeur absente d'un ancien fichier de réglages.
            if (minutes <= 0) return 15;
            // Picks the largest choice not above the value, or 5 when the value is below every
            // choice: 20 gives 15, 3 gives 5 and 90 gives 60. This relies on LockChoices being in
            // ascending order.
            int best = LockChoices[0];
            foreach (int choice in LockChoices)
                if (choice <= minutes) best = choice;
            return best;
        }

        public static bool StartsWithWindows
        {
            get
            {
                // A missing Run key reads as not starting with Windows.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue(RunValue) != null;
            }
        }

        public static void SetStartWithWindows(bool on, string exePath)
        {
            // CreateSubKey opens or creates the key for writing, and DeleteValue with false does
            // nothing when the value is absent.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue(RunValue, StartCommand(exePath));
                else key.DeleteValue(RunValue, false);
            }
        }

        /// <summary>Le programme a été déplacé ou mis à jour : la valeur existante suit le nouveau chemin.</summary>
        public static void FixStartupPath(string exePath)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                string current = key == null ? null : key.GetValue(RunValue) as string;
                if (current != null && current != StartCommand(exePath)) key.SetValue(RunValue, StartCommand(exePath));
            }
        }

        private static string StartCommand(string exePath)
        {
            // Quotes the path so that one containing spaces stays a single argument.
            return "\"" + exePath + "\" --agent";
        }
    }
}
