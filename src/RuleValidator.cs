using System;
using System.Collections.Generic;

namespace NormeFen
{
    /// <summary>
    /// Validation commune des règles : énumérations, limites, motifs, textes et planification.
    /// Pas d'expressions régulières : les motifs ne contiennent que des noms.
    /// </summary>
    public static class RuleValidator
    {
        /// <summary>Nombre maximal de motifs par champ (Inclure / Exclure).</summary>
        public const int MaxPatterns = 64;
        /// <summary>Longueur maximale d'un motif.</summary>
        public const int MaxPatternLength = 128;
        /// <summary>Longueur maximale du motif de l'opération.</summary>
        public const int MaxPurposeLength = 500;
        /// <summary>Longueur maximale du nom d'une règle.</summary>
        public const int MaxNameLength = 80;

        /// <summary>Erreurs bloquantes d'une règle ; liste vide = règle saine.</summary>
        public static List<string> Validate(PurgeRule r)
        {
            var errs = new List<string>();
            if (r == null) { errs.Add("Règle vide."); return errs; }
            if (!Enum.IsDefined(typeof(Scope), r.Scope)) errs.Add("Type de cible inconnu.");
            if (!Enum.IsDefined(typeof(AgeUnit), r.AgeUnit)) errs.Add("Unité d'ancienneté inconnue.");
            if (!Enum.IsDefined(typeof(DateBasis), r.DateBasis)) errs.Add("Référence de date inconnue.");
            if (!Enum.IsDefined(typeof(EraseMethod), r.Method)) errs.Add("Méthode d'effacement inconnue.");
            // The upper bound depends on the unit, roughly a century each way: 36500 days, 1200
            // months or 100 years.
            int ageMax = r.AgeUnit == AgeUnit.Days ? 36500 : r.AgeUnit == AgeUnit.Months ? 1200 : 100;
            if (r.AgeValue < 0 || r.AgeValue > ageMax) errs.Add("Ancienneté hors limites (0 à " + ageMax + ").");
            if (r.MinSizeKb < 0 || r.MinSizeKb > 1000000000L) errs.Add("Taille minimale hors limites.");
            string perr;
            // Include must yield at least one pattern; an empty or blank field parses to an empty
            // list and is refused.
            if (ParsePatterns(r.Include, out perr) == null) errs.Add("Noms à inclure : " + perr);
            else if (ParsePatterns(r.Include, out perr).Count == 0) errs.Add("Noms à inclure : indiquez au moins un motif (ex. *).");
            // Exclude may be empty; only malformed patterns are rejected.
            if (ParsePatterns(r.Exclude, out perr) == null) errs.Add("Noms à exclure : " + perr);
            if (!IsCleanText(r.Purpose, MaxPurposeLength))
                errs.Add("Motif : " + MaxPurposeLength + " caractères maximum, sans caractère de contrôle.");
            if (!IsCleanText(r.Name, MaxNameLength))
                errs.Add("Nom de règle : " + MaxNameLength + " caractères maximum, sans caractère de contrôle.");
            // A null Id is allowed for an unsaved rule, but any Id that is set must have the valid
            // form.
            if (r.Id != null && !IsValidId(r.Id)) errs.Add("Identifiant de règle invalide.");
            if (r.ScheduleEnabled)
            {
                if (!Enum.IsDefined(typeof(Frequency), r.Frequency) || !Enum.IsDefined(typeof(System.DayOfWeek), r.ScheduleDay))
                    errs.Add("Planification : fréquence inconnue.");
                if (r.ScheduleHour < 0 || r.ScheduleHour > 23 || r.ScheduleMinute < 0 || r.ScheduleMinute > 59)
                    errs.Add("Planification : heure invalide.");
                if (r.ScheduleDayOfMonth < 1 || r.ScheduleDayOfMonth > 28) errs.Add("Planification : jour du mois entre 1 et 28.");
                if (r.MaxFilesPerRun < 1 || r.MaxFilesPerRun > 1000000) errs.Add("Planification : plafond entre 1 et 1 000 000 fichiers.");
                // Scheduling requires a saved rule with a valid Id, not just a non-null one.
                if (!IsValidId(r.Id)) errs.Add("Planification : la règle doit être enregistrée.");
            }
            // Historique de planification : longueur bornée, sans caractère de contrôle.
            if (!IsCleanText(r.LastRunSummary, 400) || !IsCleanText(r.LastRunUtc, 40))
                errs.Add("Historique de planification invalide.");
            return errs;
        }

