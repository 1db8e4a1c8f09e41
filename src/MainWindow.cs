/*
 * Wires the access dialog and access settings: the code dialog buttons and Return go to
 * SubmitCode, the lock buttons to LockVaultFromUi, RequestAccess or TakeOverOrExplain depending on
 * state, and the relock delay and ask-every-open choices are saved and applied at once.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace NormeFen
{
    public sealed partial class MainWindow
    {
        // ------------------------------------------------------------ vue

        private void InitCode()
        {
            BtnCodeCancel.Click += (s, e) => CloseDialog();
            BtnCodeOk.Click += (s, e) => SubmitCode();
            CodeInput.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    SubmitCode();
                }
            };

            BtnLockNow.Click += (s, e) => LockVaultFromUi();
            // force is false, so nothing is shown when already unlocked.
            BtnChangeCode.Click += (s, e) => RequestAccess(null, false);

            foreach (int choice in SettingsStore.LockChoices)
                LockDelayCombo.Items.Add(new ComboBoxItem { Content = choice + " minutes", Tag = choice });
            // The saved value is normalized and selected before the handler is attached, so
            // startup neither saves nor toasts.
            SelectLockDelay(SettingsStore.NormalizeLockMinutes(shell.Settings.LockAfterMinutes));
            LockDelayCombo.SelectionChanged += (s, e) =>
            {
                ComboBoxItem item = LockDelayCombo.SelectedItem as ComboBoxItem;
                if (item == null) return;
                int minutes = (int)item.Tag;
                // Choosing the delay already in effect does nothing.
                if (minutes == (int)AppShell.LockAfter.TotalMinutes) return;
                shell.Settings.LockAfterMinutes = minutes;
                shell.SaveSettings();
                // The shared delay changes at once, then the vault activity is touched and the
                // lock text refreshed.
                AppShell.LockAfter = TimeSpan.FromMinutes(minutes);
                shell.TouchVault();
                UpdateLockUi();
                Toast("Reverrouillage automatique après " + minutes + " minutes sans document ouvert");
            };
            // Set before the Click handler; Click fires only for user clicks.
            AccessGraceSwitch.IsChecked = shell.Settings.AskEveryOpen;
            AccessGraceSwitch.Click += (s, e) =>
            {
                shell.Settings.AskEveryOpen = AccessGraceSwitch.IsChecked == true;
                shell.SaveSettings();
                UpdateLockUi();
                Toast(shell.Settings.AskEveryOpen
                    ? "Windows demandera votre identité à chaque ouverture"
                    : "Une vérification couvrira les ouvertures suivantes pendant "
                      + (int)AppShell.LockAfter.TotalMinutes + " minutes");
            };

            BtnVaultLock.Click += (s, e) =>
            {
                // One button, three actions: take over without a key, lock when unlocked,
                // otherwise ask for access.
                if (!shell.HasVault) TakeOverOrExplain(null);
                else if (shell.IsUnlocked) LockVaultFromUi();
                else RequestAccess(null, false);
            };

        }

        private void SelectLockDelay(int minutes)
        {
            foreach (ComboBoxItem item in LockDelayCombo.Items)
            {
                // With no matching item the combo keeps no selection.
                if ((int)item.Tag == minutes)
                {
                    LockDelayCombo.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
