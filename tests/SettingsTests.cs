/*
 * Round-trips AppSettings through SettingsStore, which keeps them in reglages.json under
 * PathGuard.AppDataDir and writes the start-up entry under the current user's Run registry key.
 * Every test here uses that one real settings file, so each test overwrites what the previous one
 * left. The tests cover saving and reloading rules and vaults, stamping a rule after a run,
 * falling back on an unreadable file, normalizing the lock delay, and turning start-up on and off.
 */
using System.IO;
using Xunit;

namespace NormeFen.Tests
{
    // Une seule classe : ces tests partagent le fichier de réglages du dossier de l'application.
    public class SettingsTests
    {
        static string SettingsFile { get { return Path.Combine(PathGuard.AppDataDir, "reglages.json"); } }

        [Fact]
        public void RulesAndVaults_SavedAndLoadedBack_RecordRunStampsTheRule()
        {
            AppSettings settings = new AppSettings();
            PurgeRule a = PurgeRule.CreateDefault(), b = PurgeRule.CreateDefault();
            a.Name = "CV"; a.Id = PurgeRule.NewId(); a.Method = EraseMethod.RecycleBin;
            b.Name = "Exports"; b.Id = PurgeRule.NewId();
            settings.Rules.Add(a);
            settings.Rules.Add(b);
            settings.Vaults.Add(Path.Combine(Path.GetTempPath(), "Coffre"));
            SettingsStore.Save(settings);

            // RecordRun gets only the rule id, so it works on the saved file. The later Load shows
            // rule b stamped and rule a left without a run time.
            SettingsStore.RecordRun(b.Id, new string('x', 500));

            string warning;
            AppSettings loaded = SettingsStore.Load(out warning);
            Assert.Null(warning);
            Assert.Equal(new[] { "CV", "Exports" }, loaded.Rules.ConvertAll(r => r.Name));
            Assert.Equal(EraseMethod.RecycleBin, loaded.Rules[0].Method);
            Assert.Equal(settings.Vaults, loaded.Vaults);
            Assert.Null(loaded.Rules[0].LastRunUtc);
            // The 500-character summary comes back cut to 300 characters.
            Assert.Equal(300, loaded.Rules[1].LastRunSummary.Length);
            Assert.NotEqual("", loaded.Rules[1].LastRunText);
        }

        [Fact]
        public void UnreadableFile_GivesDefaultsAndWarning()
        {
            // Invalid JSON makes Load return defaults with a warning instead of throwing: no
            // rules, no vaults and a 15-minute lock.
            File.WriteAllText(SettingsFile, "{ pas du json");
            string warning;
            AppSettings loaded = SettingsStore.Load(out warning);
            Assert.NotNull(warning);
            Assert.Empty(loaded.Rules);
            Assert.Empty(loaded.Vaults);
            Assert.Equal(15, loaded.LockAfterMinutes);
        }

        [Fact]
        public void NormalizeLockMinutes_AlwaysGivesAChoice()
        {
            // Zero and negative values give the 15-minute default. Other values, such as 17 or 2,
            // only have to land on some entry of LockChoices; the test does not fix which one.
            Assert.Equal(15, SettingsStore.NormalizeLockMinutes(0));
            Assert.Equal(15, SettingsStore.NormalizeLockMinutes(-3));
            Assert.Contains(SettingsStore.NormalizeLockMinutes(17), SettingsStore.LockChoices);
            Assert.Contains(SettingsStore.NormalizeLockMinutes(2), SettingsStore.LockChoices);
        }

        [Fact]
        public void StartWithWindows_OnOff_AndFixedAfterAMove()
        {
            SettingsStore.SetStartWithWindows(true, "/ancien/Oblivio.exe");
            Assert.True(SettingsStore.StartsWithWindows);
            // The existing Run value is rewritten to the new executable, quoted and followed by
            // --agent.
            SettingsStore.FixStartupPath("/nouveau/Oblivio.exe");
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"/nouveau/Oblivio.exe\" --agent", key.GetValue("Oblivio"));
            // Turning start-up off at the end leaves StartsWithWindows false, so the test removes
            // the entry it created.
            SettingsStore.SetStartWithWindows(false, "/nouveau/Oblivio.exe");
            Assert.False(SettingsStore.StartsWithWindows);
        }
    }
}