        /// <summary>Vrai pour un identifiant de 32 hex en minuscules.</summary>
        public static bool IsValidId(string id)
        {
            // Uppercase hex is rejected, so Ids must be produced and compared in lowercase.
            if (id == null || id.Length != 32) return false;
            foreach (char c in id)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        /// <summary>Vrai si la chaîne est absente ou de longueur bornée sans caractère de contrôle
        /// (CR / LF tolérés pour rester confortable à la frappe).</summary>
        public static bool IsCleanText(string s, int max)
        {
            // Null counts as clean; the length limit and control-character check apply only to
            // non-null text.
            if (s == null) return true;
            if (s.Length > max) return false;
            foreach (char c in s)
                if (char.IsControl(c) && c != '\r' && c != '\n') return false;
            return true;
        }

        /// <summary>Découpe et valide une liste de motifs séparés par « ; » ou « , ».
        /// Retourne null en cas d'erreur, décrite dans error.</summary>
        public static List<string> ParsePatterns(string input, out string error)
        {
            error = null;
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(input)) return list;
            // Both ';' and ',' separate patterns; empty pieces such as "a;;b" or a trailing ';'
            // are ignored.
            foreach (string raw in input.Split(new[] { ';', ',' }))
            {
                string v = raw.Trim();
                if (v.Length == 0) continue;
                if (v.Length > MaxPatternLength) { error = "motif trop long (" + MaxPatternLength + " caractères max)."; return null; }
                foreach (char c in v)
                    if (!(char.IsLetterOrDigit(c) || c == ' ' || c == '*' || c == '?' || "._-()[]{}'+&@#!~=^%$".IndexOf(c) >= 0))
                    { error = "caractère « " + c + " » non autorisé dans « " + v + " » (pas de chemin, uniquement des noms)."; return null; }
                // Rejects patterns made only of dots, such as "." or "..".
                if (v.Trim('.').Length == 0) { error = "motif « " + v + " » invalide."; return null; }
                list.Add(v);
                // Checked after adding, so the 65th pattern triggers the error and at most 64 are
                // returned.
                if (list.Count > MaxPatterns) { error = "trop de motifs (" + MaxPatterns + " max)."; return null; }
            }
            return list;
        }
    }

    /// <summary>
    /// Motifs de noms : jokers * (plusieurs caractères) et ? (un caractère), insensibles à
    /// la casse, sur le seul nom (jamais le chemin).
    /// </summary>
    public static class Glob
    {
        /// <summary>Comparaison simple par backtracking ; les motifs sont courts.</summary>
        public static bool IsMatch(string text, string pattern)
        {
            // Uppercasing both sides with the invariant culture makes matching case-insensitive
            // and independent of the user's culture.
            text = text.ToUpperInvariant();
            pattern = pattern.ToUpperInvariant();
            int t = 0, p = 0, star = -1, mark = 0;
            while (t < text.Length)
            {
                if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t])) { t++; p++; continue; }
                // Remembers the star and where the text stood, so a later mismatch can let the
                // star absorb one more character.
                if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = t; continue; }
                // Backtracks to the last star and consumes one more text character. Example:
                // "*.TXT" against "A.B.TXT" retries after the first '.' fails.
                if (star >= 0) { p = star + 1; t = ++mark; continue; }
                return false;
            }
            while (p < pattern.Length && pattern[p] == '*') p++;
            return p == pattern.Length;
        }

        public static bool MatchesAny(string name, List<string> patterns)
        {
            // An empty pattern list matches nothing, so an empty exclude list never rejects a
            // name.
            foreach (string p in patterns) if (IsMatch(name, p)) return true;
            return false;
        }
    }
}
