/*
 * Covers the rules page, the schedule dialog, the settings page, the first-run wizard, recovery
 * file creation and key restoration. Rules are the PurgeRule objects in shell.Settings.Rules;
 * every edit saves settings and, for scheduled rules, keeps the Windows Task Scheduler entry keyed
 * by rule.Id in step through WinTasks. The schedule dialog works on clones of scheduleRule and
 * copies fields back only after the task was registered or removed. The wizard steps through
 * obStep: create the vault folder and key, add the folder as a vault, then require a saved
 * recovery file; recoveryCode and recoverySaved are shared with the recovery dialog in settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Ellipse = System.Windows.Shapes.Ellipse;
using Shape = System.Windows.Shapes.Shape;

namespace NormeFen
{
    public sealed partial class MainWindow
    {
        // ------------------------------------------------ programmation

        private void InitRules()
        {
            // One routed handler on the list serves every row button; OnRuleButton picks the
            // action from the button's Tag.
            RulesList.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnRuleButton));
            RulesList.MouseDoubleClick += (s, e) =>
            {
                PurgeRule rule = RulesList.SelectedItem as PurgeRule;
                // Only a double-click inside a row opens the rule, not one on the header or empty
                // space.
                if (rule != null && FindParent<ListViewItem>(e.OriginalSource as DependencyObject) != null)
                    EditRule(rule);
            };
            BtnNewRule.Click += (s, e) =>
            {
                // The form is filled explicitly, because setting index 0 when it is already 0
                // raises no selection change.
                ApplyRule(PurgeRule.CreateDefault());
                RuleCombo.SelectedIndex = 0;                  // « Nouvelle purge »
                NavPurge.IsChecked = true;
                Toast("Réglez la purge, puis cliquez sur « Enregistrer »");
            };
        }

        /// <summary>Remplit la liste depuis les réglages : appelé aussi au retour de coffre.</summary>
        public void RefreshRulesList()
        {
            // A new sorted list each time, so assigning ItemsSource always refreshes the rows.
            List<PurgeRule> rules = shell.Settings.Rules.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            RulesList.ItemsSource = rules;
            RulesEmpty.Visibility = rules.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            RulesList.Visibility = rules.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        private void OnRuleButton(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            PurgeRule rule = button == null ? null : button.DataContext as PurgeRule;
            if (rule == null) return;
            e.Handled = true;
            // Unknown tags do nothing, but the click was already marked handled.
            switch (button.Tag as string)
            {
                case "edit": EditRule(rule); break;
                case "rename": RenameRule(rule); break;
                case "duplicate": DuplicateRule(rule); break;
                case "schedule": OpenScheduleFor(rule); break;
                case "delete": DeleteRuleFromList(rule); break;
            }
        }

        /// <summary>Ouvre une règle dans l'écran de réglage de la purge.</summary>
        private void EditRule(PurgeRule rule)
        {
            // The form is filled first; if the combo then changes selection, its handler loads the
            // same rule object again and updates the delete button and schedule caption.
            ApplyRule(rule);
            SelectRuleInCombo(rule.Name);
            NavPurge.IsChecked = true;
            Toast("Modifiez les paramètres, puis « Enregistrer » pour mettre à jour « " + rule.Name + " »");
        }

        private void SelectRuleInCombo(string name)
        {
            // Names match ignoring case; no match leaves the current selection.
            foreach (ComboBoxItem item in RuleCombo.Items)
            {
                PurgeRule rule = item.Tag as PurgeRule;
                if (rule != null && string.Equals(rule.Name, name, StringComparison.CurrentCultureIgnoreCase))
                { RuleCombo.SelectedItem = item; return; }
            }
        }

        private void RenameRule(PurgeRule rule)
        {
            string oldName = rule.Name;
            ShowPrompt("Renommer la règle", "Le nom sert de repère dans le journal et dans le Planificateur de tâches.",
                oldName, "Renommer", delegate (string newName)
            {
                // A blank or identical name is ignored silently; the ordinal test lets a case-only
                // change such as "cv" to "CV" through.
                if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, oldName, StringComparison.Ordinal)) return;
                // At most 80 characters and no control characters.
                if (!RuleValidator.IsCleanText(newName, 80))
                { ShowMessage("Nom refusé", "Le nom doit faire au plus " + 80 + " caractères, sans caractère de contrôle.", MsgKind.Warning); return; }
                // The rule itself is excluded, so only another rule with the same name, ignoring
                // case, blocks the rename.
                if (shell.Settings.Rules.Any(r => r != rule && string.Equals(r.Name, newName, StringComparison.CurrentCultureIgnoreCase)))
                { ShowMessage("Nom déjà utilisé", "Une autre règle porte déjà ce nom.", MsgKind.Warning); return; }
                // Une règle planifiée voit sa tâche retirée, puis recréée sous le nouveau nom.
                if (rule.ScheduleEnabled)
                {
                    try { WinTasks.RemoveById(rule.Id); }
                    catch (Exception) { }                    // déjà absente : on avance quand même
                }
                // The object is renamed in place; it is the same instance held in settings and in
                // the combo tags.
                rule.Name = newName;
                shell.SaveSettings();
                if (rule.ScheduleEnabled)
                {
                    // Registration uses the renamed rule; a failure leaves the rename saved and
                    // only warns.
                    try { WinTasks.Register(rule, Integrity.ExePath); }
                    catch (Exception error)
                    {
                        ShowMessage("Planification à revoir",
                            "La règle est renommée, mais sa tâche planifiée n'a pas pu être recréée : " + error.Message,
                            MsgKind.Warning);
                    }
                }
                // Keeps the form in step, so a later save from the form updates this rule instead
                // of recreating the old name.
                if (string.Equals(currentRuleName, oldName, StringComparison.CurrentCultureIgnoreCase)) currentRuleName = newName;
                RefreshRules(newName);
                RefreshRulesList();
                UpdateScheduleCaption();
                UpdateScheduledList();
                Toast("Règle renommée en « " + newName + " »");
            });
        }

        private void DuplicateRule(PurgeRule rule)
        {
            // The copy gets its own Id, no schedule and no last-run data, so no task is created or
            // shared.
            PurgeRule copy = rule.Clone();
            copy.Id = PurgeRule.NewId();                      // une copie obtient sa propre pièce
            copy.ScheduleEnabled = false;
            copy.LastRunUtc = null;
            copy.LastRunSummary = null;
            string name = null;
            // Example: "A (copie)" taken, then "A (copie) 2", "A (copie) 3"... The base name is shortened first,
            // so the whole name fits in 80 characters and is checked as it will be saved.
            for (int i = 1; name == null || shell.Settings.Rules.Any(r => string.Equals(r.Name, name, StringComparison.CurrentCultureIgnoreCase)); i++)
            {
                string suffix = i == 1 ? " (copie)" : " (copie) " + i;
                // The base is cut to fit the limit with its suffix: with 80 characters and the
                // 8-character " (copie)", a 78-character name keeps its first 72; " (copie) 2"
                // leaves 70.
                name = rule.Name.Substring(0, Math.Min(rule.Name.Length, RuleValidator.MaxNameLength - suffix.Length)) + suffix;
            }
            copy.Name = name;
            // The copy is unscheduled, so WinTasks is not called.
            shell.Settings.Rules.Add(copy);
            shell.SaveSettings();
            RefreshRules(name);
            RefreshRulesList();
            Toast("Règle dupliquée : « " + name + " »");
        }

        private void DeleteRuleFromList(PurgeRule rule)
        {
            string note = rule.ScheduleEnabled
                ? " Sa suppression automatique (" + rule.ScheduleText().ToLowerInvariant() + ") sera retirée du Planificateur de tâches."
                : "";
            Ask("Supprimer la règle ?",
                "La règle « " + rule.Name + " » sera supprimée. Le journal des opérations déjà réalisées est conservé." + note,
                "Supprimer", delegate ()
            {
                // Removal errors are ignored; the rule is removed from settings either way.
                try { WinTasks.RemoveById(rule.Id); }
                catch (Exception) { }
                shell.Settings.Rules.Remove(rule);
                shell.SaveSettings();
                // Clearing the form name stops the save prompt from offering the deleted rule's
                // name.
                if (string.Equals(currentRuleName, rule.Name, StringComparison.CurrentCultureIgnoreCase)) currentRuleName = "";
                RefreshRules(null);
                RefreshRulesList();
                UpdateScheduleCaption();
                UpdateScheduledList();
                Toast("Règle supprimée");
            });
        }

        private void InitSchedule()
        {
            BtnSchedule.Click += (s, e) => OpenSchedule();
            BtnSchCancel.Click += (s, e) => CloseDialog();
            BtnSchSave.Click += (s, e) => SaveSchedule();
            BtnSchRun.Click += (s, e) => RunScheduleNow();
            SchEnabled.Checked += (s, e) => UpdateScheduleForm();
            SchEnabled.Unchecked += (s, e) => UpdateScheduleForm();
            foreach (RadioButton r in new[] { SchDaily, SchWeekly, SchMonthly })
                r.Checked += (s, e) => { FillDays(scheduleRule); UpdateScheduleForm(); };
            SchDay.SelectionChanged += (s, e) => UpdateNextRun();
            SchTime.SelectionChanged += (s, e) => UpdateNextRun();
            // Heures pleines et demi-heures seulement.
            for (int h = 0; h < 24; h++)
                for (int m = 0; m < 60; m += 30)
                    SchTime.Items.Add(new ComboBoxItem { Content = h.ToString("00") + ":" + m.ToString("00"), Tag = h * 60 + m });
        }

        private void OpenSchedule()
        {
            ComboBoxItem item = RuleCombo.SelectedItem as ComboBoxItem;
            PurgeRule rule = item == null ? null : item.Tag as PurgeRule;
            // The new purge entry has no saved rule, so there is nothing to schedule.
            if (rule == null)
            {
                ShowMessage("Enregistrez d'abord la règle",
                    "La suppression automatique s'appuie sur une règle enregistrée. " +
                    "Renseignez vos paramètres, cliquez sur « Enregistrer », puis planifiez-la.", MsgKind.Info);
                return;
            }
            OpenScheduleFor(rule);
        }

        /// <summary>
        /// Ouvre la planification d'une règle choisie dans la liste. Seul « Enregistrer »
        /// touche à la tâche planifiée.
        /// </summary>
        private void OpenScheduleFor(PurgeRule rule)
        {
            // Une règle ancienne encore sans pièce en reçoit une au moment où on la planifie.
            if (!RuleValidator.IsValidId(rule.Id)) { rule.Id = PurgeRule.NewId(); shell.SaveSettings(); }
            // Set before the radios below, because their Checked handlers rebuild the day list
            // from it.
            scheduleRule = rule;
            SchTitle.Text = "Suppression automatique · « " + rule.Name + " »";
            SchError.Text = "";
            SchEnabled.IsChecked = rule.ScheduleEnabled;
            (rule.Frequency == Frequency.Daily ? SchDaily : rule.Frequency == Frequency.Monthly ? SchMonthly : SchWeekly).IsChecked = true;
            // A cap of zero or less is displayed as 1000.
            SchMax.Text = (rule.MaxFilesPerRun > 0 ? rule.MaxFilesPerRun : 1000).ToString();
            // Called directly because checking a radio that is already checked raises no event.
            FillDays(rule);
            // Minutes are rounded down to the half hour: 9:47 gives 9 × 60 + 30 = 570, index 19,
            // shown as 09:30.
            int target = rule.ScheduleHour * 60 + (rule.ScheduleMinute / 30) * 30;
            SchTime.SelectedIndex = Math.Max(0, target / 30);
            // Run-now appears only for a rule already scheduled when the dialog opens.
            BtnSchRun.Visibility = rule.ScheduleEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            UpdateScheduleForm();
            ShowDialog(DlgSchedule, CloseDialog);
        }

        private void FillDays(PurgeRule rule)
        {
            bool monthly = SchMonthly.IsChecked == true;
            SchDay.Items.Clear();
            if (monthly)
            {
                for (int d = 1; d <= 28; d++)
                    SchDay.Items.Add(new ComboBoxItem { Content = d == 1 ? "le 1er" : ("le " + d), Tag = d });
                // Days run 1 to 28, index 0 to 27; a stored 31 selects the 28th and 0 or less
                // selects the 1st.
                SchDay.SelectedIndex = Math.Min(27, Math.Max(0, (rule != null ? Math.Max(1, rule.ScheduleDayOfMonth) : 1) - 1));
                SchDayLabel.Text = "Jour du mois";
            }
            else
            {
                // Lundi d'abord, dimanche en dernier : c'est l'ordre français.
                DayOfWeek[] days = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };
                foreach (DayOfWeek d in days)
                    SchDay.Items.Add(new ComboBoxItem { Content = PurgeRule.DayName(d), Tag = (int)d });
                int index = rule != null ? Array.IndexOf(days, rule.ScheduleDay) : 0;
                // A day not found gives -1, which selects Monday.
                SchDay.SelectedIndex = Math.Max(0, index);
                SchDayLabel.Text = "Jour de la semaine";
            }
        }

        private void UpdateScheduleForm()
        {
            bool enabled = SchEnabled.IsChecked == true;
            SchOptions.IsEnabled = enabled;
            SchOptions.Opacity = enabled ? 1 : 0.45;
            // Hidden keeps the panel's space, so the form does not shift when switching to daily.
            SchDayPanel.Visibility = SchDaily.IsChecked == true ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
            UpdateNextRun();
        }

        private void UpdateNextRun()
        {
            // The preview works on a clone or a default rule, so the stored rule is never changed
            // by it.
            PurgeRule preview = ReadSchedule(scheduleRule != null ? scheduleRule.Clone() : PurgeRule.CreateDefault());
            SchNext.Text = SchEnabled.IsChecked == true
                ? "Prochaine exécution : " + preview.NextRun(DateTime.Now).ToString("dddd d MMMM 'à' HH:mm", CultureInfo.GetCultureInfo("fr-FR"))
                : "La règle ne s'exécutera qu'à la demande.";
        }

        private PurgeRule ReadSchedule(PurgeRule r)
        {
            // Only the schedule fields of r are written; root and criteria stay as cloned.
            r.ScheduleEnabled = SchEnabled.IsChecked == true;
            r.Frequency = SchDaily.IsChecked == true ? Frequency.Daily : SchMonthly.IsChecked == true ? Frequency.Monthly : Frequency.Weekly;
            ComboBoxItem day = SchDay.SelectedItem as ComboBoxItem;
            if (day != null)
            {
                // Only the day for the chosen frequency is taken; the other kind of day keeps its
                // previous value.
                if (r.Frequency == Frequency.Monthly) r.ScheduleDayOfMonth = (int)day.Tag;
                else if (r.Frequency == Frequency.Weekly) r.ScheduleDay = (DayOfWeek)(int)day.Tag;
            }
            ComboBoxItem time = SchTime.SelectedItem as ComboBoxItem;
            // The minute Tag is split back: 870 gives hour 14 and minute 30.
            if (time != null) { r.ScheduleHour = (int)time.Tag / 60; r.ScheduleMinute = (int)time.Tag % 60; }
            int max;
            // Unparsable text gives 0, which the lists display as the 1000 default.
            r.MaxFilesPerRun = int.TryParse(SchMax.Text.Trim(), out max) ? max : 0;
            if (r.ScheduleDayOfMonth < 1) r.ScheduleDayOfMonth = 1;
            return r;
        }

        private void SaveSchedule()
        {
            if (scheduleRule == null) return;
            // Works on a clone, so a validation or task failure leaves the stored rule unchanged
            // and the dialog open.
            PurgeRule r = ReadSchedule(scheduleRule.Clone());
            // Validé avant d'enregistrer une tâche que le garde-fou refuserait au réveil.
            List<string> errors = RuleValidator.Validate(r);
            if (errors.Count > 0) { SchError.Text = errors[0]; return; }
            string root;
            // The root is checked only when enabling; on failure the out value held in root is the
            // refusal message shown.
            if (r.ScheduleEnabled && PathGuard.ResolveRoot(r.Root, out root) == null)
            {
                SchError.Text = "Dossier de la règle : " + root;
                return;
            }
            try
            {
                // Enabling registers the task, disabling removes it; a failure shows in SchError
                // and nothing is copied back.
                if (r.ScheduleEnabled) WinTasks.Register(r, Integrity.ExePath);
                else WinTasks.RemoveById(r.Id);
            }
            catch (Exception error) { SchError.Text = error.Message; return; }

            // Only the schedule fields are copied back, after the task is in place, then settings
            // are saved.
            scheduleRule.ScheduleEnabled = r.ScheduleEnabled;
            scheduleRule.Frequency = r.Frequency;
            scheduleRule.ScheduleDay = r.ScheduleDay;
            scheduleRule.ScheduleDayOfMonth = r.ScheduleDayOfMonth;
            scheduleRule.ScheduleHour = r.ScheduleHour;
            scheduleRule.ScheduleMinute = r.ScheduleMinute;
            scheduleRule.MaxFilesPerRun = r.MaxFilesPerRun;
            shell.SaveSettings();
            CloseDialog();
            UpdateScheduleCaption();
            UpdateScheduledList();
            RefreshRulesList();
            Toast(r.ScheduleEnabled
                ? "Suppression automatique programmée : " + r.ScheduleText().ToLowerInvariant()
                : "Suppression automatique désactivée");
        }

        /// <summary>Essai immédiat : lance la tâche maintenant (même chemin que le réveil).</summary>
        private void RunScheduleNow()
        {
            // Runs the stored, scheduled rule by its Id; unsaved changes in the dialog are not
            // applied.
            if (scheduleRule == null || !scheduleRule.ScheduleEnabled) return;
            string name = scheduleRule.Name;
            CloseDialog();
            Toast("Exécution de « " + name + " »…");
            shell.RunScheduled(scheduleRule.Id);
        }

        private void UpdateScheduleCaption()
        {
            ComboBoxItem item = RuleCombo.SelectedItem as ComboBoxItem;
            PurgeRule rule = item == null ? null : item.Tag as PurgeRule;
            // The caption shows only for a saved, scheduled rule selected in the combo.
            if (rule == null || !rule.ScheduleEnabled) { SchedulePanel.Visibility = System.Windows.Visibility.Collapsed; return; }
            SchedulePanel.Visibility = System.Windows.Visibility.Visible;
            ScheduleText.Text = rule.ScheduleText();
            ScheduleLast.Text = LastRunText(rule);
        }

        private static string LastRunText(PurgeRule rule)
        {
            if (string.IsNullOrEmpty(rule.LastRunUtc)) return "jamais exécutée automatiquement";
            DateTime stamp;
            // RoundtripKind keeps the stored kind, so a UTC stamp is converted to local time; an
            // unparsable stamp gives an empty text.
            if (!DateTime.TryParse(rule.LastRunUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out stamp)) return "";
            return "dernière : " + stamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
                + " — " + (rule.LastRunSummary ?? "");
        }

        private void UpdateScheduledList()
        {
            // Only scheduled rules, sorted by name ignoring case.
            List<PurgeRule> scheduled = shell.Settings.Rules.Where(r => r.ScheduleEnabled).OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (scheduled.Count == 0) { ScheduledList.Text = "Aucune suppression automatique pour l'instant."; return; }
            StringBuilder text = new StringBuilder();
            foreach (PurgeRule r in scheduled)
            {
                text.Append("• ").Append(r.Name).Append(" — ").Append(r.ScheduleText().ToLowerInvariant());
                // A cap of zero or less is shown as 1000, the same default as the schedule dialog.
                text.Append(" · plafond ").Append(Fmt.Count(r.MaxFilesPerRun > 0 ? r.MaxFilesPerRun : 1000)).Append(" fichiers");
                text.AppendLine();
                text.Append("   Prochaine : ").Append(r.NextRun(DateTime.Now).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                text.Append(" · ").Append(LastRunText(r)).AppendLine();
            }
            ScheduledList.Text = text.ToString().TrimEnd();
        }

        public void OnScheduledRun()
        {
            UpdateScheduleCaption();
            UpdateScheduledList();
            // The journal is reloaded only when its page is visible; otherwise navigating to it
            // reloads it.
            if (PageJournal.Visibility == System.Windows.Visibility.Visible) RefreshJournal();
        }


        // -------------------------------------------------------- paramètres

        private void InitSettings()
        {
            // Shows the current startup registration before the handler is attached.
            StartupSwitch.IsChecked = SettingsStore.StartsWithWindows;
            StartupSwitch.Click += (s, e) =>
            {
                bool on = StartupSwitch.IsChecked == true;
                try
                {
                    SettingsStore.SetStartWithWindows(on, Integrity.ExePath);
                    Toast(on ? "Protection active dès l'ouverture de session" : "Démarrage automatique désactivé");
                }
                catch (Exception error)
                {
                    // On failure the switch goes back to its previous position.
                    StartupSwitch.IsChecked = !on;
                    ShowMessage("Réglage impossible", error.Message, MsgKind.Error);
                }
            };

            BtnNewRecovery.Click += (s, e) =>
            {
                // A recovery file needs an active key.
                if (!shell.HasVault)
                {
                    ShowMessage("Clé absente", "Aucune clé de coffre n'est active sur ce compte.", MsgKind.Warning);
                    return;
                }
                NewRecovery();
                // A new code each time; recoverySaved is reset by NewRecovery, so the new file
                // must be saved again.
                RcCode.Text = recoveryCode;
                RcSaveLabel.Text = "Enregistrer le fichier de secours…";
                RcConfirm.IsChecked = false;
                ShowDialog(DlgRecovery, null);
            };
            BtnRcCopy.Click += (s, e) => CopySecret(recoveryCode);
            BtnRcSave.Click += (s, e) => { if (SaveRecoveryFile()) RcSaveLabel.Text = "Fichier de secours enregistré"; };
            BtnRcClose.Click += (s, e) =>
            {
                // The recovery dialog has no Escape action, so this button is the only way out and
                // requires both a saved file and the ticked box.
                if (!recoverySaved || RcConfirm.IsChecked != true)
                {
                    Toast("Enregistrez le fichier puis cochez la case pour terminer");
                    return;
                }
                // The code is dropped from the field once the user is done.
                recoveryCode = null;
                CloseDialog();
                Toast("Fichier de secours prêt");
            };
            BtnRestoreKey.Click += (s, e) => ShowRestore();
            BtnRsBrowse.Click += (s, e) =>
            {
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Filter = "Fichier de secours DALMEVIK (*.myvkey)|*.myvkey",
                    Title = "Choisir le fichier de secours"
                };
                // Only fills the path; RestoreKey reads and checks the file.
                if (dlg.ShowDialog(W) == true) RsFile.Text = dlg.FileName;
            };
            BtnRsCancel.Click += (s, e) => CloseDialog();
            BtnRsOk.Click += (s, e) => RestoreKey();
            // The hash is not secret, so it goes to the clipboard directly, without the clearing
            // used for codes.
            BtnCopyHash.Click += (s, e) => { Clipboard.SetText(Integrity.ExeSha256); Toast("Empreinte SHA-256 copiée"); };

            BtnObBrowse.Click += (s, e) =>
            {
                string parent = FolderPicker.Pick(W, "Choisir l'emplacement du coffre",
                    Path.GetDirectoryName(ObVaultPath.Text.Trim()));
                // A fixed folder name is appended to the chosen parent.
                if (parent != null) ObVaultPath.Text = Path.Combine(parent, "Coffre DALMEVIK");
            };
            BtnObCopy.Click += (s, e) => CopySecret(recoveryCode);
            BtnObSave.Click += (s, e) => { if (SaveRecoveryFile()) ObSaveLabel.Text = "Fichier de secours enregistré"; };
            // Back steps down only above step 1; ShowObStep shows the button only on step 2.
            BtnObBack.Click += (s, e) => { if (obStep > 1) { obStep--; ShowObStep(); } };
            BtnObNext.Click += (s, e) => NextObStep();

            AboutVersion.Text = "Version " + AppInfo.Version;
            // The build date is the executable's last write time; any failure leaves it blank.
            try { AboutBuild.Text = "compilé le " + File.GetLastWriteTime(Integrity.ExePath).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture); }
            catch (Exception) { AboutBuild.Text = ""; }
            // Fixed text; the only computed part is the relock delay in minutes.
            AboutWhatsNew.Text =
                "• L'application s'appelle désormais Oblivio, du droit à l'oubli qu'elle sert (RGPD, article 17). DALMEVIK reste l'éditeur. Vos coffres, vos règles, votre journal et vos suppressions automatiques ont été repris automatiquement : rien à refaire.\n" +
                "• Nouvelle identité visuelle : fond papier chaud, menu clair, violet assourdi, couleurs de sens plus sourdes.\n" +
                "• Audit de sécurité (référentiels MITRE CWE et ATT&CK) : les correctifs de cette version sont détaillés dans docs\\AUDIT-SECURITE.md.\n" +
                "• Coffre : un document dont le nom masque sa vraie extension (point ou espace final, marque d’écriture inversée) n’est plus ouvert — c’était un moyen de faire lancer un programme depuis un coffre.\n" +
                "• Effacement : un fichier partagé par plusieurs noms (lien matériel) n’est plus écrasé, car cela détruirait une copie hors du dossier ciblé.\n" +
                "• Canal local : l’application vérifie à qui elle parle avant d’envoyer le chemin d’un document, et journalise tout arrêt demandé de l’extérieur.\n" +
                "• Suppression automatique : seule une tâche du Planificateur de Windows peut la déclencher ; toute autre demande est refusée et inscrite au journal.\n" +
                "• Accès validé par Windows : à la première ouverture de document, Windows confirme votre identité ; les ouvertures suivantes ne redemandent rien jusqu’au reverrouillage automatique (" + (int)AppShell.LockAfter.TotalMinutes + " minutes sans document ouvert). Réglages › Accès aux documents permet d’exiger une vérification à chaque ouverture. Les dépôts, eux, sont chiffrés sans rien demander.\n" +
                "• Installation aux noms standard : setup.exe pour installer ou mettre à jour, uninstall.exe pour désinstaller.";
            AboutText.Text =
                "DALMEVIK — Valbourg. Société de services IT : cybersécurité, infogérance, cloud et audit.\n" +
                "Oblivio réunit la purge conforme RGPD (limitation de la conservation, droit à l'effacement, responsabilité) et le coffre de documents chiffrés.\n" +
                "Police Montserrat — SIL Open Font License 1.1. Aucune bibliothèque tierce n'est utilisée.";
            AboutHash.Text = Integrity.ExeSha256;
        }

        private void UpdateSecurityInfo()
        {
            // CheckInstallFolder returns null when nothing foreign is found; otherwise only a
            // generic warning is shown.
            string tampered = Integrity.CheckInstallFolder();
            SecurityInfo.Text =
                "• Aucune connexion réseau, aucune télémétrie : tout reste sur cet ordinateur.\n" +
                "• Dossier du programme : " + (tampered == null ? "aucun fichier étranger détecté." : "fichier suspect détecté !") + "\n" +
                "• Droits : " + (Integrity.IsElevated ? "administrateur (déconseillé)." : "standard, sans élévation.") + "\n" +
                "• Coffres : AES-256 + HMAC-SHA256. Les dépôts sont chiffrés avec la clé publique du coffre ; l'ouverture exige la clé privée, chiffrée par DPAPI et donc liée à ce compte Windows.\n" +
                "• Accès aux documents : Windows vérifie l'identité (LogonUser), et l'application contrôle que le compte authentifié est bien celui de la session en cours.\n" +
                "• Documents ouverts : copie de travail privée, non indexée, effacée après usage ; programmes et scripts jamais lancés.\n" +
                "• Journal : " + (shell.Journal != null ? "scellé par HMAC-SHA256 chaîné." : "indisponible.") + "\n" +
                "• Suppressions automatiques : lancées par le Planificateur de tâches, elles ne peuvent exécuter qu'une règle enregistrée.\n" +
                "• Programme : " + Integrity.ExePath;
        }

        // -------------------------------------------------- accueil guidé

        private void StartOnboarding()
        {
            obStep = 1;
            // The default vault folder sits under the user's Documents folder.
            ObVaultPath.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Coffre DALMEVIK");
            ShowObStep();
            // No Escape action, so the wizard can only be left by finishing it.
            ShowDialog(DlgOnboarding, null);
            // Animation d'entrée du cadenas : léger rebond + le cercle se trace.
            ScaleTransform sc = (ScaleTransform)ObLogo.RenderTransform;
            DoubleAnimation pop = new DoubleAnimation(0.5, 1, new Duration(TimeSpan.FromMilliseconds(700)))
            { EasingFunction = new ElasticEase { Oscillations = 1, Springiness = 5 } };
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
            ObLogoLine.BeginAnimation(Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(20, 0, new Duration(TimeSpan.FromMilliseconds(1100)))
                { BeginTime = TimeSpan.FromMilliseconds(250), EasingFunction = EaseOut });
        }

        private void ShowObStep()
        {
            Ob1.Visibility = obStep == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Ob2.Visibility = obStep == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Ob3.Visibility = obStep == 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The current dot widens to 22 and the others shrink to 8; dots up to the current step
            // are Violet. On step 2, dots 1 and 2 are Violet, dot 2 is wide, and dot 3 is Pale2.
            Ellipse[] dots = { ObDot1, ObDot2, ObDot3 };
            for (int i = 0; i < 3; i++)
            {
                bool active = i == obStep - 1;
                dots[i].BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(active ? 22 : 8, Fast) { EasingFunction = EaseOut });
                dots[i].Fill = (Brush)W.FindResource(i < obStep ? "Violet" : "Pale2");
            }
            // Hidden rather than collapsed keeps the buttons in place.
            BtnObBack.Visibility = obStep == 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            BtnObNext.Content = obStep == 1 ? "Commencer" : (obStep == 2 ? "Créer mon coffre" : "Terminer");
            // petite transition glissée entre les étapes
            FrameworkElement current = obStep == 1 ? Ob1 : (obStep == 2 ? Ob2 : Ob3);
            // A new transform each time replaces the previous one on the shown step.
            TranslateTransform tr = new TranslateTransform(18, 0);
            current.RenderTransform = tr;
            tr.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(18, 0, new Duration(TimeSpan.FromMilliseconds(320))) { EasingFunction = EaseOut });
            current.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(260))));
        }

        private void NextObStep()
        {
            // Step 1 only advances and focuses the path box.
            if (obStep == 1) { obStep = 2; ShowObStep(); ObVaultPath.Focus(); return; }
            if (obStep == 2)
            {
                ObVaultError.Text = "";
                // Surrounding spaces and quotes are removed before any use.
                string raw = ObVaultPath.Text.Trim().Trim('"');
                try
                {
                    // Only rooted paths longer than 3 characters are created, so a bare drive root
                    // such as D:\ goes straight to ResolveRoot.
                    if (raw.Length > 3 && Path.IsPathRooted(raw)) Directory.CreateDirectory(raw);
                }
                catch (Exception error) { ObVaultError.Text = "Création impossible : " + error.Message; return; }
                string error2;
                string real = PathGuard.ResolveRoot(raw, out error2);
                // The folder must still resolve after creation; its refusal is shown in the
                // wizard.
                if (real == null) { ObVaultError.Text = error2; return; }
                pendingVaultPath = real;

                try
                {
                    // A key is created or migrated only when none is active, so going back and
                    // forward reuses it.
                    if (!shell.HasVault)
                    {
                        shell.Keys = VaultKey.LegacyExists ? VaultKey.MigrateLegacy() : VaultKey.Create();
                        shell.StartProtection();
                    }
                }
                catch (Exception error) { ObVaultError.Text = "Clés du coffre : " + error.Message; return; }

                // Same overlap test as AddVault, but an overlap only skips adding the folder,
                // without a message.
                bool alreadyVault = false;
                foreach (string v in shell.Settings.Vaults)
                    if (PathGuard.Same(v, pendingVaultPath) || PathGuard.IsInside(pendingVaultPath, v) || PathGuard.IsInside(v, pendingVaultPath))
                        alreadyVault = true;
                if (!alreadyVault)
                {
                    shell.Settings.Vaults.Add(pendingVaultPath);
                    shell.SaveSettings();
                    shell.ApplyVaults();
                    VaultList.SelectedIndex = shell.VaultStatuses.Count - 1;
                }

                // A new recovery code is generated each time step 2 completes.
                NewRecovery();
                ObCode.Text = recoveryCode;
                ObSaveLabel.Text = "Enregistrer le fichier de secours…";
                ObConfirm.IsChecked = false;
                obStep = 3;
                ShowObStep();
                UpdateStatus();
                UpdateLockUi();
                return;
            }
            // étape 3 : terminer
            if (!recoverySaved || ObConfirm.IsChecked != true)
            {
                Toast("Enregistrez le fichier de secours puis cochez la case");
                return;
            }
            recoveryCode = null;
            shell.Settings.Onboarded = true;
            shell.SaveSettings();
            // Startup registration is attempted; the switch is ticked only if it succeeds, and a
            // failure is ignored.
            try { SettingsStore.SetStartWithWindows(true, Integrity.ExePath); StartupSwitch.IsChecked = true; } catch (Exception) { }
            // The vault is left soft locked, so the first document open asks Windows for identity.
            shell.LockVault(false);
            UpdateLockUi();
            CloseDialog();
            NavVaults.IsChecked = true;
            Toast("Votre coffre est prêt : déposez-y vos documents");
        }

        // ------------------------------------------- fichier de secours / mot de passe

        private void NoteRecoveryKey()
        {
            if (!shell.HasVault) return;
            // Stores the hex id of the current public key, which UpdateRecoveryWarning compares
            // against.
            shell.Settings.RecoveryKeyId = Hex.Of(VaultKey.KeyId(shell.Keys.PublicXml));
            shell.SaveSettings();
            UpdateRecoveryWarning();
        }

        public void UpdateRecoveryWarning()
        {
            // Returns while the box is not bound yet.
            if (RecoveryWarnBox == null) return;
            if (!shell.HasVault) { RecoveryWarnBox.Visibility = System.Windows.Visibility.Collapsed; return; }
            string current = Hex.Of(VaultKey.KeyId(shell.Keys.PublicXml));
            // Covered only when a stored id exists and equals the current one exactly; a key taken
            // over or restored later no longer matches.
            bool covered = !string.IsNullOrEmpty(shell.Settings.RecoveryKeyId) &&
                           string.Equals(shell.Settings.RecoveryKeyId, current, StringComparison.Ordinal);
            RecoveryWarnBox.Visibility = covered ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (!covered)
            {
                RecoveryWarn.Text = "Aucun fichier de secours ne couvre la clé actuelle de vos coffres. " +
                    "Si ce compte Windows disparaît, les documents chiffrés depuis la dernière reprise de coffre " +
                    "seraient irrécupérables. Créez-en un maintenant et conservez-le hors de cet ordinateur.";
            }
        }

        private void NewRecovery()
        {
            recoveryCode = VaultKey.NewRecoveryCode();
            recoverySaved = false;
        }

        /// <summary>
        /// Le fichier de secours est l'unique voie de restauration : on l'enregistre
        /// de préférence ailleurs que sur cet ordinateur.
        /// </summary>
        private bool SaveRecoveryFile()
        {
            // Returns false with no key or no code in progress.
            if (!shell.HasVault || recoveryCode == null) return false;
            // Writing the recovery file needs an unlocked vault. The access dialog replaces the one
            // the save came from: once access is granted, that dialog is shown again as it was, then
            // the save retries and updates both dialogs' labels.
            if (!shell.IsUnlocked)
            {
                // The current dialog and its Escape action are kept before RequestAccess replaces
                // them.
                Border from = currentDialog;
                Action fromCancel = dialogCancel;
                // Confirme l'identité avant d'écrire un fichier de secours.
                RequestAccess(delegate ()
                {
                    if (from != null) ShowDialog(from, fromCancel);
                    if (SaveRecoveryFile()) { RcSaveLabel.Text = "Fichier de secours enregistré"; ObSaveLabel.Text = "Fichier de secours enregistré"; }
                }, false);
                // This call reports false; the continuation retries and updates both dialogs'
                // labels itself.
                return false;
            }
            SaveFileDialog dlg = new SaveFileDialog
            {
                FileName = "DALMEVIK-Coffre-Secours-" + Environment.UserName + ".myvkey",
                Filter = "Fichier de secours DALMEVIK (*.myvkey)|*.myvkey",
                Title = "Enregistrer le fichier de secours (idéalement sur une clé USB)"
            };
            // Cancelling the save dialog returns false and nothing is written.
            if (dlg.ShowDialog(W) != true) return false;
            try
            {
                // Once written, the file is marked saved and its key id recorded, which hides the
                // recovery warning.
                File.WriteAllBytes(dlg.FileName, VaultKey.ExportRecovery(shell.Keys, recoveryCode));
                recoverySaved = true;
                NoteRecoveryKey();
                // SystemDrive falls back to "C:"; a file saved there, such as under C:\Users, gets
                // advice to copy it elsewhere, while E:\ gets the plain toast.
                string system = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
                if (dlg.FileName.StartsWith(system, StringComparison.OrdinalIgnoreCase))
                    Toast("Conseil : copiez aussi ce fichier hors de cet ordinateur (clé USB, coffre-fort)");
                else
                    Toast("Fichier de secours enregistré");
                return true;
            }
            catch (Exception error) { ShowMessage("Enregistrement impossible", error.Message, MsgKind.Error); return false; }
        }

        // ------------------------------------------------ restauration

        /// <summary>
        /// Restauration d'une clé depuis le fichier de secours. Remplacer une clé déjà
        /// active, différente, demande confirmation.
        /// </summary>
        private void ShowRestore()
        {
            RsFile.Text = "";
            RsCode.Text = "";
            RsError.Text = "";
            // The intro warns when a key is already active.
            RsIntro.Text = !shell.HasVault
                ? "Sélectionnez votre fichier de secours (.myvkey) et saisissez le code associé pour retrouver l'accès à vos coffres."
                : "Une clé est déjà active. Ne restaurez une autre clé que pour accéder à des coffres créés sur un autre poste.";
            ShowDialog(DlgRestore, CloseDialog);
        }

        private async void RestoreKey()
        {
            RsError.Text = "";
            string file = RsFile.Text.Trim().Trim('"');
            string code = RsCode.Text;
            // A missing file is refused before the button is disabled.
            if (!File.Exists(file)) { RsError.Text = "Fichier de secours introuvable."; return; }
            BtnRsOk.IsEnabled = false;
            VaultKeys restored;
            try
            {
                // The file is read with a limit of 262144 bytes, then decoded with the code on a
                // worker thread.
                byte[] data = Secrets.ReadSmall(file, 262144);
                restored = await Task.Run(() => VaultKey.ImportRecovery(data, code));
            }
            catch (Exception error) { RsError.Text = error.Message; return; }
            finally { BtnRsOk.IsEnabled = true; }

            Action replace = () =>
            {
                try
                {
                    // The restored keys are installed and protection restarted; the dialog closes
                    // only if this succeeds.
                    shell.RestartProtection(VaultKey.InstallFromRecovery(restored));
                    CloseDialog();
                    UpdateStatus();
                    UpdateLockUi();
                    LoadDocs();
                    Banner.Visibility = System.Windows.Visibility.Collapsed;
                    Toast("Clé restaurée : Windows valide désormais l'accès");
                }
                catch (Exception error) { ShowMessage("Restauration impossible", error.Message, MsgKind.Error); }
            };
            // Confirmation seulement si la clé restaurée diffère de la clé active ; un fichier au format 1
            // (sans paire) installe toujours une paire nouvelle, donc différente.
            bool replacing = shell.HasVault && (restored.PublicXml == null
                || Hex.Of(VaultKey.KeyId(shell.Keys.PublicXml)) != Hex.Of(VaultKey.KeyId(restored.PublicXml)));
            // MsgKind.Error with a cancel button makes ShowMessage style the confirm button as
            // BtnDanger.
            if (replacing)
                Ask("Remplacer la clé active ?",
                    "Les documents chiffrés avec la clé actuelle ne pourront plus être ouverts sur ce compte, " +
                    "sauf à restaurer à nouveau leur propre fichier de secours.",
                    "Remplacer la clé", replace, MsgKind.Error);
            else
                replace();
        }
    }
}
