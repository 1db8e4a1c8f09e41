/*
 * Drives the purge page: the form is read into a PurgeRule, Analyze scans on a worker thread into
 * a Plan shown for review, ConfirmPlan asks for confirmation, and ExecutePlan erases and writes
 * the result to the journal. The fields plan, scanCts, execCts, pendingMethod and lastEntry carry
 * state between these steps. Each criteria change goes through Invalidate, which cancels a running
 * scan and drops a shown plan, so only a plan built from the current criteria reaches erasure.
 * Saved rules are loaded into the form by ApplyRule, saved and deleted here, and the vault toggle
 * adds or removes the purge root as a vault.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace NormeFen
{
    public sealed partial class MainWindow
    {
        // ------------------------------------------------------------------ vue

        private void InitPurge()
        {
            // PurposeBox and the method radios are not wired to Invalidate, so changing them keeps
            // the plan; both are read again at confirmation and execution.
            foreach (TextBox box in new[] { RootBox, IncludeBox, ExcludeBox, AgeBox, MinSizeBox })
                box.TextChanged += (s, e) => Invalidate();
            foreach (CheckBox box in new[] { RecursiveCheck, HiddenCheck, ReadOnlyCheck, EmptyDirsCheck })
            {
                box.Checked += (s, e) => Invalidate();
                box.Unchecked += (s, e) => Invalidate();
            }
            // Only Checked is hooked on the scope radios: checking one unchecks the other, so one
            // switch raises one event.
            ScopeFiles.Checked += (s, e) => { UpdateScopeUi(); Invalidate(); };
            ScopeFolders.Checked += (s, e) => { UpdateScopeUi(); Invalidate(); };
            AgeUnitCombo.SelectionChanged += (s, e) => Invalidate();
            DateBasisCombo.SelectionChanged += (s, e) => Invalidate();
            // The vault toggle is resynced only when the root box loses focus or a folder is
            // picked, not on each keystroke.
            RootBox.LostFocus += (s, e) => SyncVaultToggle();

            VaultToggle.Click += (s, e) => ToggleRootVault();

            BtnBrowse.Click += (s, e) =>
            {
                string folder = FolderPicker.Pick(W, "Choisir le dossier à purger", RootBox.Text.Trim());
                if (folder != null) { RootBox.Text = folder; SyncVaultToggle(); }
            };
            BtnAdvanced.Click += (s, e) =>
            {
                bool show = AdvancedPanel.Visibility != System.Windows.Visibility.Visible;
                AdvancedPanel.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                AdvancedChevron.Text = show ? "\uE70D" : "\uE76C";
            };
            BtnAnalyze.Click += (s, e) => Analyze();
            // The cancel button only signals the token; Analyze sees the
            // OperationCanceledException and resets the preview.
            BtnCancelScan.Click += (s, e) => { if (scanCts != null) scanCts.Cancel(); };
            PlanFilter.TextChanged += (s, e) => ApplyPlanFilter();
            SelectAll.Click += (s, e) =>
            {
                if (plan == null) return;
                bool value = SelectAll.IsChecked == true;
                // Goes through the default view of plan.Items, so with a filter set only the
                // visible rows are changed.
                foreach (PlanItem item in System.Windows.Data.CollectionViewSource.GetDefaultView(plan.Items).Cast<PlanItem>())
                    item.Include = value;
            };
            BtnErase.Click += (s, e) => ConfirmPlan();
            BtnConfirmCancel.Click += (s, e) => CloseDialog();
            BtnConfirmOk.Click += (s, e) => ExecutePlan();
            // Irreversible methods need the word typed exactly, after trimming and with case,
            // before the erase button is enabled.
            ConfirmInput.TextChanged += (s, e) => BtnConfirmOk.IsEnabled = ConfirmInput.Text.Trim() == "EFFACER";
            BtnExecStop.Click += (s, e) =>
            {
                // Cancellation is cooperative; the button is disabled so the stop cannot be sent
                // twice.
                if (execCts != null) execCts.Cancel();
                BtnExecStop.IsEnabled = false;
                ExecTitle.Text = "Arrêt après l'élément en cours…";
            };
            BtnResultClose.Click += (s, e) => CloseDialog();
            // lastEntry is null after a failed journal write, and the click then does nothing.
            BtnResultCert.Click += (s, e) => { if (lastEntry != null) ExportCertificate(lastEntry); };

            RuleCombo.SelectionChanged += (s, e) =>
            {
                ComboBoxItem item = RuleCombo.SelectedItem as ComboBoxItem;
                // loadingRule is set while RefreshRules rebuilds the combo, so those selection
                // changes do not overwrite the form.
                if (item == null || loadingRule) return;
                PurgeRule rule = item.Tag as PurgeRule;          // null = nouvelle règle
                ApplyRule(rule ?? PurgeRule.CreateDefault());
                // Delete is enabled only for a saved rule, not for the new purge entry.
                BtnDeleteRule.IsEnabled = rule != null;
                UpdateScheduleCaption();
            };
            // SaveRule receives the trimmed prompt text; Escape closes the prompt without calling
            // it.
            BtnSaveRule.Click += (s, e) => ShowPrompt("Enregistrer la règle",
                "Donnez un nom parlant, par exemple « CV candidats non retenus > 2 ans ».",
                currentRuleName, "Enregistrer", SaveRule);
            BtnDeleteRule.Click += (s, e) => DeleteRule();

            // The combo lands on index 0 while loadingRule is set, so the form keeps its initial
            // values rather than being reloaded.
            RefreshRules(null);
            UpdateScopeUi();
            ResetPreview();
        }

        private void UpdateScopeUi()
        {
            // Folder scope disables recursion, minimum size and empty-folder removal; ReadRule
            // still copies their values into the rule.
            bool folders = ScopeFolders.IsChecked == true;
            ScopeHint.Text = folders
                ? "Supprime entièrement chaque sous-dossier (1er niveau) dont aucun fichier n'est plus récent que la limite : idéal pour les dossiers clients clos."
                : "Supprime les fichiers qui correspondent aux critères, un par un.";
            RecursiveCheck.IsEnabled = !folders;
            MinSizeBox.IsEnabled = !folders;
            EmptyDirsCheck.IsEnabled = !folders;
        }

        /// <summary>
        /// loadingRule silences the field handlers while ApplyRule fills the form, which would
        /// otherwise toast once per field. A scan still running was started with the old
        /// parameters, so it is cancelled and its plan never shown.
        /// </summary>
        private void Invalidate()
        {
            if (loadingRule) return;
            // A running scan is cancelled even when no plan is shown yet; the toast appears only
            // when a shown plan was dropped.
            if (scanCts != null) scanCts.Cancel();
            if (plan == null) return;
            plan = null;
            ResetPreview();
            Toast("Paramètres modifiés : relancez l'analyse");
        }

        private void ResetPreview()
        {
            PreviewEmpty.Visibility = System.Windows.Visibility.Visible;
            PreviewScanning.Visibility = System.Windows.Visibility.Collapsed;
            PreviewReady.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Never throws on bad numbers: it records a message, keeps 0, appends RuleValidator's
        /// messages, and returns the rule anyway, so callers must check errors.Count.
        /// </summary>
        private PurgeRule ReadRule(List<string> errors)
        {
            PurgeRule r = PurgeRule.CreateDefault();
            r.Name = currentRuleName;
            r.Root = RootBox.Text.Trim();
            r.Scope = ScopeFolders.IsChecked == true ? Scope.InactiveFolders : Scope.Files;
            r.Recursive = RecursiveCheck.IsChecked == true;
            r.Include = IncludeBox.Text.Trim();
            r.Exclude = ExcludeBox.Text.Trim();
            int age = 0;
            string ageText = AgeBox.Text.Trim();
            // Empty means 0, no age condition; text such as "abc" adds an error and leaves age at
            // 0, since TryParse sets it to 0 on failure.
            if (ageText.Length > 0 && !int.TryParse(ageText, out age))
                errors.Add("Ancienneté : indiquez un nombre entier (0 pour aucune condition).");
            r.AgeValue = age;
            // Index and enum value match in both directions, as ApplyRule sets SelectedIndex from
            // the enum; no selection (-1) becomes the first value.
            r.AgeUnit = (AgeUnit)Math.Max(0, AgeUnitCombo.SelectedIndex);
            r.DateBasis = (DateBasis)Math.Max(0, DateBasisCombo.SelectedIndex);
            long size = 0;
            string sizeText = MinSizeBox.Text.Trim();
            if (sizeText.Length > 0 && !long.TryParse(sizeText, out size))
                errors.Add("Taille minimale : indiquez un nombre entier de Ko.");
            r.MinSizeKb = size;
            r.IncludeHidden = HiddenCheck.IsChecked == true;
            r.IncludeReadOnly = ReadOnlyCheck.IsChecked == true;
            r.RemoveEmptyDirs = EmptyDirsCheck.IsChecked == true;
            r.Method = SelectedMethod();
            r.Purpose = PurposeBox.Text.Trim();
            errors.AddRange(RuleValidator.Validate(r));
            return r;
        }

        private EraseMethod SelectedMethod()
        {
            if (MethodSecure.IsChecked == true) return EraseMethod.Secure;
            if (MethodPermanent.IsChecked == true) return EraseMethod.Permanent;
            // The recycle bin is the fallback when neither other method is checked.
            return EraseMethod.RecycleBin;
        }

        private void ApplyRule(PurgeRule r)
        {
            // Every field below raises change handlers; with loadingRule set, Invalidate returns
            // at once for each of them.
            loadingRule = true;
            try
            {
                currentRuleName = r.Name ?? "";
                RootBox.Text = r.Root ?? "";
                (r.Scope == Scope.InactiveFolders ? ScopeFolders : ScopeFiles).IsChecked = true;
                RecursiveCheck.IsChecked = r.Recursive;
                // A null include pattern becomes "*", matching every name.
                IncludeBox.Text = r.Include ?? "*";
                ExcludeBox.Text = r.Exclude ?? "";
                AgeBox.Text = r.AgeValue.ToString();
                AgeUnitCombo.SelectedIndex = (int)r.AgeUnit;
                DateBasisCombo.SelectedIndex = (int)r.DateBasis;
                MinSizeBox.Text = r.MinSizeKb.ToString();
                HiddenCheck.IsChecked = r.IncludeHidden;
                ReadOnlyCheck.IsChecked = r.IncludeReadOnly;
                EmptyDirsCheck.IsChecked = r.RemoveEmptyDirs;
                (r.Method == EraseMethod.Secure ? MethodSecure
                    : r.Method == EraseMethod.Permanent ? MethodPermanent : MethodRecycle).IsChecked = true;
                PurposeBox.Text = r.Purpose ?? "";
            }
            finally { loadingRule = false; }
            // Done after the try, because Invalidate is muted while loadingRule is set and would
            // neither drop the plan nor cancel a running scan.
            if (scanCts != null) scanCts.Cancel();
            // The plan is dropped without the toast Invalidate would show, since loading a rule is
            // an explicit change.
            plan = null;
            RootError.Visibility = System.Windows.Visibility.Collapsed;
            ResetPreview();
            UpdateScopeUi();
            // The toggle is resynced from the new root, so it shows whether that folder is already
            // a vault.
            SyncVaultToggle();
        }

        private void RefreshRules(string select)
        {
            loadingRule = true;
            try
            {
                RuleCombo.Items.Clear();
                RuleCombo.Items.Add(new ComboBoxItem { Content = "Nouvelle purge", Tag = null });
                // Items are rebuilt from settings, sorted by name ignoring case; select is matched
                // the same way.
                foreach (PurgeRule r in shell.Settings.Rules.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    ComboBoxItem item = new ComboBoxItem { Content = r.Name, Tag = r };
                    RuleCombo.Items.Add(item);
                    if (select != null && string.Equals(r.Name, select, StringComparison.CurrentCultureIgnoreCase))
                        RuleCombo.SelectedItem = item;
                }
                // An unknown or null select falls back to the new purge entry.
                if (RuleCombo.SelectedItem == null) RuleCombo.SelectedIndex = 0;
                BtnDeleteRule.IsEnabled = RuleCombo.SelectedIndex > 0;
            }
            finally { loadingRule = false; }
        }

        private void SaveRule(string name)
        {
            // A blank name is refused with a toast and nothing is saved.
            if (string.IsNullOrWhiteSpace(name)) { Toast("Donnez un nom à la règle"); return; }
            List<string> errors = new List<string>();
            // Set before ReadRule so the rule carries the new name; the form keeps this name even
            // if the errors below stop the save.
            currentRuleName = name;
            PurgeRule rule = ReadRule(errors);
            if (errors.Count > 0) { ShowMessage("Paramètres à corriger", "• " + string.Join("\n• ", errors), MsgKind.Warning); return; }
            // Enregistrer une règle DÉJÀ planifiée remplace son entrée dans le Planificateur
            // au lieu d'en créer une seconde.
            PurgeRule existing = shell.Settings.Rules.FirstOrDefault(
                r => string.Equals(r.Name, name, StringComparison.CurrentCultureIgnoreCase));
            // A valid stored Id is reused so the scheduled task stays tied to this rule; otherwise
            // a new Id is made.
            rule.Id = existing != null && RuleValidator.IsValidId(existing.Id) ? existing.Id : PurgeRule.NewId();
            if (existing != null)
            {
                // The purge form holds no schedule, so the schedule and last-run fields come from
                // the stored rule; saving from the form never changes them.
                rule.ScheduleEnabled = existing.ScheduleEnabled;
                rule.Frequency = existing.Frequency;
                rule.ScheduleDay = existing.ScheduleDay;
                rule.ScheduleDayOfMonth = existing.ScheduleDayOfMonth;
                rule.ScheduleHour = existing.ScheduleHour;
                rule.ScheduleMinute = existing.ScheduleMinute;
                rule.MaxFilesPerRun = existing.MaxFilesPerRun;
                rule.LastRunUtc = existing.LastRunUtc;
                rule.LastRunSummary = existing.LastRunSummary;
                // The old object is replaced, not updated; every display sorts by name, so list
                // order does not matter.
                shell.Settings.Rules.Remove(existing);
            }
            shell.Settings.Rules.Add(rule);
            shell.SaveSettings();
            if (rule.ScheduleEnabled)
            {
                // Only scheduled rules touch the task, and a failure keeps the saved rule and only
                // warns.
                try { WinTasks.Register(rule, Integrity.ExePath); }
                catch (Exception error)
                {
                    ShowMessage("Planification à revoir",
                        "La règle est enregistrée, mais sa tâche planifiée n'a pas pu être mise à jour : " + error.Message,
                        MsgKind.Warning);
                }
            }
            // Reselects the saved rule under loadingRule, so the form is not reloaded from it.
            RefreshRules(name);
            RefreshRulesList();
            UpdateScheduleCaption();
            Toast("Règle « " + name + " » enregistrée");
        }

        private void DeleteRule()
        {
            ComboBoxItem item = RuleCombo.SelectedItem as ComboBoxItem;
            PurgeRule rule = item == null ? null : item.Tag as PurgeRule;
            // Nothing happens when the new purge entry is selected.
            if (rule == null) return;
            string scheduleNote = rule.ScheduleEnabled
                ? " Sa suppression automatique (" + rule.ScheduleText().ToLowerInvariant() + ") sera retirée du Planificateur de tâches."
                : "";
            Ask("Supprimer la règle ?", "La règle « " + rule.Name + " » sera supprimée. Le journal des opérations déjà réalisées est conservé." + scheduleNote, "Supprimer", () =>
            {
                // Task removal errors are ignored; the rule is removed from settings either way.
                try { WinTasks.RemoveById(rule.Id); } catch (Exception) { }
                shell.Settings.Rules.Remove(rule);
                shell.SaveSettings();
                currentRuleName = "";
                RefreshRules(null);
                UpdateScheduleCaption();
                UpdateScheduledList();
                Toast("Règle supprimée");
            });
        }

        private void SyncVaultToggle()
        {
            string error;
            // An empty box gives null, so the toggle is disabled and unchecked without calling
            // ResolveRoot.
            string real = RootBox.Text.Trim().Length > 0 ? PathGuard.ResolveRoot(RootBox.Text, out error) : null;
            VaultToggle.IsEnabled = real != null && shell.HasVault;
            // Checked only when the resolved root is itself a vault, not merely inside one.
            VaultToggle.IsChecked = real != null && shell.Settings.Vaults.Any(v => PathGuard.Same(v, real));
        }

        /// <summary>
        /// Runs after the click has already flipped IsChecked, so the checked state is the user's
        /// wish.
        /// </summary>
        private void ToggleRootVault()
        {
            string error;
            string real = PathGuard.ResolveRoot(RootBox.Text, out error);
            if (real == null)
            {
                // An unresolvable root shows the refusal under the box and leaves the toggle off.
                VaultToggle.IsChecked = false;
                RootError.Text = error;
                RootError.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            if (VaultToggle.IsChecked == true)
            {
                // The toggle goes back off either at once when AddVault refuses, or later through
                // onCancel when the user cancels the confirmation.
                if (!AddVault(real, null, () => VaultToggle.IsChecked = false)) VaultToggle.IsChecked = false;
            }
            else
            {
                VaultStatus vs = shell.VaultStatuses.FirstOrDefault(v => PathGuard.Same(v.Path, real));
                if (vs != null) RemoveVault(vs, null);
                VaultToggle.IsChecked = true;              // la coche suivra l'annulation
                // RemoveVault's Ask has just set msgOk to the removal callback; SyncVaultToggle is
                // chained after it, so on confirmation the toggle turns off, while on cancel msgOk
                // is not run and the toggle stays on.
                msgOk = (Action)Delegate.Combine(msgOk, new Action(SyncVaultToggle));
            }
        }

        // ------------------------------------------------------------ analyse

        private async void Analyze()
        {
            // Checks run in order: form errors, root resolution, then journal presence; nothing is
            // scanned while the journal is unavailable.
            List<string> errors = new List<string>();
            PurgeRule rule = ReadRule(errors);
            if (errors.Count > 0)
            {
                ShowMessage("Paramètres à corriger", "• " + string.Join("\n• ", errors), MsgKind.Warning);
                return;
            }
            string error;
            string root = PathGuard.ResolveRoot(rule.Root, out error);
            if (root == null)
            {
                RootError.Text = error;
                RootError.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            RootError.Visibility = System.Windows.Visibility.Collapsed;
            if (shell.Journal == null)
            {
                ShowMessage("Journal indisponible", "Sans journal, aucune purge n'est possible (obligation de traçabilité).", MsgKind.Error);
                return;
            }

            PreviewEmpty.Visibility = System.Windows.Visibility.Collapsed;
            PreviewReady.Visibility = System.Windows.Visibility.Collapsed;
            PreviewScanning.Visibility = System.Windows.Visibility.Visible;
            ScanText.Text = "Préparation…";
            BtnAnalyze.IsEnabled = false;
            // A new source per scan; Invalidate and the cancel button act on whichever scan is
            // current.
            scanCts = new CancellationTokenSource();
            CancellationToken token = scanCts.Token;
            // Progress is created on the UI thread, so its callback runs there and can update
            // ScanText.
            Progress<int> progress = new Progress<int>(n => ScanText.Text = Fmt.Count(n) + " fichiers examinés");

            try
            {
                // plan is assigned before the cancellation test, then reset to null in the catch
                // if that test throws.
                plan = await Task.Run(() => Scanner.Scan(rule, root, progress, token));
                // A change made as the scan was ending cancels it too: its plan is dropped below.
                token.ThrowIfCancellationRequested();
                ShowPlan();
            }
            catch (OperationCanceledException)
            {
                // A cancelled scan resets the preview without a message.
                plan = null;
                ResetPreview();
            }
            catch (Exception error2)
            {
                plan = null;
                ResetPreview();
                ShowMessage("Analyse impossible", error2.Message, MsgKind.Error);
            }
            finally { BtnAnalyze.IsEnabled = true; }
        }

        /// <summary>
        /// Each item's PropertyChanged recomputes the totals, so ticking or unticking a row updates
        /// count and size at once.
        /// </summary>
        private void ShowPlan()
        {
            PreviewScanning.Visibility = System.Windows.Visibility.Collapsed;
            PreviewReady.Visibility = System.Windows.Visibility.Visible;
            foreach (PlanItem item in plan.Items)
                item.PropertyChanged += (s, e) => UpdatePlanStats();
            // The filter text is cleared before ApplyPlanFilter, which then removes any filter
            // left from an earlier plan.
            PlanFilter.Text = "";
            PlanList.ItemsSource = plan.Items;
            ApplyPlanFilter();
            // Setting IsChecked from code does not raise Click, so the items keep their own
            // Include values.
            SelectAll.IsChecked = true;

            // The total counts links, hidden, read-only, inaccessible and excluded folders; the
            // tooltip details the first four and up to 12 notices.
            int skipped = plan.SkippedLinks + plan.SkippedHidden + plan.SkippedReadOnly + plan.Inaccessible + plan.ExcludedFolders;
            StatSkipped.Text = Fmt.Count(skipped);
            StringBuilder tip = new StringBuilder();
            if (plan.SkippedLinks > 0) tip.AppendLine("• " + Fmt.Count(plan.SkippedLinks) + " lien(s) ou jonction(s) : jamais suivis");
            if (plan.SkippedHidden > 0) tip.AppendLine("• " + Fmt.Count(plan.SkippedHidden) + " élément(s) caché(s) ou système");
            if (plan.SkippedReadOnly > 0) tip.AppendLine("• " + Fmt.Count(plan.SkippedReadOnly) + " fichier(s) en lecture seule");
            if (plan.Inaccessible > 0) tip.AppendLine("• " + Fmt.Count(plan.Inaccessible) + " dossier(s) inaccessible(s)");
            foreach (string notice in plan.Notices.Take(12)) tip.AppendLine("• " + notice);
            StatSkippedPanel.ToolTip = tip.Length > 0 ? tip.ToString().TrimEnd() : "Aucun élément ignoré";

            // Message priority: truncation first, then no match, then safety notices, otherwise
            // empty.
            if (plan.Truncated) PlanNotice.Text = "Aperçu limité à " + Fmt.Count(500000L) + " fichiers : affinez les critères.";
            else if (plan.Items.Count == 0) PlanNotice.Text = "Aucun élément ne correspond aux critères.";
            else if (plan.Notices.Count > 0) PlanNotice.Text = plan.Notices.Count + " dossier(s) écarté(s) par sécurité (survolez « ignorés »).";
            else PlanNotice.Text = "";
            UpdatePlanStats();
        }

        private void ApplyPlanFilter()
        {
            if (plan == null) return;
            string text = PlanFilter.Text.Trim();
            System.ComponentModel.ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(plan.Items);
            // A null predicate shows every item; otherwise rows whose relative path contains the
            // text, ignoring case.
            view.Filter = text.Length == 0 ? (Predicate<object>)null :
                o => ((PlanItem)o).RelativePath.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Totals cover every included item, hidden by the filter or not; with three rows ticked
        /// and one filtered out, the count is still 3.
        /// </summary>
        private void UpdatePlanStats()
        {
            if (plan == null) return;
            int count = 0, files = 0;
            long size = 0;
            foreach (PlanItem item in plan.Items)
                if (item.Include) { count++; files += item.Files.Count; size += item.Size; }
            StatCount.Text = Fmt.Count(count);
            StatSize.Text = Fmt.Bytes(size);
            bool folders = plan.Rule.Scope == Scope.InactiveFolders;
            EraseLabel.Text = count == 0 ? "Effacer" : "Effacer " + Fmt.Count(count) + (folders ? " dossier(s)" : " fichier(s)");
            // Erase is enabled only while at least one item is included.
            BtnErase.IsEnabled = count > 0;
        }

        // ------------------------------------------------------- confirmation

        private void ConfirmPlan()
        {
            if (plan == null) return;
            // The method is fixed here, so changing the radios while the confirmation is open does
            // not change what ExecutePlan uses.
            pendingMethod = SelectedMethod();
            List<PlanItem> chosen = plan.Items.Where(i => i.Include).ToList();
            int files = chosen.Sum(i => i.Files.Count);
            long size = chosen.Sum(i => i.Size);
            bool folders = plan.Rule.Scope == Scope.InactiveFolders;
            bool recycle = pendingMethod == EraseMethod.RecycleBin;

            ConfirmTitle.Text = recycle ? "Mettre à la corbeille ?" : "Effacer définitivement ?";
            string verb = pendingMethod == EraseMethod.Secure ? "écrasés puis supprimés"
                : pendingMethod == EraseMethod.Permanent ? "supprimés sans passer par la corbeille"
                : "déplacés dans la corbeille";
            ConfirmBody.Text = Fmt.Count(files) + " fichier(s) (" + Fmt.Bytes(size) + ")" +
                (folders ? ", répartis dans " + Fmt.Count(chosen.Count) + " dossier(s)," : "") +
                " seront " + verb + " dans :\n" + plan.Root;

            StringBuilder warning = new StringBuilder(recycle
                ? "La corbeille conserve les données : pour le RGPD, préférez l'effacement sécurisé."
                : "Cette action est irréversible.");
            // No age limit, include "*" and no exclude means every scanned item matches, and the
            // warning says so.
            if (plan.Rule.AgeValue == 0 && plan.Rule.Include.Trim() == "*" && string.IsNullOrEmpty(plan.Rule.Exclude))
                warning.Append(" Aucun critère restrictif : tout le contenu analysé sera effacé.");
            // Thresholds: more than 10000 files or more than 10 × 1024 × 1024 × 1024 = 10737418240
            // bytes.
            if (files > 10000 || size > 10L * 1024 * 1024 * 1024) warning.Append(" Volume important : vérifiez l'aperçu avant de continuer.");
            if (string.IsNullOrWhiteSpace(PurposeBox.Text)) warning.Append(" Aucun motif renseigné pour le registre.");

            BrushConverter bc = new BrushConverter();
            ConfirmWarnBox.Background = (Brush)bc.ConvertFromString(recycle ? "#FFFBEB" : "#FEF2F2");
            ConfirmWarn.Foreground = (Brush)bc.ConvertFromString(recycle ? "#B45309" : "#B91C1C");
            ConfirmWarn.Text = warning.ToString();
            // The typed word is asked only for irreversible methods; for the recycle bin the
            // button is enabled straight away.
            ConfirmTypePanel.Visibility = recycle ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            ConfirmInput.Text = "";
            BtnConfirmOk.IsEnabled = recycle;
            BtnConfirmOk.Content = recycle ? "Mettre à la corbeille" : "Effacer";
            ShowDialog(DlgConfirm, CloseDialog);
            if (!recycle) ConfirmInput.Focus(); else BtnConfirmCancel.Focus();
        }

        // ----------------------------------------------------- effacement réel

        private async void ExecutePlan()
        {
            // Also returns when the confirm button is disabled, so execution needs the typed word
            // for irreversible methods.
            if (plan == null || !BtnConfirmOk.IsEnabled) return;
            // Plan, method and purpose are copied before the await, so later form changes do not
            // affect this run or its journal entry.
            Plan p = plan;
            EraseMethod method = pendingMethod;
            string purpose = PurposeBox.Text.Trim();

            // The progress dialog has no Escape action; only the stop button can cancel.
            ShowDialog(DlgProgress, null);
            ExecTitle.Text = method == EraseMethod.RecycleBin ? "Mise à la corbeille…" : "Effacement en cours…";
            ExecBar.Value = 0;
            ExecText.Text = "";
            ExecFile.Text = "";
            BtnExecStop.IsEnabled = true;
            execCts = new CancellationTokenSource();
            CancellationToken token = execCts.Token;
            Progress<ExecProgress> progress = new Progress<ExecProgress>(x =>
            {
                // The bar takes a fraction: 50 of 200 gives 0.25, and a zero total shows it full.
                ExecBar.Value = x.Total == 0 ? 1 : (double)x.Done / x.Total;
                ExecText.Text = Fmt.Count(x.Done) + " / " + Fmt.Count(x.Total) + " fichier(s) · " + Fmt.Bytes(x.Bytes);
                ExecFile.Text = x.Current;
            });

            ExecutionResult res;
            // If the eraser throws, the dialog closes, the error is shown and no journal entry is
            // written.
            try { res = await Task.Run(() => Eraser.Execute(p, method, progress, token)); }
            catch (Exception error) { CloseDialog(); ShowMessage("Effacement interrompu", error.Message, MsgKind.Error); return; }

            // The entry is written even for a cancelled or partial run, with failed and changed
            // counts.
            JournalEntry entry = shell.Journal.NewEntry("purge");
            entry.Rule = p.Rule.Name;
            entry.Purpose = purpose;
            entry.Root = p.Root;
            entry.Criteria = p.Rule.Describe();
            entry.Method = PurgeRule.MethodLabel(method);
            entry.Files = res.FilesDeleted;
            entry.Dirs = res.DirsDeleted;
            entry.Bytes = res.Bytes;
            entry.Failed = res.Failed;
            entry.Changed = res.Changed;
            entry.Canceled = res.Canceled;

            string journalError = null;
            // The append runs on a worker; lastEntry keeps the entry for certificate export and is
            // null when the append failed.
            try { await Task.Run(() => shell.Journal.Append(entry, res.ErasedPaths)); lastEntry = entry; }
            catch (Exception error) { journalError = error.Message; lastEntry = null; }

            // The plan is dropped after every completed run, so the same plan cannot be executed
            // twice.
            plan = null;
            ResetPreview();
            ShowResult(res, method, journalError);
            shell.RefreshStatus();
            // Restarts the document list debounce, since erased files may have been in a vault.
            OnVaultActivity();
        }

        private void ShowResult(ExecutionResult res, EraseMethod method, string journalError)
        {
            // Clean only when nothing failed, nothing changed since analysis, and the run was not
            // cancelled.
            bool ok = res.Failed == 0 && res.Changed == 0 && !res.Canceled;
            ResultTitle.Text = res.Canceled ? "Effacement interrompu"
                : (!ok ? "Terminé, avec des réserves"
                    : (method == EraseMethod.RecycleBin ? "C'est dans la corbeille" : "Effacement terminé"));
            StringBuilder body = new StringBuilder();
            body.Append(Fmt.Count(res.FilesDeleted) + " fichier(s) traité(s) (" + Fmt.Bytes(res.Bytes) + ")");
            if (res.DirsDeleted > 0) body.Append(", " + Fmt.Count(res.DirsDeleted) + " dossier(s) supprimé(s)");
            body.Append(".");
            if (res.Changed > 0) body.Append(" " + Fmt.Count(res.Changed) + " fichier(s) modifié(s) depuis l'analyse ont été conservés.");
            if (res.Failed > 0) body.Append(" " + Fmt.Count(res.Failed) + " échec(s), détaillés ci-dessous.");
            if (res.FoldersKept > 0) body.Append(" " + Fmt.Count(res.FoldersKept) + " dossier(s) non vidé(s) entièrement.");
            // lastEntry is set whenever journalError is null, so its Id is available here.
            body.Append(journalError == null
                ? "\n\nL'opération est inscrite au journal scellé (n° " + lastEntry.Id + ")."
                : "\n\nAttention : l'inscription au journal a échoué (" + journalError + ").");
            ResultBody.Text = body.ToString();
            ResultErrors.Text = string.Join(Environment.NewLine, res.Errors);
            ResultErrors.Visibility = res.Errors.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The certificate needs a journal entry, so export is disabled after a failed append.
            BtnResultCert.IsEnabled = lastEntry != null;
            BrushConverter bc = new BrushConverter();
            ResultIcon.Text = ok ? "\uE73E" : "\uE7BA";
            ResultIcon.Foreground = (Brush)bc.ConvertFromString(ok ? "#059669" : "#B45309");
            ResultIconBg.Background = (Brush)bc.ConvertFromString(ok ? "#ECFDF5" : "#FFFBEB");
            ShowDialog(DlgResult, CloseDialog);
            // The cast expects a ScaleTransform set as the icon background's render transform in
            // the XAML.
            ScaleTransform scale = (ScaleTransform)ResultIconBg.RenderTransform;
            DoubleAnimation pop = new DoubleAnimation(0.4, 1, new Duration(TimeSpan.FromMilliseconds(520)))
            { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            BtnResultClose.Focus();
        }

        private void ExportCertificate(JournalEntry e)
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                FileName = "Certificat-effacement-" + e.Id + ".txt",
                Filter = "Document texte (*.txt)|*.txt",
                Title = "Enregistrer le certificat d'effacement"
            };
            if (dlg.ShowDialog(W) != true) return;
            try
            {
                JournalCheck check;
                // The journal is read only for its check result, which Certificate takes with the
                // entry and the executable's hash.
                shell.Journal.Read(out check);
                // Written as UTF-8 with a byte order mark.
                File.WriteAllText(dlg.FileName, shell.Journal.Certificate(e, check, Integrity.ExeSha256), new UTF8Encoding(true));
                Toast("Certificat enregistré");
            }
            catch (Exception error) { ShowMessage("Enregistrement impossible", error.Message, MsgKind.Error); }
        }
    }
}
