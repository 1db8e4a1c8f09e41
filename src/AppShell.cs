/*
 * Runs the background shell: Start loads settings, joins every startup warning into one string,
 * and starts vault protection only when a public key has loaded. It then watches Windows session
 * events, builds the tray icon, serves local commands and starts a four-second timer that
 * refreshes vault status and checks auto-lock. Callbacks from the vault manager, session manager
 * and command channel are posted to the WPF dispatcher with BeginInvoke before they touch state or
 * UI. The unlocked key lives in Keys and is cleared by auto-lock, session lock and LockVault, but
 * open working copies postpone the lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NormeFen
{
   public sealed class AppShell
   {
      /// <summary>
      /// The default of 15 minutes only holds until Start replaces it with the normalized setting;
      /// CheckAutoLock and its notification text both read it.
      /// </summary>
      public static TimeSpan LockAfter = TimeSpan.FromMinutes(15);

      public readonly System.Windows.Application App;
      public AppSettings Settings;
      public Journal Journal;
      public VaultKeys Keys;
      /// <summary>
      /// Set when the Windows session locks while decrypted copies are still open. CheckAutoLock
      /// then locks as soon as the last copy is wiped, and TouchVault cancels it.
      /// </summary>
      bool lockWhenIdle;

      public VaultManager Vaults;
      public SessionManager Sessions;
      public MainWindow Main;

      public string StartupWarning;

      public readonly ObservableCollection<VaultStatus> VaultStatuses =
         new ObservableCollection<VaultStatus>();
      public readonly ObservableCollection<OpenSession> OpenSessions =
         new ObservableCollection<OpenSession>();

      NotifyIcon tray;
      bool quitting;
      /// <summary>
      /// Starts at MinValue so the first burst balloon is never throttled.
      /// </summary>
      DateTime lastBalloon = DateTime.MinValue;
      /// <summary>
      /// A 0/1 flag swapped with Interlocked so only one background status scan runs at a time; it
      /// is reset in the worker's finally block.
      /// </summary>
      int refreshing;
      /// <summary>
      /// Ids of scheduled rules whose run is in progress. An id is added before the task starts and
      /// removed in its dispatcher continuation, so a second RUN for the same rule is ignored
      /// meanwhile.
      /// </summary>
      readonly HashSet<string> runningRules = new HashSet<string>();
      /// <summary>
      /// Counts encrypted-file messages since the last tray balloon and is reset only when a
      /// balloon is shown.
      /// </summary>
      int encryptedBurst;
      /// <summary>
      /// UTC time of the last unlock or vault use; CheckAutoLock locks once now minus this reaches
      /// LockAfter.
      /// </summary>
      DateTime lastVaultUse = DateTime.UtcNow;

      public AppShell(System.Windows.Application app)
      {
         App = app;
      }

      /// <summary>
      /// Order matters: warnings are gathered before StartupWarning is built, and Keys must be
      /// loaded before StartProtection. Mode "open" routes openPath through OnCommand as if this
      /// executable had sent it, while "ui" or unfinished onboarding shows the window.
      /// </summary>
      public void Start(string mode, string openPath)
      {
         var warnings = new List<string>();

         string settingsWarning;
         Settings = SettingsStore.Load(out settingsWarning);
         if (settingsWarning != null) warnings.Add(settingsWarning);

         if (Integrity.IsElevated)
            warnings.Add("Oblivio tourne en mode administrateur, ce qui est déconseillé : relancez-le normalement.");
         var foreign = Integrity.ForeignModules();
         if (foreign.Count > 0)
            warnings.Add("Des composants chargés dans Oblivio proviennent d’un " +
               "emplacement inhabituel (" + string.Join(", ", foreign.ToArray()) +
               ") : vérifiez votre antivirus et, au moindre doute, réinstallez l’application.");

         try
         {
            // On failure Journal stays null, and RunScheduled and JournalSecurity then return
            // without doing anything.
            Journal = new Journal(PathGuard.AppDataDir);
         }
         catch (Exception ex)
         {
            warnings.Add("Journal indisponible (" + ex.Message + ") : la purge est désactivée.");
         }

         // Seule la clé publique est chargée au démarrage : l'accès aux
         // coffres demande une identification Windows explicite.
         if (VaultKey.Exists)
         {
            // If loading fails, Keys stays null, so protection is not started and OPEN commands
            // show the missing-key message.
            try { Keys = VaultKey.LoadPublic(); }
            catch (Exception) { warnings.Add("La clé des coffres est illisible sur ce compte : restaurez-la depuis votre fichier de secours (Réglages)."); }
         }
         else if (VaultKey.LegacyExists || VaultKey.NeedsCodeMigration)
         {
            warnings.Add("Nouveauté : c'est Windows qui valide désormais l'accès à vos documents. Reprenez vos coffres depuis la page Coffres (bouton « Reprendre mes coffres »).");
         }

         SettingsStore.FixStartupPath(Integrity.ExePath);
         Integrity.CleanLeftovers();

         MigrateScheduledTasks(warnings);

         // Every warning, task migration included, is added before this line.
         StartupWarning = warnings.Count > 0 ? string.Join("   ", warnings.ToArray()) : null;
         LockAfter = TimeSpan.FromMinutes(SettingsStore.NormalizeLockMinutes(Settings.LockAfterMinutes));

         if (Keys != null)
            StartProtection();

         WatchSessionLock();

         CreateTray();

         // Each command received on the instance channel runs on the dispatcher; client is later
         // passed to the Caller checks.
         Instance.Serve((cmd, arg, client) => App.Dispatcher.BeginInvoke((Action)(() => OnCommand(cmd, arg, client))));

         var timer = new DispatcherTimer();
         timer.Interval = TimeSpan.FromSeconds(4);
         // DispatcherTimer ticks on the UI thread, so both calls share state with the other
         // dispatcher-posted handlers.
         timer.Tick += (s, e) => { RefreshStatus(); CheckAutoLock(); };
         timer.Start();

         // When keys must be taken over, the window opens so the user reaches the takeover page.
         if (Keys == null && (VaultKey.LegacyExists || VaultKey.NeedsCodeMigration))
            ShowWindow();

         if (mode == "open")
            OnCommand("OPEN", openPath, Integrity.ExePath);
         else if (mode == "ui" || !Settings.Onboarded)
            ShowWindow();
      }

      /// <summary>
      /// Runs once per settings file. TasksRenamed is set and saved even when migration throws, so
      /// a failed migration is not retried, and a warning is added only when at least one task
      /// moved.
      /// </summary>
      void MigrateScheduledTasks(List<string> warnings)
      {
         if (Settings.TasksRenamed) return;
         try
         {
            int n = WinTasks.MigrateLegacyTasks(Settings.Rules, Integrity.ExePath);
            if (n > 0)
               warnings.Add(Fmt.Count(n) + " suppression(s) automatique(s) ont été reprises sous le nom Oblivio dans le Planificateur de tâches.");
         }
         catch (Exception) { }
         Settings.TasksRenamed = true;
         SaveSettings();
      }

      /// <summary>
      /// Requires Keys to be non-null. Both managers report through events that are re-posted to
      /// the dispatcher, and ApplyVaults then hands them the configured vault list.
      /// </summary>
      public void StartProtection()
      {
         Vaults = new VaultManager(Keys);
         Vaults.Log += m => App.Dispatcher.BeginInvoke((Action)(() => OnVaultLog(m)));
         Vaults.StateChanged += () => App.Dispatcher.BeginInvoke((Action)RefreshStatus);

         Sessions = new SessionManager(Keys);
         Sessions.Log += m => App.Dispatcher.BeginInvoke((Action)(() => Notify(m)));
         Sessions.Changed += () => App.Dispatcher.BeginInvoke((Action)SyncSessions);

         ApplyVaults();
      }

      /// <summary>
      /// Open sessions are closed before the old managers are disposed. New managers are then built
      /// around the new keys, and SyncSessions clears the mirrored session list.
      /// </summary>
      public void RestartProtection(VaultKeys keys)
      {
         if (Sessions != null)
         {
            Sessions.CloseAll();
            Sessions.Dispose();
            Sessions = null;
         }
         if (Vaults != null)
         {
            Vaults.Dispose();
            Vaults = null;
         }
         Keys = keys;
         StartProtection();
         SyncSessions();
      }

      /// <summary>Faut-il demander une identification avant d'accéder à un coffre ?</summary>
      public static bool NeedsCheck(bool unlocked, bool askEveryOpen, bool justChecked)
      {
         // Examples: unlocked=false gives true whatever the flags; unlocked=true,
         // askEveryOpen=true, justChecked=false gives true; unlocked=true with askEveryOpen=false
         // gives false.
         return !unlocked || (askEveryOpen && !justChecked);
      }

      public bool HasVault { get { return Keys != null; } }
      public bool IsUnlocked { get { return Keys != null && Keys.IsUnlocked; } }

      /// <summary>
      /// Returns null on success and a message otherwise; a failed Windows check with no message
      /// yields an empty string, so callers must test for null, not emptiness.
      /// </summary>
      public string UnlockWithWindows(IntPtr owner, string reason)
      {
         if (Keys == null) return "Aucun coffre n'est configuré sur ce compte.";
         string verifyError;
         if (!WindowsAuth.Verify(owner, reason, out verifyError))
            return verifyError ?? "";
         try
         {
            // The unlocked instance is disposed right after AdoptPrivate; Keys keeps its own copy of
            // the legacy key, which that Lock does not clear.
            using (VaultKeys priv = VaultKey.Unlock())
               Keys.AdoptPrivate(priv);
            // Restarts the idle clock so the auto-lock delay counts from this unlock.
            lastVaultUse = DateTime.UtcNow;
            if (Main != null) { Main.UpdateStatus(); Main.UpdateLockUi(); }
            return null;
         }
         catch (Exception ex)
         {
            return ex.Message;
         }
      }

      /// <summary>
      /// closeOpenDocuments decides whether working copies are closed before the key material is
      /// cleared; without Keys this does nothing.
      /// </summary>
      public void LockVault(bool closeOpenDocuments)
      {
         if (Keys == null) return;
         if (closeOpenDocuments && Sessions != null)
            Sessions.CloseAll();
         Keys.Lock();
         if (Main != null) { Main.UpdateStatus(); Main.UpdateLockUi(); }
      }

      /// <summary>
      /// Any use pushes the auto-lock deadline back and cancels a lock deferred by a session lock.
      /// </summary>
      public void TouchVault()
      {
         lastVaultUse = DateTime.UtcNow;
         lockWhenIdle = false;
      }

      void WatchSessionLock()
      {
         // Only lock, logoff and console or remote disconnect count; unlock and other switch
         // reasons are ignored.
         SystemEvents.SessionSwitch += (s, e) =>
         {
            if (e.Reason != SessionSwitchReason.SessionLock &&
                e.Reason != SessionSwitchReason.SessionLogoff &&
                e.Reason != SessionSwitchReason.ConsoleDisconnect &&
                e.Reason != SessionSwitchReason.RemoteDisconnect) return;
            App.Dispatcher.BeginInvoke((Action)OnSessionLocked);
         };
      }

      void OnSessionLocked()
      {
         if (!IsUnlocked) return;
         // Decrypted copies are still open, so the lock is deferred to CheckAutoLock rather than
         // applied now.
         if (Sessions != null && HasLiveCopy(Sessions.Sessions))
         {
            lockWhenIdle = true;
            return;
         }
         LockVault(false);
      }

      /// <summary>Vrai s'il reste un document ouvert dont la copie n'est pas encore effacée.</summary>
      public static bool HasLiveCopy(List<OpenSession> sessions)
      {
         // A null list counts as nothing open; one session not yet wiped is enough to return true.
         if (sessions == null) return false;
         foreach (OpenSession session in sessions)
            if (!session.Wiped) return true;
         return false;
      }

      void CheckAutoLock()
      {
         if (!IsUnlocked) return;
         // Une copie de travail déchiffrée contient le document en clair : on ne
         // verrouille la clé qu'une fois tout fermé.
         if (Sessions != null && HasLiveCopy(Sessions.Sessions))
         {
            // While copies are open the idle clock keeps moving forward, so the countdown starts
            // only when the last copy is wiped. For example, with 15 minutes, a copy wiped at
            // 10:00 leads to a lock at about 10:15, within one 4-second tick. A deferred session
            // lock leaves the clock untouched.
            if (!lockWhenIdle) lastVaultUse = DateTime.UtcNow;
            return;
         }
         // A lock deferred by a session lock is applied on the first tick with no copies left,
         // without a notification.
         if (lockWhenIdle)
         {
            lockWhenIdle = false;
            LockVault(false);
            return;
         }
         if (DateTime.UtcNow - lastVaultUse >= LockAfter)
         {
            LockVault(false);
            Notify("Coffre reverrouillé après " + (int)LockAfter.TotalMinutes + " minutes d'inactivité : Windows redemandera votre identité");
         }
      }

      /// <summary>
      /// Rebuilds the status rows from Settings.Vaults, so counts read as zero until the background
      /// scan posts new values.
      /// </summary>
      public void ApplyVaults()
      {
         VaultStatuses.Clear();
         foreach (string path in Settings.Vaults)
            VaultStatuses.Add(new VaultStatus { Path = path });
         if (Vaults != null)
            Vaults.SetVaults(Settings.Vaults);
         RefreshStatus();
      }

      public void SaveSettings()
      {
         SettingsStore.Save(Settings);
      }

      public void RefreshStatus()
      {
         // If a scan is already running this call is dropped, and the next timer tick catches up.
         if (Interlocked.Exchange(ref refreshing, 1) == 1) return;
         // A snapshot, so the worker never enumerates the observable collection while the
         // dispatcher changes it.
         var list = new List<VaultStatus>(VaultStatuses);
         ThreadPool.QueueUserWorkItem(_ =>
         {
            try
            {
               foreach (var status in list)
               {
                  bool online = System.IO.Directory.Exists(status.Path);
                  int enc = 0, plain = 0;
                  if (online)
                     VaultManager.Count(status.Path, out enc, out plain);
                  var target = status;
                  // Results are written back on the dispatcher, so VaultStatus objects only change
                  // on the UI thread.
                  App.Dispatcher.BeginInvoke((Action)(() =>
                  {
                     target.Online = online;
                     target.Encrypted = enc;
                     target.Pending = plain;
                  }));
               }
            }
            finally
            {
               Interlocked.Exchange(ref refreshing, 0);
               // The finally block frees the flag even if a count throws. This post is queued
               // after the per-vault updates, so UpdateStatus sees them applied.
               App.Dispatcher.BeginInvoke((Action)(() => { if (Main != null) Main.UpdateStatus(); }));
            }
         });
      }

      /// <summary>
      /// The prefix "Chiffré : " is 10 characters, so for "Chiffré : x.pdf" Substring(10) passes
      /// "x.pdf" to Myv.OriginalName. Balloons are limited to one per 6 seconds, and the counter
      /// keeps growing meanwhile: five files within 2 seconds of a balloon show nothing, and a
      /// sixth after the gap reports 6.
      /// </summary>
      void OnVaultLog(string msg)
      {
         // "Chiffré : x.pdf" arrive en rafale à chaque copie : pas de notification par fichier.
         if (msg.StartsWith("Chiffré : ", StringComparison.Ordinal))
         {
            encryptedBurst++;
            if (Main != null) Main.OnVaultActivity();
            if (Main != null && Main.IsVisible)
               Main.Toast("« " + Fmt.Plain(Myv.OriginalName(msg.Substring(10))) + " » chiffré dans le coffre");
            else if ((DateTime.UtcNow - lastBalloon).TotalSeconds > 6)
            {
               tray.ShowBalloonTip(4000, "Oblivio",
                  encryptedBurst + " document(s) chiffré(s) dans vos coffres.", ToolTipIcon.Info);
               lastBalloon = DateTime.UtcNow;
               encryptedBurst = 0;
            }
            return;
         }
         Notify(msg);
      }

      /// <summary>
      /// Shows a toast if the window is visible, otherwise a tray balloon if the tray exists; the
      /// window's activity hook runs in both cases.
      /// </summary>
      public void Notify(string msg)
      {
         if (Main != null && Main.IsVisible)
            Main.Toast(msg);
         else if (tray != null)
            tray.ShowBalloonTip(5000, "Oblivio", msg, ToolTipIcon.Info);
         if (Main != null) Main.OnVaultActivity();
      }

      /// <summary>
      /// Skips invalid ids, a missing journal, disabled or unknown rules, and rules already
      /// running. The worker gets a clone of the rule and the current journal, and results are
      /// written to the original rule on the dispatcher. Exceptions become an "Échec" string, so
      /// t.Result is always available; only the saved summary is cut to 300 characters.
      /// </summary>
      public void RunScheduled(string id)
      {
         if (!RuleValidator.IsValidId(id) || Journal == null || runningRules.Contains(id))
            return;
         PurgeRule rule = Settings.Rules.Find(r => r.Id == id);
         if (rule == null || !rule.ScheduleEnabled) return;
         runningRules.Add(id);
         PurgeRule copy = rule.Clone();
         Journal journal = Journal;
         Task.Run(() =>
         {
            try { return ScheduledRunner.Run(copy, journal); }
            catch (Exception ex) { return "Échec : " + ex.Message; }
         }).ContinueWith(t => App.Dispatcher.BeginInvoke((Action)(() =>
         {
            runningRules.Remove(id);
            rule.LastRunUtc = DateTime.UtcNow.ToString("o");
            rule.LastRunSummary = t.Result.Length > 300 ? t.Result.Substring(0, 300) : t.Result;
            SaveSettings();
            Notify("Suppression automatique « " + rule.Name + " » : " + t.Result);
            if (Main != null) Main.OnScheduledRun();
            RefreshStatus();
         })));
      }

      void SyncSessions()
      {
         OpenSessions.Clear();
         if (Sessions != null)
            foreach (OpenSession s in Sessions.Sessions)
               OpenSessions.Add(s);
         if (Main != null) Main.UpdateSessions();
      }

      /// <summary>
      /// SHOW is honoured for any caller. RUN is honoured only from this application, and a refused
      /// RUN is journaled. QUIT is honoured from anyone, but it is journaled and raises a warning
      /// balloon when foreign; it quits silently, with no confirmation. OPEN needs both keys and a
      /// session manager.
      /// </summary>
      void OnCommand(string cmd, string arg, string client)
      {
         if (cmd == "SHOW") { ShowWindow(); return; }
         if (cmd == "RUN")
         {
            if (!Caller.IsThisApp(client))
            {
               JournalSecurity("Suppression automatique refusée sur le canal local", "demandée par " + Caller.Describe(client));
               return;
            }
            RunScheduled(arg); return;
         }
         if (cmd == "QUIT")
         {
            JournalSecurity("Arrêt de la protection demandé par un autre programme", Caller.Describe(client));
            if (!Caller.IsThisApp(client) && tray != null)
               tray.ShowBalloonTip(6000, "Oblivio s’arrête", "Arrêt demandé par " + Caller.Describe(client) + ". Les nouveaux documents ne seront plus chiffrés automatiquement.", ToolTipIcon.Warning);
            Quit(true);
            return;
         }
         if (cmd != "OPEN") return;

         if (Keys == null || Sessions == null)
         {
            ShowWindow();
            Main.ShowMessage("Coffre indisponible", "Ce document est chiffré mais aucune clé de coffre n'est disponible sur ce compte. Restaurez-la depuis votre fichier de secours dans Réglages.", MsgKind.Warning);
            return;
         }

         ShowWindow();
         Main.OpenDocument(arg);
      }

      /// <summary>
      /// Journal write failures are swallowed so a security note can never break command handling.
      /// </summary>
      void JournalSecurity(string message, string detail)
      {
         if (Journal == null) return;
         try
         {
            JournalEntry entry = Journal.NewEntry("securite");
            entry.Message = message;
            entry.Criteria = detail;
            Journal.Append(entry, null);
         }
         catch (Exception) { }
      }

      /// <summary>
      /// The window is created once, on first need, and is reused after it has been hidden.
      /// </summary>
      public void ShowWindow()
      {
         if (Main == null) Main = new MainWindow(this);
         Main.ShowAndActivate();
      }

      /// <summary>
      /// Unless Quit is running, closing only hides the window. The tray hint appears once and is
      /// then stored in settings.
      /// </summary>
      public void OnWindowClosing(System.ComponentModel.CancelEventArgs e)
      {
         if (quitting) return;
         e.Cancel = true;
         Main.Hide();
         if (!Settings.TrayHintShown)
         {
            tray.ShowBalloonTip(6000, "Oblivio veille sur vos coffres",
               "L'application reste active près de l'horloge pour chiffrer les nouveaux documents. Clic droit sur l'icône pour quitter.", ToolTipIcon.Info);
            Settings.TrayHintShown = true;
            SaveSettings();
         }
      }

      /// <summary>
      /// CloseAll runs first and its returned count drives the confirmation. quitting is set before
      /// Main.Close so OnWindowClosing lets the close go through, and silent skips the prompt.
      /// </summary>
      public void Quit(bool silent = false)
      {
         int openCount = Sessions != null ? Sessions.CloseAll() : 0;
         if (openCount > 0 && !silent)
         {
            var answer = System.Windows.MessageBox.Show(openCount + " document(s) sont encore ouverts dans leur application.\n\n" +
               "Leurs modifications seront rechiffrées et les copies de travail effacées " +
               "au prochain démarrage de Oblivio.\n\nQuitter quand même ?",
               "Oblivio", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
         }

         quitting = true;
         if (Vaults != null) Vaults.Dispose();
         if (Sessions != null) Sessions.Dispose();
         if (tray != null) { tray.Visible = false; tray.Dispose(); }
         if (Main != null) Main.Close();
         App.Shutdown();
      }

      void CreateTray()
      {
         tray = new NotifyIcon();
         tray.Text = "Oblivio";
         tray.Visible = true;
         try
         {
            // Falls back to the system shield icon if the executable's icon cannot be read.
            tray.Icon = Icon.ExtractAssociatedIcon(Integrity.ExePath);
         }
         catch (Exception) { tray.Icon = SystemIcons.Shield; }
         var menu = new ContextMenuStrip();
         var itemOpen = new ToolStripMenuItem("Ouvrir Oblivio");
         itemOpen.Font = new Font(itemOpen.Font, System.Drawing.FontStyle.Bold);
         itemOpen.Click += (s, e) => ShowWindow();
         var itemVault = new ToolStripMenuItem("Ouvrir le coffre dans l'Explorateur");
         itemVault.Click += (s, e) => { if (Settings.Vaults.Count > 0) OpenInExplorer(Settings.Vaults[0]); };
         var itemQuit = new ToolStripMenuItem("Quitter");
         itemQuit.Click += (s, e) => Quit();
         menu.Items.Add(itemOpen);
         menu.Items.Add(itemVault);
         menu.Items.Add(new ToolStripSeparator());
         menu.Items.Add(itemQuit);
         // The vault item is enabled only when at least one vault is configured, and it opens the
         // first one.
         menu.Opening += (s, e) => itemVault.Enabled = Settings.Vaults.Count > 0;
         tray.ContextMenuStrip = menu;
         tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
      }

      /// <summary>
      /// The directory is wrapped in quotes as a single argument, so paths containing a quote,
      /// empty paths and missing folders are refused. explorer.exe is resolved from the Windows
      /// folder and started without shell execution.
      /// </summary>
      public static void OpenInExplorer(string dir)
      {
         if (string.IsNullOrEmpty(dir) || dir.IndexOf('"') >= 0 || !System.IO.Directory.Exists(dir))
            return;
         System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            "\"" + dir + "\"")
         { UseShellExecute = false });
      }

      /// <summary>
      /// For the three listed exception types the message is shown alone; any other type is
      /// prefixed with its name, so an ArgumentException "x" shows "ArgumentException : x".
      /// </summary>
      public void ShowError(Exception ex)
      {
         string detail = (ex is InvalidOperationException || ex is System.IO.IOException ||
                          ex is UnauthorizedAccessException)
            ? ex.Message : ex.GetType().Name + " : " + ex.Message;
         if (Main != null && Main.IsVisible)
            Main.ShowMessage("Une erreur est survenue", detail, MsgKind.Error);
         else
            System.Windows.MessageBox.Show(detail, "Oblivio", MessageBoxButton.OK, MessageBoxImage.Error);
      }
   }
}
