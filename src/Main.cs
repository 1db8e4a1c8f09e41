namespace NormeFen
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using System.Resources;
    using WinForms = System.Windows.Forms;

    /// <summary>
    /// Oblivio — interface WPF.
    /// Une seule instance : le second lancement envoie ses paramètres à l'instance en cours.
    /// Sémantique :
    ///   [sans]               : afficher la fenêtre
    ///   --open <path>        : prendre en charge ce document
    ///   --agent              : démarre l'agent de nettoyage sans montrer l'UI
    ///   --run-rule <id>      : lancé par la tâche planifiée : exécute la règle désignée, sans interface
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Les DLL natives éventuelles ne sont cherchées que dans System32.
            try { Native.SetDefaultDllDirectories(Native.LOAD_LIBRARY_SEARCH_SYSTEM32); }
            catch (Exception) { }

            // Any arguments other than exactly one of the recognised forms fall through to the
            // error branch, so a bare "--open" or an invalid rule id returns 2 before anything
            // else runs.
            string mode = "ui"; string openPath = null;
            if (args.Length == 1 && args[0] == "--agent") mode = "agent";
            else if (args.Length == 2 && args[0] == "--open") { mode = "open"; openPath = args[1]; }
            // Validation avant usage : l'identifiant finit dans le journal et dans la recherche de tâche.
            else if (args.Length == 2 && args[0] == "--run-rule" && RuleValidator.IsValidId(args[1])) { mode = "run"; openPath = args[1]; }
            else if (args.Length > 0)
            {
                MessageBox.Show("Arguments non reconnus.", "Oblivio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 2;
            }

            // Contrôle d'intégrité AVANT toute autre chose : seul le contenu du dossier d'installation est vérifié.
            string integrityAlert = Integrity.CheckInstallFolder();
            // A scheduled run has no one to read a dialog, so it only returns 3; every other mode
            // also shows the alert.
            if (integrityAlert != null)
            {
                if (mode != "run")
                    MessageBox.Show(integrityAlert, "Oblivio — alerte de sécurité",
                        MessageBoxButton.OK, MessageBoxImage.Stop);
                return 3; // ne démarre pas
            }

            // Scheduled runs are handled before the instance mutex is taken, so they never take
            // the UI mutex and never exit early just because the UI is open.
            if (mode == "run")
                return RunScheduled(openPath);

            // Une seule instance
            bool fresh;
            // The mutex name carries the user's SID, so each user has a separate single-instance
            // scope within the session namespace.
            Mutex instanceMutex = new Mutex(true, Instance.MutexName, out fresh);
            try
            {
                // A second launch forwards its request and exits with 0, even when the send fails;
                // only a refusal from a foreign pipe owner is shown.
                if (!fresh)
                {
                    // An "--agent" launch has nothing to forward, because the running instance
                    // already covers it.
                    if (mode != "agent")
                    {
                        if (!Instance.Send(mode == "open" ? "OPEN" : "SHOW", openPath ?? "")
                            && Instance.LastRefusal != null)
                            MessageBox.Show(Instance.LastRefusal, "Oblivio — alerte de sécurité",
                                MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                    return 0;
                }

                WinForms.Application.EnableVisualStyles();
                // With explicit shutdown, closing the last window does not end app.Run(); the
                // shell must call Shutdown itself.
                Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.Resources = Xaml.Load<ResourceDictionary>("Theme.xaml");

                AppShell shell = new AppShell(app);
                // Filet anti-crash : l'exception est signalée à l'utilisateur sans fermer l'application.
                app.DispatcherUnhandledException += (s, e) => { e.Handled = true; shell.ShowError(e.Exception); };
                // Premiers appels enchaînés après la boucle de messages pour disposer du dispatcher
                app.Dispatcher.BeginInvoke((Action)(() => shell.Start(mode, openPath)));
                app.Run();
                // This keeps the mutex reachable until Run returns, so the collector cannot
                // release single-instance ownership while the UI is live.
                GC.KeepAlive(instanceMutex);
            }
            finally
            {
                if (instanceMutex != null) instanceMutex.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Exécution demandée par le Planificateur de tâches, sans interface. Si une instance tourne,
        /// la demande lui est transmise ; sinon un mutex dédié empêche deux exécutions simultanées.
        /// </summary>
        private static int RunScheduled(string id)
        {
            // Un effacement sans question n'est accepté que d'un lancement par le Planificateur de tâches.
            if (!Caller.LaunchedByScheduler())
            {
                // Exit code 5 means refused for either provenance check; 4 means the rule is
                // missing or its schedule is off.
                RefuseUnattendedRun(id, "cette demande vient d’un programme de la session, pas du Planificateur de tâches");
                return 5;
            }
            // Défense en profondeur : un lancement qu'aucune tâche ne désigne ne réalise pas cet effacement.
            {
                if (!WinTasks.HasTaskFor(id))
                {
                    RefuseUnattendedRun(id,
                        "aucune tâche planifiée ne correspond à cette règle");
                    return 5;
                }
            }
            // A running instance takes the request first; the local run and its own mutex are used
            // only when no valid instance answers.
            if (Instance.Send("RUN", id)) return 0;

            bool fresh;
            // This mutex is separate from the UI mutex, so a scheduled run does not block a later
            // interactive launch, but two scheduled runs exclude each other.
            Mutex runMutex = new Mutex(true, Instance.MutexName + ".planif", out fresh);
            try
            {
                // A concurrent scheduled run is dropped rather than queued, and the exit code
                // still reports success.
                if (!fresh) return 0; // une autre exécution planifiée est déjà en cours
                string note;
                List<PurgeRule> rules = SettingsStore.Load(out note).Rules;
                PurgeRule selected = rules.Find(delegate(PurgeRule r) { return r.Id == id; });
                if (selected == null || !selected.ScheduleEnabled) return 4;
                string result;
                // Any failure is turned into a result string, so RecordRun always stores an
                // outcome.
                try { result = ScheduledRunner.Run(selected, new Journal(PathGuard.AppDataDir)); } catch (Exception ex) { result = "Échec : " + ex.Message; }
                try { SettingsStore.RecordRun(id, result); } catch (Exception) { /* the run is what matters */ }
                GC.KeepAlive(runMutex);
            }
            finally
            {
                if (runMutex != null) runMutex.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Un lancement planifié ne réalise jamais une suppression sans demande : provenance établie ou
        /// refus, trace au journal et information de l'utilisateur.
        /// </summary>
        private static void RefuseUnattendedRun(string id, string why)
        {
            string from = Caller.Describe(Caller.ParentImage());
            try
            {
                Journal journal = new Journal(PathGuard.AppDataDir);
                JournalEntry entry = journal.NewEntry("securite");
                entry.Trigger = "refusée";
                entry.Message = "Suppression automatique refusée : demande extérieure au Planificateur de tâches";
                // Substring(0, 8) throws on ids shorter than 8 characters; the catch below absorbs
                // that, and the dialog is still shown.
                entry.Criteria = why + " (règle " + id.Substring(0, 8) + ", demande de : " + from + ")";
                journal.Append(entry, null);
            }
            catch (Exception) { /* la décision de refus prime sur la trace */ }
            MessageBox.Show(
                "Une suppression automatique a été demandée, mais " + why + ".\n\n"
                + "Demande de : " + from + "\n\n"
                + "Un effacement sans confirmation n’est accepté que d’une tâche du Planificateur de Windows. "
                + "La demande a été refusée et inscrite au journal. "
                + "Pour lancer cette règle vous-même, ouvrez Oblivio › Règles.",
                "Oblivio — alerte de sécurité", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
}

/// <summary>Chargement des XAML embarqués comme ressources de l'assemblage.</summary>
public static class Xaml
{
    public static T Load<T>(string name) where T : class
    {
        // The manifest resource name is the namespace plus the file name, e.g.
        // "NormeFen.Theme.xaml".
        using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NormeFen." + name))
            return (T)System.Windows.Markup.XamlReader.Load(s);
    }
}
}
