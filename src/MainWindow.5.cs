/*
 * Declares CodeMode and the window's shared state, builds the window from MainWindow.xaml, and
 * binds every upper-case DependencyObject field to the element of the same name. It then wires
 * navigation, the shared message and prompt dialogs, toasts and the journal page. Dialogs are
 * single overlays: ShowDialog hides the others and records currentDialog and the Escape action
 * dialogCancel, which OnKey uses for Escape and Return; msgOk, msgCancel and promptOk hold the
 * callbacks of the message or prompt showing. Fields must be bound before any Init method touches
 * a control, and the Init methods run before the first status, lock and session updates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NormeFen
{
    /// <summary>
    /// Auth asks Windows to confirm identity; CodeMigration takes the old session code one last
    /// time to convert the vault.
    /// </summary>
    public enum CodeMode
    {
        Auth, CodeMigration
    }

    public sealed partial class MainWindow
    {
        // Éléments d'interface : liés par nom depuis MainWindow.xaml (BindFields).
        private Border DlgCode;
        private TextBlock CodeTitle;
        private TextBlock CodeBody;
        private TextBlock CodeLabel;
        private TextBlock CodeHint;
        private TextBlock CodeError;
        private TextBlock CodeStatus;
        private TextBlock VaultLockGlyph;
        private TextBlock VaultLockLabel;
        private StackPanel CodeOldPanel;
        private StackPanel CodeConfirmPanel;
        private PasswordBox CodeOld;
        private PasswordBox CodeInput;
        private PasswordBox CodeConfirm;
        private Button BtnCodeCancel;
        private Button BtnCodeOk;
        private Button BtnChangeCode;
        private Button BtnLockNow;
        private Button BtnVaultLock;
        private CheckBox AccessGraceSwitch;
        private ComboBox LockDelayCombo;
        /// <summary>
        /// Set by ShowCodeDialog and read by SubmitCode, which clears codeDone before running it.
        /// </summary>
        private CodeMode codeMode;
        private Action codeDone;
        private readonly AppShell shell;
        /// <summary>
        /// The loaded Window; this class wraps it rather than deriving from Window, and BindFields
        /// skips this field by name.
        /// </summary>
        private readonly Window W;
        private RadioButton NavVaults;
        private RadioButton NavPurge;
        private RadioButton NavRules;
        private RadioButton NavJournal;
        private RadioButton NavSettings;
        private RadioButton NavAbout;
        private Border Banner;
        private Border ToastBox;
        private TextBlock BannerText;
        private TextBlock ToastText;
        private TextBlock StatusText;
        private TextBlock StatusDetail;
        private Ellipse StatusDot;
        private Ellipse StatusHalo;
        private Grid PageVaults;
        private Grid PagePurge;
        private Grid PageJournal;
        private Grid Overlay;
        private ScrollViewer PageSettings;
        private ScrollViewer PageAbout;
        private Border DlgConfirm;
        private Border DlgProgress;
        private Border DlgResult;
        private Border DlgMessage;
        private Border DlgPrompt;
        private Border DlgOnboarding;
        private Border DlgRecovery;
        private Border DlgRestore;
        private Border MsgIconBg;
        private TextBlock MsgIcon;
        private TextBlock MsgTitle;
        private TextBlock MsgBody;
        private TextBlock PromptTitle;
        private TextBlock PromptHint;
        private Button BtnMsgOk;
        private Button BtnMsgCancel;
        private Button BtnPromptOk;
        private Button BtnPromptCancel;
        private TextBox PromptInput;
        /// <summary>
        /// Null when no dialog shows; drag and drop and OnKey check it.
        /// </summary>
        private Border currentDialog;
        private Action dialogCancel;
        /// <summary>
        /// Set by ShowMessage; ToggleRootVault chains an extra action onto it.
        /// </summary>
        private Action msgOk;
        private Action msgCancel;
        private Action<string> promptOk;
        private DispatcherTimer toastTimer;
        private ListView JournalList;
        private StackPanel JournalEmpty;
        private Border IntegrityBox;
        private TextBlock IntegrityIcon;
        private TextBlock IntegrityText;
        private TextBlock ProofResult;
        private TextBox ProofBox;
        private Button BtnProof;
        private Button BtnExportCert;
        private Button BtnRefreshJournal;
        private TextBox RootBox;
        private TextBox IncludeBox;
        private TextBox ExcludeBox;
        private TextBox AgeBox;
        private TextBox MinSizeBox;
        private TextBox PurposeBox;
        private TextBox PlanFilter;
        private TextBox ConfirmInput;
        private TextBox ResultErrors;
        private TextBlock RootError;
        private TextBlock ScopeHint;
        private TextBlock ScanText;
        private TextBlock StatCount;
        private TextBlock StatSize;
        private TextBlock StatSkipped;
        private TextBlock PlanNotice;
        private TextBlock EraseLabel;
        private TextBlock AdvancedChevron;
        private TextBlock ConfirmTitle;
        private TextBlock ConfirmBody;
        private TextBlock ConfirmWarn;
        private TextBlock ExecTitle;
        private TextBlock ExecText;
        private TextBlock ExecFile;
        private TextBlock ResultTitle;
        private TextBlock ResultBody;
        private TextBlock ResultIcon;
        private CheckBox VaultToggle;
        private CheckBox RecursiveCheck;
        private CheckBox HiddenCheck;
        private CheckBox ReadOnlyCheck;
        private CheckBox EmptyDirsCheck;
        private CheckBox SelectAll;
        private RadioButton ScopeFiles;
        private RadioButton ScopeFolders;
        private RadioButton MethodSecure;
        private RadioButton MethodPermanent;
        private RadioButton MethodRecycle;
        private ComboBox RuleCombo;
        private ComboBox AgeUnitCombo;
        private ComboBox DateBasisCombo;
        private Button BtnBrowse;
        private Button BtnAdvanced;
        private Button BtnAnalyze;
        private Button BtnCancelScan;
        private Button BtnErase;
        private Button BtnSaveRule;
        private Button BtnDeleteRule;
        private Button BtnConfirmOk;
        private Button BtnConfirmCancel;
        private Button BtnExecStop;
        private Button BtnResultCert;
        private Button BtnResultClose;
        private StackPanel PreviewEmpty;
        private StackPanel PreviewScanning;
        private StackPanel AdvancedPanel;
        private StackPanel ConfirmTypePanel;
        private StackPanel StatSkippedPanel;
        private Grid PreviewReady;
        private Border ConfirmWarnBox;
        private Border ResultIconBg;
        private ListView PlanList;
        private ProgressBar ExecBar;
        /// <summary>
        /// Null whenever no reviewed plan is current; Invalidate, ApplyRule and ExecutePlan clear
        /// it.
        /// </summary>
        private Plan plan;
        /// <summary>
        /// The method captured by ConfirmPlan and used by ExecutePlan.
        /// </summary>
        private EraseMethod pendingMethod;
        private CancellationTokenSource scanCts;
        private CancellationTokenSource execCts;
        private JournalEntry lastEntry;
        /// <summary>
        /// True while ApplyRule or RefreshRules fill controls, muting their change handlers.
        /// </summary>
        private bool loadingRule;
        private Grid PageRules;
        private ListView RulesList;
        private StackPanel RulesEmpty;
        private Button BtnNewRule;
        private Border DlgSchedule;
        private StackPanel SchedulePanel;
        private StackPanel SchOptions;
        private StackPanel SchDayPanel;
        private TextBlock ScheduleText;
        private TextBlock ScheduleLast;
        private TextBlock SchTitle;
        private TextBlock SchDayLabel;
        private TextBlock SchNext;
        private TextBlock SchError;
        private TextBlock ScheduledList;
        private CheckBox SchEnabled;
        private RadioButton SchDaily;
        private RadioButton SchWeekly;
        private RadioButton SchMonthly;
        private ComboBox SchDay;
        private ComboBox SchTime;
        private TextBox SchMax;
        private Button BtnSchedule;
        private Button BtnSchCancel;
        private Button BtnSchSave;
        private Button BtnSchRun;
        /// <summary>
        /// The stored rule whose schedule dialog is open; edits go to clones until saved.
        /// </summary>
        private PurgeRule scheduleRule;
        private CheckBox StartupSwitch;
        private CheckBox ObConfirm;
        private CheckBox RcConfirm;
        private Button BtnNewRecovery;
        private Button BtnRestoreKey;
        private Button BtnCopyHash;
        private TextBlock SecurityInfo;
        private TextBlock AboutText;
        private TextBlock AboutVersion;
        private TextBlock AboutBuild;
        private TextBlock AboutWhatsNew;
        private TextBlock AboutHash;
        private TextBlock RecoveryWarn;
        private Border RecoveryWarnBox;
        private StackPanel Ob1;
        private StackPanel Ob2;
        private StackPanel Ob3;
        private Border ObLogo;
        private Polyline ObLogoLine;
        private TextBox ObVaultPath;
        private TextBox RsFile;
        private TextBox RsCode;
        private TextBlock ObVaultError;
        private TextBlock ObCode;
        private TextBlock ObSaveLabel;
        private TextBlock RcCode;
        private TextBlock RcSaveLabel;
        private TextBlock RsError;
        private TextBlock RsIntro;
        private Button BtnObBrowse;
        private Button BtnObCopy;
        private Button BtnObSave;
        private Button BtnObBack;
        private Button BtnObNext;
        private Button BtnRcCopy;
        private Button BtnRcSave;
        private Button BtnRcClose;
        private Button BtnRsBrowse;
        private Button BtnRsOk;
        private Button BtnRsCancel;
        private Ellipse ObDot1;
        private Ellipse ObDot2;
        private Ellipse ObDot3;
        /// <summary>
        /// Wizard step, 1 to 3.
        /// </summary>
        private int obStep;
        /// <summary>
        /// Shared by the wizard and the recovery dialog; set back to null when either finishes.
        /// </summary>
        private string recoveryCode;
        private bool recoverySaved;
        private string pendingVaultPath;
        private ListBox VaultList;
        private TextBlock DocsTitle;
        private TextBlock DocsCaption;
        private TextBlock DropTitle;
        private TextBox DocSearch;
        private Button BtnAddVault;
        private Button BtnImport;
        private Button BtnOpenDoc;
        private ListView DocList;
        private Grid DropHint;
        private System.Windows.Shapes.Rectangle DropFrame;
        private Border SessionsBar;
        private ItemsControl SessionList;
        private DispatcherTimer docsDebounce;
        /// <summary>
        /// Incremented by each LoadDocs call; only the call holding the latest value applies its
        /// result.
        /// </summary>
        private int docsVersion;

        /// <summary>
        /// Name the form saves under; empty for a new purge.
        /// </summary>
        private string currentRuleName = "";
        /// <summary>
        /// Unfiltered documents of the selected vault; FilterDocs derives the shown list from it.
        /// </summary>
        private List<VaultDoc> allDocs = new List<VaultDoc>();

        /// <summary>
        /// 180 ms, shared by fades, the overlay and the wizard dots.
        /// </summary>
        private static readonly Duration Fast = new Duration(TimeSpan.FromMilliseconds(180));
        private static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };

        public MainWindow(AppShell shell)
        {
            this.shell = shell;
            // Loaded first, since every later step reads controls from it.
            W = Xaml.Load<Window>("MainWindow.xaml");
            // Must run before any handler is attached, because all controls are still null until
            // bound.
            BindFields();
            // Font or icon loading failures are ignored and the defaults kept.
            try { W.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./fonts/#Montserrat"); }
            catch (Exception) { }
            try
            {
                using (System.Drawing.Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Integrity.ExePath))
                    W.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Exception) { }

            // Closing is passed to the shell along with the event arguments.
            W.Closing += (s, e) => shell.OnWindowClosing(e);
            W.PreviewKeyDown += OnKey;
            NavVaults.Checked += (s, e) => ShowPage(PageVaults);
            NavPurge.Checked += (s, e) => ShowPage(PagePurge);
            // Rules, journal and settings pages refresh their content each time they are shown.
            NavRules.Checked += (s, e) => { ShowPage(PageRules); RefreshRulesList(); };
            NavJournal.Checked += (s, e) => { ShowPage(PageJournal); RefreshJournal(); };
            NavSettings.Checked += (s, e) => { ShowPage(PageSettings); UpdateSecurityInfo(); UpdateScheduledList(); };
            NavAbout.Checked += (s, e) => ShowPage(PageAbout);
            BtnMsgOk.Click += (s, e) =>
            {
                // The callback is read and the dialog closed before calling it, so a dialog the
                // callback opens stays visible.
                Action ok = msgOk;
                CloseDialog();
                if (ok != null) ok();
            };
            BtnMsgCancel.Click += (s, e) =>
            {
                Action cancel = msgCancel;
                CloseDialog();
                if (cancel != null) cancel();
            };
            BtnPromptOk.Click += (s, e) => SubmitPrompt();
            BtnPromptCancel.Click += (s, e) => CloseDialog();
            // 3.6 seconds; Toast restarts it, so each new message gets the full time.
            toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.6) };
            toastTimer.Tick += (s, e) =>
            {
                toastTimer.Stop();
                Fade(ToastBox, 0, () => ToastBox.Visibility = System.Windows.Visibility.Collapsed);
            };

            InitVaults();
            InitPurge();
            InitSchedule();
            InitRules();
            InitCode();
            InitJournal();
            InitSettings();

            // A startup warning from the shell is shown in the banner until a take-over or restore
            // hides it.
            if (shell.StartupWarning != null)
            {
                BannerText.Text = shell.StartupWarning;
                Banner.Visibility = System.Windows.Visibility.Visible;
            }
            StartHalo();
            UpdateStatus();
            UpdateLockUi();
            UpdateSessions();
            // Flexible column index per list: name for documents, path for the plan, and the third
            // column for the journal.
            FitColumn(DocList, 0);
            FitColumn(PlanList, 1);
            FitColumn(JournalList, 2);
            W.Loaded += (s, e) =>
            {
                // Runs once the window is shown: the wizard first, otherwise a take-over prompt
                // when no key is active but an older form exists.
                if (!shell.Settings.Onboarded) { StartOnboarding(); return; }
                if (!shell.HasVault && (VaultKey.LegacyExists || VaultKey.NeedsCodeMigration))
                    TakeOverOrExplain(null);
            };
        }

        /// <summary>La colonne flexible occupe la largeur laissée par les autres.</summary>
        private static void FitColumn(ListView list, int flexIndex)
        {
            // Example: list 900 wide, other columns 200 and 150, gives 900 − 350 − 30 = 520; the
            // result never goes below 160.
            list.SizeChanged += (s, e) =>
            {
                GridView view = list.View as GridView;
                if (view == null || flexIndex >= view.Columns.Count) return;
                double others = 0;
                for (int i = 0; i < view.Columns.Count; i++)
                    if (i != flexIndex) others += view.Columns[i].ActualWidth;
                view.Columns[flexIndex].Width = Math.Max(160, list.ActualWidth - others - 30);
            };
        }

        private void BindFields()
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                // Only fields typed as DependencyObject with an upper-case first letter; W and
                // lower-case state fields such as shell or plan are skipped.
                if (!typeof(DependencyObject).IsAssignableFrom(field.FieldType) || field.Name == "W" || !char.IsUpper(field.Name[0]))
                    continue;
                object element = W.FindName(field.Name);
                // A missing element throws here, so the window fails at construction rather than
                // later on a null control.
                if (element == null) throw new InvalidOperationException("Élément d'interface manquant : " + field.Name);
                field.SetValue(this, element);
            }
        }

        public bool IsVisible
        {
            get { return W.IsVisible; }
        }

        public void Hide()
        {
            W.Hide();
        }

        public void Close()
        {
            W.Close();
        }

        public void ShowAndActivate()
        {
            W.Show();
            if (W.WindowState == WindowState.Minimized) W.WindowState = WindowState.Normal;
            W.Activate();
            // Toggling Topmost brings the window above others without leaving it always on top.
            W.Topmost = true;
            W.Topmost = false;
        }

        private void ShowPage(FrameworkElement page)
        {
            // Exactly one of the six pages is visible afterwards.
            foreach (FrameworkElement p in new FrameworkElement[] { PageVaults, PagePurge, PageRules, PageJournal, PageSettings, PageAbout })
                p.Visibility = p == page ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            TranslateTransform tr = new TranslateTransform(0, 10);
            page.RenderTransform = tr;
            tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, new Duration(TimeSpan.FromMilliseconds(260))) { EasingFunction = EaseOut });
            page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(220))));
        }

        private void StartHalo()
        {
            // The cast expects a ScaleTransform on the halo in the XAML; both animations repeat
            // forever.
            ScaleTransform scale = (ScaleTransform)StatusHalo.RenderTransform;
            DoubleAnimation grow = new DoubleAnimation(1, 2.4, new Duration(TimeSpan.FromSeconds(1.8)))
            { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = EaseOut };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            StatusHalo.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.45, 0, new Duration(TimeSpan.FromSeconds(1.8))) { RepeatBehavior = RepeatBehavior.Forever });
        }

        public void UpdateStatus()
        {
            string color;
            // Three cases: no key, key without vaults, and vaults present, where any offline vault
            // gives the warning color.
            if (!shell.HasVault)
            {
                color = "#FBBF24";
                StatusText.Text = "Coffres inactifs";
                StatusDetail.Text = VaultKey.LegacyExists || VaultKey.NeedsCodeMigration
                    ? "Reprenez vos coffres : Windows en validera l'accès."
                    : (VaultKey.Exists ? "Clé illisible : restaurez-la dans Réglages." : "Terminez la configuration.");
            }
            else if (shell.VaultStatuses.Count == 0)
            {
                color = "#FBBF24";
                StatusText.Text = "Aucun coffre";
                StatusDetail.Text = "Ajoutez un coffre pour chiffrer vos documents.";
            }
            else
            {
                int encrypted = shell.VaultStatuses.Sum(v => v.Encrypted);
                int pending = shell.VaultStatuses.Sum(v => v.Pending);
                bool offline = shell.VaultStatuses.Any(v => !v.Online);
                color = offline ? "#FBBF24" : "#34D399";
                StatusText.Text = offline ? "Coffre hors ligne" : (shell.IsUnlocked ? "Accès autorisé" : "Protection active");
                StatusDetail.Text = shell.VaultStatuses.Count + " coffre(s) · " + Fmt.Count(encrypted) + " document(s) chiffré(s)"
                    + (pending > 0 ? " · " + Fmt.Count(pending) + " en cours" : "");
            }
            SolidColorBrush brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color);
            StatusDot.Fill = brush;
            StatusHalo.Fill = brush;
            // Keeps a vault selected after the status change.
            UpdateVaultHeader();
        }

        // ------------------------------------------------------------ dialogues

        private void ShowDialog(Border dlg, Action onCancel)
        {
            // Only one of the ten dialogs is visible at a time.
            foreach (Border other in new[] { DlgConfirm, DlgProgress, DlgResult, DlgMessage, DlgPrompt, DlgOnboarding, DlgRecovery, DlgRestore, DlgSchedule, DlgCode })
                if (other != dlg) other.Visibility = System.Windows.Visibility.Collapsed;
            dlg.Visibility = System.Windows.Visibility.Visible;
            currentDialog = dlg;
            // A null onCancel means Escape does nothing for this dialog.
            dialogCancel = onCancel;
            // The overlay fades in only when it was hidden, so switching from one dialog to
            // another does not flash.
            if (Overlay.Visibility != System.Windows.Visibility.Visible)
            {
                Overlay.Visibility = System.Windows.Visibility.Visible;
                Overlay.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, Fast));
            }
            TranslateTransform tr = new TranslateTransform(0, 16);
            dlg.RenderTransform = tr;
            tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(16, 0, new Duration(TimeSpan.FromMilliseconds(300))) { EasingFunction = EaseOut });
            dlg.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(220))));
        }

        private void CloseDialog()
        {
            // Resetting currentDialog and dialogCancel turns off OnKey and lets drag and drop work
            // again.
            Overlay.Visibility = System.Windows.Visibility.Collapsed;
            if (currentDialog != null) currentDialog.Visibility = System.Windows.Visibility.Collapsed;
            currentDialog = null;
            dialogCancel = null;
        }

        public void ShowMessage(string title, string body, MsgKind kind, Action onOk = null, string okText = null, string cancelText = null, Action onCancel = null)
        {
            MsgTitle.Text = title;
            MsgBody.Text = body;
            string glyph, foreground, background;
            switch (kind)
            {
                case MsgKind.Success: glyph = "\uE73E"; foreground = "#059669"; background = "#ECFDF5"; break;
                case MsgKind.Warning: glyph = "\uE7BA"; foreground = "#B45309"; background = "#FFFBEB"; break;
                case MsgKind.Error: glyph = "\uE783"; foreground = "#DC2626"; background = "#FEF2F2"; break;
                // Any other kind, including Info, uses the default icon and colors.
                default: glyph = "\uE946"; foreground = "#7C3AED"; background = "#F5F3FF"; break;
            }
            BrushConverter bc = new BrushConverter();
            MsgIcon.Text = glyph;
            MsgIcon.Foreground = (Brush)bc.ConvertFromString(foreground);
            MsgIconBg.Background = (Brush)bc.ConvertFromString(background);
            // Without okText, the button reads "Continuer" when a cancel button exists and
            // "Compris" otherwise.
            BtnMsgOk.Content = okText ?? (cancelText != null ? "Continuer" : "Compris");
            BtnMsgCancel.Content = cancelText ?? "Annuler";
            BtnMsgCancel.Visibility = cancelText != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The danger style is used only for an error that can be cancelled.
            BtnMsgOk.Style = (Style)W.FindResource(kind == MsgKind.Error && cancelText != null ? "BtnDanger" : "BtnPrimary");
            msgOk = onOk;
            msgCancel = onCancel;
            ShowDialog(DlgMessage, () =>
            {
                // Échap vaut « Annuler » s'il existe, sinon « OK ».
                Action then = cancelText != null ? onCancel : onOk;
                CloseDialog();
                if (then != null) then();
            });
            BtnMsgOk.Focus();
        }

        private void Ask(string title, string body, string okText, Action onOk, MsgKind kind = MsgKind.Warning, Action onCancel = null)
        {
            // Always offers "Annuler"; the default kind is Warning.
            ShowMessage(title, body, kind, onOk, okText, "Annuler", onCancel);
        }

        private void ShowPrompt(string title, string hint, string initial, string okText, Action<string> onOk)
        {
            PromptTitle.Text = title;
            PromptHint.Text = hint;
            PromptInput.Text = initial ?? "";
            BtnPromptOk.Content = okText;
            promptOk = onOk;
            // Escape runs CloseDialog, so promptOk is not called.
            ShowDialog(DlgPrompt, CloseDialog);
            PromptInput.Focus();
            // Selecting the initial text lets typing replace it.
            PromptInput.SelectAll();
        }

        private void SubmitPrompt()
        {
            Action<string> ok = promptOk;
            string value = PromptInput.Text.Trim();
            // The trimmed value is read and the dialog closed before the callback runs.
            CloseDialog();
            if (ok != null) ok(value);
        }

        /// <summary>
        /// Hooked on PreviewKeyDown, so it runs before the focused control sees the key.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (currentDialog == null) return;
            if (e.Key == Key.Escape && dialogCancel != null)
            {
                e.Handled = true;
                dialogCancel();
                return;
            }
            // Return submits a prompt; in the code dialog Return is left to the code field's own
            // handler.
            if (e.Key == Key.Return && currentDialog == DlgPrompt)
            {
                e.Handled = true;
                SubmitPrompt();
                return;
            }
            // Return executes only when the confirm button is enabled, so the typed word is still
            // required.
            if (e.Key == Key.Return && currentDialog == DlgConfirm && BtnConfirmOk.IsEnabled)
            {
                e.Handled = true;
                ExecutePlan();
            }
        }

        public void Toast(string message)
        {
            ToastText.Text = message;
            // The slide-in plays only when the toast was hidden; a toast already showing just
            // changes its text.
            if (ToastBox.Visibility != System.Windows.Visibility.Visible)
            {
                ToastBox.Visibility = System.Windows.Visibility.Visible;
                TranslateTransform tr = new TranslateTransform(0, 12);
                ToastBox.RenderTransform = tr;
                tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, new Duration(TimeSpan.FromMilliseconds(280))) { EasingFunction = EaseOut });
            }
            Fade(ToastBox, 1, null);
            // Restarting the timer gives each message the full display time.
            toastTimer.Stop();
            toastTimer.Start();
        }

        private static void Fade(UIElement el, double to, Action done)
        {
            DoubleAnimation animation = new DoubleAnimation(to, Fast);
            // The callback runs only when the animation completes.
            if (done != null) animation.Completed += (s, e) => done();
            el.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>
        /// Copie un secret hors de l'historique et de la synchronisation du presse-papiers,
        /// puis l'en retire au bout de 60 secondes.
        /// </summary>
        private void CopySecret(string secret)
        {
            DataObject data = new DataObject();
            data.SetText(secret);
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
            data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
            // The second argument keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(data, true);
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                try
                {
                    // Cleared only if the clipboard still holds this same text, so anything copied
                    // since is kept; clipboard errors are ignored.
                    if (Clipboard.ContainsText() && Clipboard.GetText() == secret) Clipboard.Clear();
                }
                catch (Exception) { }
            };
            timer.Start();
            Toast("Code copié : il sera retiré du presse-papiers dans 60 secondes");
        }

        private static T FindParent<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && !(d is T)) d = VisualTreeHelper.GetParent(d);
            return d as T;
        }

        // ------------------------------------------------------------ journal

        private void InitJournal()
        {
            BtnRefreshJournal.Click += (s, e) => RefreshJournal();
            BtnExportCert.Click += (s, e) =>
            {
                JournalEntry entry = JournalList.SelectedItem as JournalEntry;
                if (entry == null) { Toast("Sélectionnez une opération dans la liste"); return; }
                // Certificates exist only for purge entries.
                if (entry.Kind != "purge") { Toast("Cette entrée n'est pas une purge"); return; }
                ExportCertificate(entry);
            };
            JournalList.MouseDoubleClick += (s, e) =>
            {
                JournalEntry entry = JournalList.SelectedItem as JournalEntry;
                if (entry != null && entry.Kind == "purge" && FindParent<ListViewItem>(e.OriginalSource as DependencyObject) != null)
                    ExportCertificate(entry);
            };
            BtnProof.Click += (s, e) => CheckProof();
            ProofBox.KeyDown += (s, e) => { if (e.Key == Key.Return) CheckProof(); };
        }

        private async void RefreshJournal()
        {
            if (shell.Journal == null)
            {
                SetIntegrity(false, "Journal indisponible.");
                return;
            }
            // The journal reference is copied so the worker reads the same instance.
            Journal journal = shell.Journal;
            Tuple<List<JournalEntry>, JournalCheck> result = await Task.Run(() =>
            {
                JournalCheck check;
                List<JournalEntry> entries = journal.Read(out check);
                return Tuple.Create(entries, check);
            });
            JournalList.ItemsSource = result.Item1;
            JournalEmpty.Visibility = result.Item1.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The list and the integrity banner come from the same read.
            SetIntegrity(result.Item2.Ok, result.Item2.Message);
        }

        private void SetIntegrity(bool ok, string message)
        {
            BrushConverter bc = new BrushConverter();
            IntegrityBox.Background = (Brush)bc.ConvertFromString(ok ? "#ECFDF5" : "#FEF2F2");
            Brush foreground = (Brush)bc.ConvertFromString(ok ? "#059669" : "#DC2626");
            IntegrityIcon.Foreground = foreground;
            IntegrityText.Foreground = foreground;
            IntegrityIcon.Text = ok ? "\uEA18" : "\uE7BA";
            IntegrityText.Text = message;
        }

        /// <summary>Recherche dans le journal la preuve d'effacement d'un chemin complet.</summary>
        private async void CheckProof()
        {
            string text = ProofBox.Text.Trim().Trim('"');
            // Accepts a drive path such as D:\RH\file.pdf or a UNC path starting with two
            // backslashes; relative paths such as RH\file.pdf are refused.
            bool absolute = text.Length >= 3
                && (char.IsLetter(text[0]) && text[1] == ':' && text[2] == '\\' || text.StartsWith("\\\\", StringComparison.Ordinal));
            if (!absolute || text.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
            {
                ProofResult.Foreground = (Brush)W.FindResource("Warning");
                ProofResult.Text = "Saisissez un chemin complet, par exemple D:\\RH\\CV_Martin.pdf.";
                return;
            }
            // Returns without a message when the journal is unavailable.
            if (shell.Journal == null) return;
            Journal journal = shell.Journal;
            List<JournalEntry> found;
            try { found = await Task.Run(() => journal.FindProof(text)); }
            catch (Exception error) { ProofResult.Text = error.Message; return; }
            if (found.Count == 0)
            {
                ProofResult.Foreground = (Brush)W.FindResource("Muted");
                ProofResult.Text = "Aucune preuve d'effacement pour ce chemin. Vérifiez l'orthographe exacte : le chemin complet, tel qu'il existait avant l'effacement.";
                return;
            }
            // The first match returned by FindProof is the one reported.
            JournalEntry entry = found[0];
            ProofResult.Foreground = (Brush)W.FindResource(entry.Valid ? "Success" : "Danger");
            ProofResult.Text = "Effacé le " + entry.DateText + " par " + entry.User + " — " + entry.Method + " (opération " + entry.Id + ")."
                + (entry.Valid ? " Preuve intègre : exportez le certificat depuis la liste ci-dessus." : " Attention : cette entrée du journal n'est pas intègre.");
            // Selects the matching row when the list is loaded; a null ItemsSource gives an empty
            // sequence.
            JournalList.SelectedItem = ((IEnumerable<JournalEntry>)JournalList.ItemsSource ?? new JournalEntry[0])
                .FirstOrDefault(x => x.Id == entry.Id);
        }
    }

}
