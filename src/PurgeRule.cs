/*
 * Defines a purge rule as a DataContract whose members carry explicit Order values, together with
 * its display texts, its schedule computation and its age cutoff. Scanner.Scan clones the rule and
 * reads Scope, Recursive, the patterns, the size and hidden or read-only flags, and the cutoff
 * from CutoffUtc. The scheduling members feed ScheduleText for display and NextRun for the next
 * due time. CreateDefault supplies the starting values, and RuleValidator.Validate checks the
 * ranges these methods rely on.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

namespace NormeFen
{
    /// <summary>
    /// Règle d'élimination. Les noms suivent de simples motifs (jokers * et ?), jamais
    /// d'expression régulière. Les motifs « exclus » gagnent (exemple : inclure le_fichier.txt,
    /// exclure le_fichier_final.txt).
    /// </summary>
    [DataContract]
    public sealed class PurgeRule
    {
        /// <summary>
        /// CreateDefault copies this value into MaxFilesPerRun, and the validator accepts 1 to 1
        /// 000 000 when a schedule is enabled.
        /// </summary>
        public const int DefaultMaxFilesPerRun = 1000;

        [DataMember(Order = 1)] public string Name;                 // nom identifiant
        [DataMember(Order = 2)] public string Root;

        [DataMember(Order = 3)] public Scope Scope;                 // fichiers/1er niveau
        [DataMember(Order = 4)] public bool Recursive;              // inclure les sous-dossiers
        [DataMember(Order = 5)] public string Include;              // motifs, « ; » séparés
        [DataMember(Order = 6)] public string Exclude;
        /// <summary>
        /// Together with AgeUnit, this field drives CutoffUtc and the age part of Describe.
        /// </summary>
        [DataMember(Order = 7)] public int AgeValue;                // 0 = pas de critère d'âge
        [DataMember(Order = 8)] public AgeUnit AgeUnit;
        [DataMember(Order = 9)] public DateBasis DateBasis;
        [DataMember(Order = 10)] public long MinSizeKb;             // fichiers seulement ; 0 = aucun minimum
        [DataMember(Order = 11)] public bool IncludeHidden;         // cachés/système
        [DataMember(Order = 12)] public bool IncludeReadOnly;
        [DataMember(Order = 13)] public bool RemoveEmptyDirs;
        [DataMember(Order = 14)] public EraseMethod Method;

        // ------------------------------------------------------------ motif, planification
        [DataMember(Order = 15)] public string Purpose;            // motif de l'opération
        [DataMember(Order = 16)] public string Id;                 // identifiant 32 hex
        [DataMember(Order = 17)] public bool ScheduleEnabled;
        [DataMember(Order = 18)] public Frequency Frequency;
        [DataMember(Order = 19)] public int ScheduleHour;
        [DataMember(Order = 20)] public int ScheduleMinute;
        [DataMember(Order = 21)] public System.DayOfWeek ScheduleDay;
        /// <summary>
        /// NextRun tests day.Day for equality with this value, so a monthly rule fires only on that
        /// exact day of the month.
        /// </summary>
        [DataMember(Order = 22)] public int ScheduleDayOfMonth;     // 1..28
        [DataMember(Order = 23)] public int MaxFilesPerRun;         // plafond de fichiers par exécution
        /// <summary>
        /// LastRunText parses this string with the invariant culture and round-trip kind, and shows
        /// nothing if parsing fails.
        /// </summary>
        [DataMember(Order = 24)] public string LastRunUtc;
        [DataMember(Order = 25)] public string LastRunSummary;

        /// <summary>Nom affiché, jamais null.</summary>
        public string DisplayName { get { return Name ?? ""; } }
        public string RootText { get { return Root ?? ""; } }
        /// <summary>
        /// Joins the criteria description and the method label into one display line.
        /// </summary>
        public string CriteriaText { get { return Describe() + " · " + MethodLabel(Method); } }
        public string ScheduleSummary { get { return ScheduleEnabled ? ScheduleText() : "À la demande"; } }
        public bool IsScheduled { get { return ScheduleEnabled; } }
        public string ScheduleGlyph { get { return ScheduleEnabled ? "\uE823" : "\uE916"; } }
        public string LastRunText
        {
            get
            {
                // With no recorded run, a scheduled rule shows a "never run automatically" text
                // and an unscheduled rule shows an empty string.
                if (string.IsNullOrEmpty(LastRunUtc))
                    return ScheduleEnabled ? "jamais exécutée automatiquement" : "";
                DateTime d;
                if (!DateTime.TryParse(LastRunUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out d)) return "";
                // A value parsed without a UTC or offset marker has Unspecified kind, and
                // ToLocalTime treats it as UTC before converting it.
                return d.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
                    + " — " + (LastRunSummary ?? "");
            }
        }

        /// <summary>Libellé d'une méthode, pour l'affichage.</summary>
        public static string MethodLabel(EraseMethod m)
        {
            switch (m)
            {
                case EraseMethod.RecycleBin: return "Corbeille (réversible)";
                case EraseMethod.Permanent: return "Suppression définitive";
                // The default branch covers Secure and any value outside the enum.
                default: return "Effacement sécurisé (écrasement + anonymisation du nom)";
            }
        }

        /// <summary>Règle proposée par défaut : fichiers, tous les noms, sans critère d'âge, effacement sécurisé.</summary>
        public static PurgeRule CreateDefault()
        {
            // Id stays null and ScheduleEnabled stays false, so the validator accepts the rule
            // until a schedule is switched on, at which point a valid Id is required.
            return new PurgeRule
            {
                Name = "",
                Root = "",
                Scope = Scope.Files,
                Recursive = true,
                Include = "*",
                Exclude = "",
                AgeValue = 0,
                AgeUnit = AgeUnit.Years,
                DateBasis = DateBasis.Modified,
                MinSizeKb = 0,
                IncludeHidden = false,
                IncludeReadOnly = false,
                RemoveEmptyDirs = true,
                Method = EraseMethod.Secure,
                Purpose = "",
                Frequency = Frequency.Weekly,
                ScheduleHour = 8,
                ScheduleMinute = 0,
                ScheduleDay = System.DayOfWeek.Monday,
                ScheduleDayOfMonth = 1,
                MaxFilesPerRun = PurgeRule.DefaultMaxFilesPerRun
            };
        }

        /// <summary>Nouvel identifiant 32 hex aléatoire.</summary>
        public static string NewId() { return Hex.Of(Secrets.Random(16)); }

        /// <summary>
        /// The array is indexed by the numeric DayOfWeek value, with Sunday at 0, so a value
        /// outside 0 to 6 throws.
        /// </summary>
        static readonly string[] Days = { "dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi" };
        public static string DayName(System.DayOfWeek d) { return Days[(int)d]; }
        public string ScheduleText()
        {
            // Hour 8 and minute 5 give "08:05".
            string t = ScheduleHour.ToString("00") + ":" + ScheduleMinute.ToString("00");
            switch (Frequency)
            {
                case Frequency.Daily: return "Chaque jour à " + t;
                case Frequency.Weekly: return "Chaque " + DayName(ScheduleDay) + " à " + t;
                // Monthly and any unknown frequency fall through to this branch, so 15 gives "Le
                // 15 de chaque mois à …" and 1 gives "Le 1er …".
                default: return "Le " + (ScheduleDayOfMonth == 1 ? "1er" : ScheduleDayOfMonth.ToString())
                    + " de chaque mois à " + t;
            }
        }

        /// <summary>Prochaine échéance postérieure à l'instant donné.</summary>
        public DateTime NextRun(DateTime now)
        {
            // The scan starts at midnight of the given day and returns the first matching day
            // whose hour and minute come strictly after now. For a weekly Monday 08:00 rule called
            // on a Monday at 09:00, today's candidate is not later than now, so the result is the
            // following Monday at 08:00.
            DateTime day = now.Date;
            // 400 days covers any weekday and any day of the month from 1 to 28.
            for (int i = 0; i < 400; i++)
            {
                bool isDay = Frequency == Frequency.Daily
                    || (Frequency == Frequency.Weekly && day.DayOfWeek == ScheduleDay)
                    || (Frequency == Frequency.Monthly && day.Day == ScheduleDayOfMonth);
                DateTime cand = day.AddHours(ScheduleHour).AddMinutes(ScheduleMinute);
                if (isDay && cand > now) return cand;
                day = day.AddDays(1);
            }
            // This fallback is reached only when no day in the window matches, for example with an
            // unknown frequency.
            return now.AddDays(1);
        }

        /// <summary>
        /// Every field is a string or a value type, so the shallow copy is independent of later
        /// edits to the original.
        /// </summary>
        public PurgeRule Clone() { return (PurgeRule)MemberwiseClone(); }

        /// <summary>Date de coupure en UTC d'après l'ancienneté, null si pas de critère.</summary>
        public DateTime? CutoffUtc(DateTime nowUtc)
        {
            // Zero or a negative age means there is no cutoff, and the scanner then skips the age
            // test.
            if (AgeValue <= 0) return null;
            switch (AgeUnit)
            {
                case AgeUnit.Days: return nowUtc.AddDays(-AgeValue);
                // AddMonths clamps to the end of the month, so one month before the 31st lands on
                // the last day of the previous month.
                case AgeUnit.Months: return nowUtc.AddMonths(-AgeValue);
                // Years and any value outside the enum use AddYears.
                default: return nowUtc.AddYears(-AgeValue);
            }
        }

        /// <summary>Description lisible des critères.</summary>
        public string Describe()
        {
            var sb = new StringBuilder();
            sb.Append(Scope == Scope.Files ? "Fichiers" : "Dossiers inactifs (1er niveau)");
            // The Include text is shown as typed, not as parsed by ParsePatterns.
            sb.Append(" · inclure « ").Append(Include).Append(" »");
            if (!string.IsNullOrEmpty(Exclude)) sb.Append(" · exclure « ").Append(Exclude).Append(" »");
            if (AgeValue > 0)
            {
                string unit = AgeUnit == AgeUnit.Days ? "jour(s)" : AgeUnit == AgeUnit.Months ? "mois" : "an(s)";
                string basis = DateBasis == DateBasis.Modified ? "modification"
                    : DateBasis == DateBasis.Created ? "création" : "dernier accès";
                sb.Append(" · plus ancien que ").Append(AgeValue).Append(' ').Append(unit).Append(" (date de ").Append(basis).Append(')');
            }
            // Recursion and minimum size appear only in Files mode, because ScanFolders reads
            // neither of them.
            if (Scope == Scope.Files)
            {
                sb.Append(Recursive ? " · sous-dossiers inclus" : " · dossier seul");
                // The invariant culture keeps the number free of group separators.
                if (MinSizeKb > 0) sb.Append(" · taille ≥ ").Append(MinSizeKb.ToString(CultureInfo.InvariantCulture)).Append(" Ko");
            }
            if (IncludeHidden) sb.Append(" · fichiers cachés/système inclus");
            if (IncludeReadOnly) sb.Append(" · lecture seule incluse");
            return sb.ToString();
        }
    }
}
