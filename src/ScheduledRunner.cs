using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace NormeFen
{
    /// <summary>Suppression automatique : aucune fenêtre, aucune question ; le plafond de la règle borne l'effacement.</summary>
    public static class ScheduledRunner
    {
        public static string Run(PurgeRule rule, Journal journal)
        {
            List<string> errors = RuleValidator.Validate(rule);
            if (errors.Count > 0) return "Règle refusée, rien n'a été effacé : " + errors[0];
            string error;
            string root = PathGuard.ResolveRoot(rule.Root, out error);
            if (root == null) return "Dossier refusé, rien n'a été effacé : " + error;

            Plan plan = Scanner.Scan(rule, root, null, CancellationToken.None);
            // Un élément qui ne tient plus sous le plafond attend une prochaine exécution, et la suite continue
            // avec ceux qui tiennent ; un dossier plus gros que le plafond n'est jamais effacé en partie.
            int planned = 0;
            bool capped = false;
            List<string> tooBig = new List<string>();
            foreach (PlanItem item in plan.Items)
            {
                if (planned + item.Files.Count <= rule.MaxFilesPerRun) { planned += item.Files.Count; continue; }
                item.Include = false;
                if (item.Files.Count > rule.MaxFilesPerRun) tooBig.Add("« " + item.RelativePath + " »");
                else capped = true;
            }
            ExecutionResult res = Eraser.Execute(plan, rule.Method, null, CancellationToken.None);

            JournalEntry entry = journal.NewEntry("purge");
            entry.Rule = rule.Name;
            entry.Purpose = rule.Purpose;
            entry.Root = root;
            entry.Criteria = rule.Describe();
            entry.Method = PurgeRule.MethodLabel(rule.Method);
            entry.Files = res.FilesDeleted;
            entry.Dirs = res.DirsDeleted;
            entry.Bytes = res.Bytes;
            entry.Failed = res.Failed;
            entry.Changed = res.Changed;
            entry.Trigger = "planifiée";
            journal.Append(entry, res.ErasedPaths);

            StringBuilder summary = new StringBuilder(Fmt.Count(res.FilesDeleted) + " fichier(s) effacé(s) (" + Fmt.Bytes(res.Bytes) + ")");
            if (res.DirsDeleted > 0) summary.Append(", " + Fmt.Count(res.DirsDeleted) + " dossier(s) supprimé(s)");
            if (res.Failed > 0) summary.Append(", " + Fmt.Count(res.Failed) + " échec(s)");
            if (res.Changed > 0) summary.Append(", " + Fmt.Count(res.Changed) + " modifié(s) depuis l'analyse, conservé(s)");
            if (capped) summary.Append(" ; plafond de " + Fmt.Count(rule.MaxFilesPerRun) + " fichiers atteint, la suite à la prochaine exécution");
            if (tooBig.Count > 0)
                summary.Append(" ; " + string.Join(", ", tooBig) + " non effacé(s) : le plafond de " + Fmt.Count(rule.MaxFilesPerRun)
                    + " fichiers est inférieur à son nombre de fichiers");
            return summary.Append('.').ToString();
        }
    }
}
