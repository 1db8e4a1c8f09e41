/*
 * Handles the vault side of the window: manual locking, taking over or converting older vault
 * keys, the identity check in front of document opening, and the vault page with its document
 * list, drag and drop and import. OpenDocument sends a missing key to TakeOverOrExplain and a due
 * check to RequestAccess; the access dialog keeps the pending action in codeDone, and SubmitCode
 * runs it once Windows or the old code grants access. Document lists are built on a worker thread,
 * and docsVersion lets only the newest request fill allDocs, which FilterDocs narrows by the
 * search box. Adding, removing and importing change settings or files only inside the callback
 * passed to Ask, which runs on confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NormeFen
{
    public sealed partial class MainWindow
    {
        // ---------------------------------------------------------------- verrou

        /// <summary>
        /// L'utilisateur verrouille à la main. Avec documents ouverts, c'est un
        /// verrouillage DUR (on demande) ; sans, c'est doux : prochaine ouverture,
        /// on rechiffrera aussitôt sans jamais demander le code.
        /// </summary>
        private void LockVaultFromUi()
        {
            // shell.Sessions can be null, and then no document counts as open, so the soft lock
            // path below is taken without asking.
            int open = shell.Sessions != null ? shell.Sessions.Sessions.Count : 0;
            if (open > 0)
            {
                // LockVault(true) only runs from the confirm button; cancelling leaves the vault
                // unlocked and every open document as it is.
                Ask("Verrouiller le coffre ?",
                    Fmt.Count(open) + " document(s) sont ouverts. Ils seront rechiffrés et leurs copies de travail effacées.",
                    "Verrouiller",
                    () => { shell.LockVault(true); Toast("Coffre verrouillé"); },
                    MsgKind.Warning);
            }
            else
            {
                // With no open document there is nothing to rechiffer or erase, so the lock is
                // applied at once and only a toast reports it.
                shell.LockVault(false);
                Toast("Coffre verrouillé : Windows redemandera votre identité");
            }
        }

        // ----------------------------------------------------------------- code

        /// <summary>
        /// Compte sans clé : si l'ancienne version tourne encore, on prend simplement la
        /// main sur ses coffres ; s'il ne reste que le verrou à code, on le convertit ;
        /// sinon on explique.
        /// </summary>
        private void TakeOverOrExplain(Action onDone)
        {
            // The code migration case is tested first and returns, so a vault still behind the old
            // code goes to the code dialog even when LegacyExists is also true.
            if (VaultKey.NeedsCodeMigration)
            {
                // The dialog stores onDone in codeDone; SubmitCode calls it only after a
                // successful conversion.
                ShowCodeDialog(CodeMode.CodeMigration, onDone);
                return;
            }
            if (VaultKey.LegacyExists)
            {
                // The take-over runs only from the confirm button; cancelling keeps the legacy
                // keys and onDone is not called on this path.
                Ask("Reprendre vos coffres ?",
                    "Vos coffres existants passent sous la protection de votre compte Windows : " +
                    "l'ouverture d'un document demandera désormais une vérification d'identité par Windows. " +
                    "Les documents déjà chiffrés restent lisibles.",
                    "Reprendre",
                    () =>
                    {
                        try
                        {
                            // MigrateLegacy returns the new keys, RestartProtection installs them,
                            // and LockVault(false) leaves the vault in the soft locked state, so
                            // the next document open asks Windows for identity.
                            shell.RestartProtection(VaultKey.MigrateLegacy());
                            shell.LockVault(false);
                            // The banner filled from StartupWarning at construction is hidden once
                            // a key is active.
                            Banner.Visibility = System.Windows.Visibility.Collapsed;
                            // Status, lock widgets and document list are refreshed so they reflect
                            // that a key now exists.
                            UpdateStatus(); UpdateLockUi(); LoadDocs();
                            Toast("Coffres repris et protégés par votre compte Windows");
                            // onDone runs only after every step above succeeded; any exception
                            // skips it and shows the error message instead.
                            if (onDone != null) onDone();
                        }
                        catch (Exception error) { ShowMessage("Reprise impossible", error.Message, MsgKind.Error); }
                    }, MsgKind.Info);
                return;
            }
            // Neither an old key nor an old code lock exists, so there is nothing to take over and
            // the only way back is the recovery file.
            ShowMessage("Coffre indisponible",
                "Aucune clé de coffre n'est disponible sur ce compte. Restaurez-la depuis votre fichier de secours dans Réglages.",
                MsgKind.Warning);
        }

        /// <summary>
        /// Ouverture d'un document du coffre.
        /// </summary>
        public void OpenDocument(string myvPath)
        {
            // Every outside call starts unauthorized, so whether Windows is asked depends only on
            // the current lock state and settings.
            OpenDocument(myvPath, false);
        }

        /// <summary>
        /// authorized is true only when this method is re-entered from a RequestAccess
        /// continuation, so the check just passed is passed on to NeedsCheck for this same open.
        /// </summary>
        private void OpenDocument(string myvPath, bool authorized)
        {
            if (!shell.HasVault)
            {
                // After a take-over the open restarts with authorized false, so the access check
                // still applies under the new key.
                TakeOverOrExplain(() => OpenDocument(myvPath, false));
                return;
            }

            // NeedsCheck gets three inputs: whether the vault is unlocked, the ask-every-open
            // setting, and whether this call follows a granted check.
            bool needCheck = AppShell.NeedsCheck(shell.IsUnlocked, shell.Settings.AskEveryOpen, authorized);
            if (needCheck)
            {
                // force is true, so the dialog appears even if the vault reports unlocked; the
                // continuation reopens the same path with authorized true.
                RequestAccess(() => OpenDocument(myvPath, true), true);
                return;
            }

            // Without a session manager there is nowhere to open the document, and the call
            // returns without a message.
            if (shell.Sessions == null) return;
            try
            {
                // The wait cursor covers the synchronous decrypt and is cleared in the finally
                // block whatever the outcome.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                shell.Sessions.Open(myvPath);
                shell.TouchVault();
                // The toast shows the stored original name, passed through Fmt.Plain, not the
                // encrypted file name.
                Toast("« " + Fmt.Plain(Myv.OriginalName(myvPath)) + " » déchiffré et ouvert");
            }
            catch (VaultLockedException)
            {
                // If Open still finds the vault locked after the check, access is asked for again
                // and the open retried with authorized true.
                RequestAccess(() => OpenDocument(myvPath, true), true);
            }
            catch (Exception error)
            {
                ShowMessage("Ouverture impossible", error.Message, MsgKind.Error);
            }
            finally
            {
                // Runs on success and on both catch paths, so the wait cursor never stays set.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Demande l'accord pour ouvrir le coffre, LIÉ au compte de la session.
        /// </summary>
        private void RequestAccess(Action onSuccess, bool force)
        {
            // Same rule as OpenDocument: without a key, the take-over comes first and onSuccess
            // runs after it instead of after an identity check.
            if (!shell.HasVault)
            {
                TakeOverOrExplain(onSuccess);
                return;
            }
            // Seul l'ancien verrou à code invite encore à en saisir un, pour une migration.
            if (VaultKey.NeedsCodeMigration) { ShowCodeDialog(CodeMode.CodeMigration, onSuccess); return; }
            // Only a non-forced request on an unlocked vault skips the dialog and runs the action
            // directly; document opens pass force true and always see the dialog here.
            if (!force && shell.IsUnlocked)
            {
                if (onSuccess != null) onSuccess();
                return;
            }
            // Auth mode only shows the dialog; the identity prompt itself starts when the user
            // clicks the button, in SubmitCode.
            ShowCodeDialog(CodeMode.Auth, onSuccess);
        }

        private void ShowCodeDialog(CodeMode mode, Action onSuccess)
        {
            // codeMode and codeDone are read by SubmitCode; opening the dialog again overwrites
            // them, so only the latest pending action is kept.
            codeMode = mode;
            codeDone = onSuccess;
            CodeError.Text = "";
            // All three password boxes are cleared so a code typed for an earlier dialog never
            // carries over.
            CodeOld.Password = CodeInput.Password = CodeConfirm.Password = "";
            bool migration = mode == CodeMode.CodeMigration;
            // The old-code and confirm panels stay hidden in both modes; only the single code
            // field is used, and only for migration.
            CodeOldPanel.Visibility = System.Windows.Visibility.Collapsed;
            CodeConfirmPanel.Visibility = System.Windows.Visibility.Collapsed;
            // In Auth mode the label and input are collapsed, because Windows collects the
            // password rather than this dialog.
            CodeLabel.Visibility = CodeInput.Visibility = migration ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            CodeLabel.Text = "Code de session (dernière fois)";

            if (migration)
            {
                CodeTitle.Text = "Convertir votre coffre";
                CodeBody.Text = "Ce coffre est encore protégé par un code de session. Saisissez-le une dernière fois : la protection passera ensuite à votre compte Windows.";
                CodeHint.Text = "Après cette conversion, l'ouverture d'un document demandera simplement une vérification d'identité par Windows.";
                BtnCodeOk.Content = "Convertir";
            }
            else
            {
                CodeTitle.Text = "Documents protégés";
                CodeBody.Text = "L'accès à vos documents est réservé à votre session Windows. Windows va vous demander de "
                    + "confirmer votre identité (mot de passe du compte en cours).";
                CodeHint.Text = "Une fois l'accès accordé, le coffre se reverrouille tout seul après "
                    + (int)AppShell.LockAfter.TotalMinutes + " minutes sans activité. Les dépôts, eux, sont chiffrés sans rien demander.";
                BtnCodeOk.Content = "Vérifier mon identité";
            }
            // CloseDialog is the Escape action: it hides the dialog and does not call the pending
            // action.
            ShowDialog(DlgCode, CloseDialog);
            // Migration focuses the code field, where Return submits through its KeyDown handler;
            // Auth focuses the button so the keyboard acts on it.
            if (migration) CodeInput.Focus(); else BtnCodeOk.Focus();
        }

        /// <summary>
        /// async void because it is an event handler; every failure is caught below and shown in
        /// CodeError, so nothing escapes to the dispatcher.
        /// </summary>
        private async void SubmitCode()
        {
            CodeError.Text = "";
            // The button stays disabled until the finally block, so a second click cannot start
            // another submit while this one is awaiting.
            BtnCodeOk.IsEnabled = false;
            try
            {
                if (codeMode == CodeMode.CodeMigration)
                {
                    // Le code de l'ancien verrou sert une dernière fois pour passer sous la
                    // protection du compte Windows.
                    string code = CodeInput.Password;
                    VaultKeys keys;
                    // The conversion runs off the UI thread; a CryptographicException is read as a
                    // wrong code, and the return still passes through finally, so the button is
                    // re-enabled and the dialog stays open.
                    try { keys = await Task.Run(() => VaultKey.MigrateFromCode(code)); }
                    catch (CryptographicException) { CodeError.Text = "Code de session incorrect."; return; }
                    // Same sequence as the legacy take-over: install the converted keys, then soft
                    // lock so the next open asks Windows.
                    shell.RestartProtection(keys);
                    shell.LockVault(false);
                    Banner.Visibility = System.Windows.Visibility.Collapsed;
                    Toast("Coffre converti : c'est désormais Windows qui valide l'accès");
                }
                else
                {
                    // The main window handle is passed as the owner of the Windows identity
                    // prompt.
                    IntPtr owner = new System.Windows.Interop.WindowInteropHelper(W).Handle;
                    string refused = shell.UnlockWithWindows(owner, "Confirmez votre identité pour ouvrir vos documents protégés.");
                    // As used here: null means access granted; a non-null value keeps the dialog
                    // open, and only a non-empty one is shown as the error text.
                    if (refused != null) { if (refused.Length > 0) CodeError.Text = refused; return; }
                }
            }
            catch (Exception error) { CodeError.Text = error.Message; return; }
            finally { BtnCodeOk.IsEnabled = true; }
            // Reached only on success, because each failure path above returns.
            CodeInput.Password = "";
            // The action is taken out of codeDone before closing so it runs once; CloseDialog runs
            // before it, so a dialog the action opens is not hidden straight away.
            Action ok = codeDone;
            codeDone = null;
            CloseDialog();
            UpdateStatus();
            UpdateLockUi();
            LoadDocs();
            // The pending action, such as reopening a document, runs last, after the lock state
            // and document list are refreshed.
            if (ok != null) ok();
        }

        // ------------------------------------------------------------ état

        /// <summary>
        /// Le coffre se rouvre à la prochaine ouverture d'un document. En attendant,
        /// il reste verrouillé : le chiffrement tourne toujours, lui, sans demander.
        /// </summary>
        public void UpdateLockUi()
        {
            UpdateRecoveryWarning();
            bool hasVault = shell.HasVault;
            bool unlocked = shell.IsUnlocked;
            // takeOver means no active key but an older key or code lock exists; the lock button
            // then offers the take-over instead of disappearing.
            bool takeOver = !hasVault && (VaultKey.LegacyExists || VaultKey.NeedsCodeMigration);

            // Label priority: take-over, then no vault, then lock or authorize depending on the
            // unlocked state.
            VaultLockLabel.Text = takeOver ? "Reprendre mes coffres"
                : (!hasVault ? "Coffre à configurer" : (unlocked ? "Verrouiller" : "Autoriser l'accès"));
            VaultLockGlyph.Text = unlocked ? "\uE785" : "\uE72E";
            // The lock button is hidden only when there is neither an active key nor anything to
            // take over.
            BtnVaultLock.Visibility = hasVault || takeOver ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            BtnChangeCode.Content = unlocked ? "Accès déjà autorisé" : "Autoriser l'accès maintenant";
            // Authorize is offered only with a key and a locked vault; lock-now only when
            // unlocked, so at most one of the two is enabled.
            BtnChangeCode.IsEnabled = hasVault && !unlocked;
            BtnLockNow.IsEnabled = unlocked;

            // The + joins bind tighter than ?:, so the three fixed explanation lines are appended
            // only in the branch where a key exists; without one, a single sentence is shown.
            CodeStatus.Text = !hasVault
                ? (takeOver ? "Vos coffres existent déjà : reprenez-les depuis la page Coffres pour que Windows en valide l'accès."
                            : "Aucun coffre configuré sur ce compte.")
                : (shell.Settings.AskEveryOpen
                    ? "Windows vérifie votre identité à chaque ouverture de document."
                    : (unlocked
                        ? "Accès autorisé : les ouvertures suivantes ne redemandent rien. Reverrouillage automatique après " + (int)AppShell.LockAfter.TotalMinutes + " minutes sans document ouvert."
                        : "Coffre verrouillé : Windows demandera votre identité à la prochaine ouverture de document."))
                      + "\nLe coffre se referme aussi dès que vous verrouillez votre session Windows (Win+L)."
                      + "\nLes clés sont liées à ce compte Windows : un coffre copié ailleurs reste illisible, seul le fichier de secours permet de le récupérer."
                      + "\nLes documents déposés sont chiffrés dans tous les cas : le chiffrement n'a besoin d'aucune autorisation, seule l'ouverture en demande une.";
        }

        // ---------------------------------------------------------------- coffres

        private void InitVaults()
        {
            // VaultStatuses is bound directly, and every selection change reloads the document
            // list for the new vault.
            VaultList.ItemsSource = shell.VaultStatuses;
            VaultList.SelectionChanged += (s, e) => LoadDocs();
            // One routed handler on the list receives the Click of every card button;
            // OnVaultCardButton picks the action from the button's Tag.
            VaultList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnVaultCardButton));
            SessionList.ItemsSource = shell.OpenSessions;
            SessionList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnSessionButton));
            BtnAddVault.Click += (s, e) => PickAndAddVault();
            BtnImport.Click += (s, e) => ImportWithDialog();
            BtnOpenDoc.Click += (s, e) => OpenSelectedDoc();
            DocList.MouseDoubleClick += (s, e) =>
            {
                // Only a double-click that lands inside a row opens the selection; clicks on
                // headers or empty space are ignored.
                if (FindParent<ListViewItem>(e.OriginalSource as DependencyObject) != null) OpenSelectedDoc();
            };
            DocList.KeyDown += (s, e) => { if (e.Key == Key.Return) OpenSelectedDoc(); };
            DocSearch.TextChanged += (s, e) => FilterDocs();
            // 900 ms debounce: OnVaultActivity restarts the timer, so a burst of activity gives a
            // single reload 900 ms after the last event.
            docsDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            docsDebounce.Tick += (s, e) => { docsDebounce.Stop(); LoadDocs(); };
            // Preview events on the whole window catch drags over any part of it before child
            // controls handle them.
            W.PreviewDragOver += OnDragOver;
            // Leaving the window restores the idle frame brush that OnDragOver replaced; OnDrop
            // restores it too.
            W.PreviewDragLeave += (s, e) => DropFrame.Stroke = (Brush)W.FindResource("LilacSoft");
            W.PreviewDrop += OnDrop;
            // Selecting index 0 raises SelectionChanged, which loads the documents; with no vault
            // LoadDocs is called directly to show the empty state.
            if (shell.VaultStatuses.Count > 0) VaultList.SelectedIndex = 0;
            else LoadDocs();
        }

        private VaultStatus SelectedVault
        {
            get { return VaultList.SelectedItem as VaultStatus; }
        }

        private void UpdateVaultHeader()
        {
            // Keeps a selection whenever vaults exist, for example after a removal cleared it;
            // setting the index also reloads the documents.
            if (VaultList.SelectedItem == null && shell.VaultStatuses.Count > 0) VaultList.SelectedIndex = 0;
        }

        public void OnVaultActivity()
        {
            // Stop then Start restarts the full 900 ms interval.
            docsDebounce.Stop();
            docsDebounce.Start();
        }

        public void UpdateSessions()
        {
            SessionsBar.Visibility = shell.OpenSessions.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private async void LoadDocs()
        {
            VaultStatus vault = SelectedVault;
            // Each call takes a new version number and applies its result only if no later call
            // started meanwhile; for example, vault A gets version 5, B is selected and gets 6,
            // and A's late result with 5 is dropped.
            int version = ++docsVersion;
            if (vault == null)
            {
                DocsTitle.Text = "Documents";
                // The empty-state caption tells a missing key apart from a key with no vault
                // added.
                DocsCaption.Text = !shell.HasVault ? "Terminez la configuration pour créer votre coffre." : "Ajoutez un coffre pour commencer.";
                allDocs = new List<VaultDoc>();
                FilterDocs();
                return;
            }
            DocsTitle.Text = "Documents · " + vault.Name;
            // The path is copied into a local so the worker does not read the selection, which can
            // change while it runs.
            string root = vault.Path;
            // The listing is capped at 20000 documents and runs off the UI thread.
            List<VaultDoc> docs = await Task.Run(() => ListDocs(root, 20000));
            // Une sélection plus récente a pris le relais : ce résultat est périmé.
            if (version != docsVersion) return;
            allDocs = docs;
            // The walk swallows access errors, so a missing folder shows up only here, as an empty
            // list with this caption.
            DocsCaption.Text = Directory.Exists(root)
                ? Fmt.Count(docs.Count) + " document(s) chiffré(s) · double-clic pour ouvrir"
                : "Dossier indisponible";
            DocsCaption.ToolTip = root;
            FilterDocs();
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, so deep trees do not deepen the call stack. The
        /// max test runs before each directory, so the last directory read is listed in full and
        /// the count can end above max.
        /// </summary>
        private static List<VaultDoc> ListDocs(string root, int max)
        {
            List<VaultDoc> docs = new List<VaultDoc>();
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0 && docs.Count < max)
            {
                string dir = pending.Pop();
                try
                {
                    // An unreadable directory is skipped by the catch clauses below, and the walk
                    // continues with the rest of the stack.
                    foreach (FileSystemInfo info in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        // Liens et jonctions jamais suivis.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        // Directories are queued for later, so files are collected one directory
                        // at a time.
                        if ((info.Attributes & FileAttributes.Directory) != 0)
                            pending.Push(info.FullName);
                        else if (Myv.HasExtension(info.Name))
                        {
                            // Folder is relative to the vault root; files at the root get an empty
                            // string, displayed as a dash.
                            string folder = Scanner.Relative(root, System.IO.Path.GetDirectoryName(info.FullName));
                            docs.Add(new VaultDoc
                            {
                                Name = Fmt.Plain(Myv.OriginalName(info.Name)),
                                Folder = folder.Length == 0 ? "—" : folder,
                                FullPath = info.FullName,
                                Size = ((FileInfo)info).Length,
                                Modified = info.LastWriteTime
                            });
                        }
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
            // Newest first by last write time, sorted once after the walk.
            docs.Sort((a, b) => b.Modified.CompareTo(a.Modified));
            return docs;
        }

        private void FilterDocs()
        {
            string q = DocSearch.Text.Trim();
            // An empty query shows allDocs itself; otherwise a new list keeps documents whose name
            // or folder contains the text, ignoring case.
            List<VaultDoc> shown = q.Length == 0 ? allDocs : allDocs.Where(d =>
                d.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                d.Folder.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            DocList.ItemsSource = shown;
            // empty looks at allDocs, not the filtered list, so a search with no match keeps the
            // list visible rather than showing the drop hint.
            bool empty = allDocs.Count == 0;
            DropHint.Visibility = empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            DocList.Visibility = empty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            DropTitle.Text = SelectedVault == null ? "Ajoutez d'abord un coffre" : "Glissez vos documents ici";
            BtnOpenDoc.IsEnabled = !empty;
            // Import needs both a selected vault and an active key.
            BtnImport.IsEnabled = SelectedVault != null && shell.HasVault;
        }

        private void OpenSelectedDoc()
        {
            VaultDoc doc = DocList.SelectedItem as VaultDoc;
            if (doc == null)
            {
                Toast("Sélectionnez d'abord un document");
                return;
            }
            OpenDocument(doc.FullPath);
        }

        private void PickAndAddVault()
        {
            string folder = FolderPicker.Pick(W, "Choisir le dossier à protéger", null);
            // FolderPicker returns null on cancel, and then nothing happens.
            if (folder != null) AddVault(folder, null, null);
        }

        /// <summary>
        /// Returns false for each early refusal, with no callback run; true means only that the
        /// confirmation is showing, and the outcome then reaches the caller through onDone or
        /// onCancel.
        /// </summary>
        private bool AddVault(string input, Action onDone, Action onCancel)
        {
            if (!shell.HasVault)
            {
                ShowMessage("Clé des coffres absente", "Terminez la configuration ou restaurez votre clé dans Réglages.", MsgKind.Warning);
                return false;
            }
            string error;
            // ResolveRoot returns null and fills error when the folder is refused; the message is
            // shown as is.
            string real = PathGuard.ResolveRoot(input, out error);
            if (real == null)
            {
                ShowMessage("Dossier refusé", error, MsgKind.Warning);
                return false;
            }
            foreach (string v in shell.Settings.Vaults)
            {
                // Vaults never overlap: a folder equal to, inside, or containing an existing vault
                // is refused. With D:\RH a vault, both D:\RH\CV and D:\ are refused.
                if (PathGuard.Same(v, real) || PathGuard.IsInside(real, v) || PathGuard.IsInside(v, real))
                {
                    ShowMessage("Déjà protégé", "Ce dossier est déjà un coffre, ou il en contient un, ou il se trouve dans un coffre existant.", MsgKind.Info);
                    return false;
                }
            }
            int encrypted, plain;
            // Only the plain count is used here; it picks between the empty-folder text and the
            // one announcing encryption and secure erasure of the originals.
            VaultManager.Count(real, out encrypted, out plain);
            string name = System.IO.Path.GetFileName(real);
            string body = plain == 0
                ? "« " + name + " » deviendra un coffre : tout document qui y sera déposé sera chiffré automatiquement."
                : "« " + name + " » deviendra un coffre. Ses " + Fmt.Count(plain) + " document(s) seront chiffrés, puis les originaux en clair effacés de façon sécurisée. Ils resteront accessibles par double-clic.";
            Ask("Protéger ce dossier ?", body, "Chiffrer le dossier", () =>
            {
                // Settings are saved before ApplyVaults so the new vault is stored, then the last
                // status entry is selected, which reloads the document list.
                shell.Settings.Vaults.Add(real);
                shell.SaveSettings();
                shell.ApplyVaults();
                VaultList.SelectedIndex = shell.VaultStatuses.Count - 1;
                // The toast mentions encryption in progress only when plain files were found.
                Toast("Coffre « " + name + " » ajouté" + (plain > 0 ? " : chiffrement en cours…" : ""));
                UpdateStatus();
                if (onDone != null) onDone();
            }, MsgKind.Info, onCancel);
            return true;
        }

        private void RemoveVault(VaultStatus vs, Action onDone)
        {
            Ask("Ne plus surveiller ce coffre ?",
                "Les documents déjà chiffrés de « " + vs.Name + " » le restent et s'ouvrent toujours par double-clic. " +
                "En revanche, les nouveaux documents déposés dans ce dossier ne seront plus chiffrés.",
                "Retirer", () =>
                {
                    // PathGuard.Same also matches the same folder written differently; only the
                    // settings entry goes, files on disk are left as they are.
                    shell.Settings.Vaults.RemoveAll(v => PathGuard.Same(v, vs.Path));
                    shell.SaveSettings();
                    shell.ApplyVaults();
                    UpdateStatus();
                    LoadDocs();
                    Toast("Coffre retiré de la surveillance");
                    if (onDone != null) onDone();
                }, MsgKind.Warning);
        }

        private void OnVaultCardButton(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            VaultStatus vault = button == null ? null : button.DataContext as VaultStatus;
            // Clicks from buttons whose DataContext is not a VaultStatus pass through unhandled.
            if (vault == null) return;
            // Marked handled so the click does not keep bubbling; tags other than the two below do
            // nothing.
            e.Handled = true;
            if (button.Tag as string == "explore") AppShell.OpenInExplorer(vault.Path);
            else if (button.Tag as string == "remove") RemoveVault(vault, null);
        }

        private void OnSessionButton(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            OpenSession session = button == null ? null : button.DataContext as OpenSession;
            // A click without an OpenSession data context, or without a session manager, is
            // ignored.
            if (session == null || shell.Sessions == null) return;
            try
            {
                // The second argument is true; an exception from Close is shown as an information
                // message and the session stays listed.
                shell.Sessions.Close(session, true);
                Toast("« " + session.Name + " » rechiffré, copie de travail effacée");
            }
            catch (Exception error) { ShowMessage("Pas encore", error.Message, MsgKind.Info); }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Effects start at None, so any case not matched below refuses the drop.
            e.Effects = DragDropEffects.None;
            // Non-file data, or any open dialog, refuses the drag.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) || currentDialog != null)
            {
                e.Handled = true;
                return;
            }
            // On the vault page a drop needs a selected vault and an active key, and highlights
            // the frame; on the purge page only Link is offered, since only a folder path is
            // taken.
            if (PageVaults.Visibility == System.Windows.Visibility.Visible && SelectedVault != null && shell.HasVault)
            {
                e.Effects = DragDropEffects.Move;
                DropFrame.Stroke = (Brush)W.FindResource("Violet");
            }
            else if (PagePurge.Visibility == System.Windows.Visibility.Visible)
                e.Effects = DragDropEffects.Link;
            // Handled on every path so child controls cannot override the chosen effect.
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // The frame is reset first, even when the drop is then ignored.
            DropFrame.Stroke = (Brush)W.FindResource("LilacSoft");
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0 || currentDialog != null) return;
            // The purge page takes only the first dropped item, and only if it is a folder, as the
            // root path.
            if (PagePurge.Visibility == System.Windows.Visibility.Visible)
            {
                if (Directory.Exists(paths[0])) RootBox.Text = paths[0];
                else Toast("Déposez un dossier (pas un fichier)");
                return;
            }
            // Drops on any other page are ignored.
            if (PageVaults.Visibility == System.Windows.Visibility.Visible) ImportFiles(paths);
        }

        private void ImportWithDialog()
        {
            VaultStatus vault = SelectedVault;
            if (vault == null) return;
            // CheckFileExists makes the dialog accept only existing files; several may be chosen
            // at once.
            OpenFileDialog dlg = new OpenFileDialog
            {
                Multiselect = true,
                Title = "Importer dans le coffre « " + vault.Name + " »",
                CheckFileExists = true
            };
            if (dlg.ShowDialog(W) == true) ImportFiles(dlg.FileNames);
        }

        private void ImportFiles(string[] paths)
        {
            VaultStatus vault = SelectedVault;
            // Checked again here because drops reach this method without passing through
            // ImportWithDialog.
            if (vault == null || !shell.HasVault)
            {
                ShowMessage("Aucun coffre", "Ajoutez d'abord un coffre.", MsgKind.Info);
                return;
            }
            List<string> files = new List<string>();
            int folders = 0, skipped = 0;
            foreach (string path in paths)
            {
                // Folders are only counted, never imported; vaults cover whole folders.
                if (Directory.Exists(path)) folders++;
                else if (File.Exists(path))
                {
                    FileAttributes attributes = File.GetAttributes(path);
                    // Skipped: reparse points, files already carrying the vault extension, files
                    // in a hard-protected zone, and files already inside the target vault.
                    if ((attributes & FileAttributes.ReparsePoint) != 0 || Myv.HasExtension(path)
                        || PathGuard.IsInHardProtectedZone(System.IO.Path.GetDirectoryName(path))
                        || PathGuard.IsInside(path, vault.Path))
                        skipped++;
                    else
                        files.Add(path);
                }
            }
            if (files.Count == 0)
            {
                // When nothing is importable, the message depends on whether a folder was among
                // the items.
                ShowMessage("Rien à importer", folders > 0
                    ? "Pour protéger un dossier entier, ajoutez-le comme coffre (bouton « Ajouter un coffre »)."
                    : "Ces éléments ne peuvent pas être importés (liens, fichiers déjà chiffrés ou fichiers système).", MsgKind.Info);
                return;
            }
            // The path is copied before the confirmation, so the import targets the vault selected
            // now even if the selection changes before the click.
            string vaultPath = vault.Path;
            Ask("Importer dans « " + vault.Name + " » ?",
                Fmt.Count(files.Count) + " document(s) vont être chiffrés dans le coffre, puis leurs originaux effacés de façon sécurisée."
                    + (skipped + folders > 0 ? " " + (skipped + folders) + " élément(s) ignoré(s)." : ""),
                "Importer et chiffrer", async () =>
                {
                    // Keys are read once on the UI thread and handed to the worker.
                    VaultKeys keys = shell.Keys;
                    Toast("Chiffrement de " + Fmt.Count(files.Count) + " document(s)…");
                    // Files are encrypted one after another; each failure is recorded and the loop
                    // goes on, so one bad file does not stop the others.
                    List<string> failures = await Task.Run(() =>
                    {
                        List<string> errors = new List<string>();
                        foreach (string file in files)
                        {
                            try { VaultManager.EncryptTo(file, vaultPath, keys); }
                            catch (Exception error)
                            {
                                errors.Add(System.IO.Path.GetFileName(file) + " : "
                                    + (error is System.ComponentModel.Win32Exception ? Native.Describe(error) : error.Message));
                            }
                        }
                        return errors;
                    });
                    // The list and status refresh once after the whole batch, not per file.
                    LoadDocs();
                    shell.RefreshStatus();
                    // With failures, the success count is files minus failures and at most eight
                    // names are listed; for 10 files with 3 failures it reports 7 imported and the
                    // 3 names.
                    if (failures.Count == 0)
                        Toast(Fmt.Count(files.Count) + " document(s) importé(s) et chiffré(s)");
                    else
                        ShowMessage("Import partiel", (files.Count - failures.Count) + " document(s) importé(s). Échecs :\n"
                            + string.Join("\n", failures.Take(8)), MsgKind.Warning);
                }, MsgKind.Info);
        }
    }
}
