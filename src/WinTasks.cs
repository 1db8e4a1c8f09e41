using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace NormeFen
{
    /// <summary>
    /// Tâches du Planificateur de Windows, par schtasks.exe : une tâche par règle planifiée, dans le dossier
    /// « \Oblivio\ », nommée d'après la règle et lançant « --run-rule id ».
    /// </summary>
    public static class WinTasks
    {
        private const string Folder = "\\Oblivio\\";
        /// <summary>Ancien nom du programme (voir Instance.LegacyPipeName), porté par ses anciennes tâches.</summary>
        private const string LegacyName = "DALMEVIK";

        private sealed class TaskRow
        {
            public string Name;
            public string Line;
            public bool Runs(string id) { return Line.IndexOf("--run-rule " + id, StringComparison.OrdinalIgnoreCase) >= 0; }
            public bool Ours { get { return Name.StartsWith(Folder, StringComparison.OrdinalIgnoreCase); } }
        }

        public static void Register(PurgeRule rule, string exePath)
        {
            List<TaskRow> tasks = Query();
            string name = Folder + TaskName(rule.Name);
            // Un nom pris par la tâche d'une autre règle (caractères remplacés) reçoit l'identifiant en suffixe.
            if (tasks.Exists(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) && !t.Runs(rule.Id)))
                name += " " + rule.Id.Substring(0, 8);
            StringBuilder args = new StringBuilder("/Create /F /TN \"" + name + "\" /TR \"\\\"" + exePath + "\\\" --run-rule " + rule.Id + "\"");
            switch (rule.Frequency)
            {
                case Frequency.Daily: args.Append(" /SC DAILY"); break;
                case Frequency.Weekly: args.Append(" /SC WEEKLY /D " + rule.ScheduleDay.ToString().Substring(0, 3).ToUpperInvariant()); break;
                default: args.Append(" /SC MONTHLY /D " + rule.ScheduleDayOfMonth.ToString(CultureInfo.InvariantCulture)); break;
            }
            args.Append(" /ST " + rule.ScheduleHour.ToString("00") + ":" + rule.ScheduleMinute.ToString("00"));
            Run(args.ToString());
            // La tâche laissée pour cette règle sous un autre nom (règle renommée) est retirée.
            foreach (TaskRow old in tasks)
                if (old.Ours && old.Runs(rule.Id) && !string.Equals(old.Name, name, StringComparison.OrdinalIgnoreCase))
                    Delete(old.Name);
        }

        public static void RemoveById(string id)
        {
            foreach (TaskRow task in Query())
                if (task.Ours && task.Runs(id)) Delete(task.Name);
        }

        public static bool HasTaskFor(string id)
        {
            return Query().Exists(t => t.Ours && t.Runs(id));
        }

        /// <summary>Reprend sous le nom actuel les tâches que l'ancien nom du programme a laissées ; renvoie leur nombre.</summary>
        public static int MigrateLegacyTasks(List<PurgeRule> rules, string exePath)
        {
            List<TaskRow> tasks = Query();
            int moved = 0;
            foreach (PurgeRule rule in rules)
            {
                if (!rule.ScheduleEnabled || !RuleValidator.IsValidId(rule.Id)) continue;
                List<TaskRow> legacy = tasks.FindAll(t => !t.Ours && t.Runs(rule.Id)
                    && t.Name.IndexOf(LegacyName, StringComparison.OrdinalIgnoreCase) >= 0);
                if (legacy.Count == 0) continue;
                Register(rule, exePath);
                foreach (TaskRow old in legacy) Delete(old.Name);
                moved++;
            }
            return moved;
        }

        /// <summary>
        /// Le nom de la règle, lisible, sans les caractères qu'un nom de tâche refuse ni ceux que la page de code
        /// OEM de la console ne porte pas : Query relit ainsi le nom tel qu'il a été écrit.
        /// </summary>
        private static string TaskName(string ruleName)
        {
            StringBuilder sb = new StringBuilder();
            Encoding oem = Oem;
            foreach (char c in ruleName ?? "")
                sb.Append(char.IsControl(c) || "\\/:*?\"<>|%".IndexOf(c) >= 0 || oem.GetString(oem.GetBytes(new[] { c })) != c.ToString() ? '_' : c);
            string name = sb.ToString().Trim().TrimEnd('.');
            return name.Length == 0 ? "Règle" : name;
        }

        private static void Delete(string name)
        {
            Run("/Delete /F /TN \"" + name + "\"");
        }

        private static List<TaskRow> Query()
        {
            List<TaskRow> rows = new List<TaskRow>();
            foreach (string line in Run("/Query /FO CSV /V /NH").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Deuxième colonne : le nom complet de la tâche (« \Dossier\Nom »).
                string[] fields = line.Split(new[] { "\",\"" }, StringSplitOptions.None);
                if (fields.Length > 1) rows.Add(new TaskRow { Name = fields[1], Line = line });
            }
            return rows;
        }

        private static Encoding Oem { get { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); } }

        /// <summary>Lance schtasks.exe du dossier système ; un échec lève son propre message.</summary>
        private static string Run(string arguments)
        {
            Encoding oem = Oem;
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = oem,
                StandardErrorEncoding = oem
            };
            using (Process process = Process.Start(start))
            {
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException((error.Result.Trim().Length > 0 ? error.Result : output).Trim());
                return output;
            }
        }
    }
}
