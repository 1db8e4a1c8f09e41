/*
 * Drives WinTasks, which manages scheduled tasks by running schtasks.exe. The stubs folder is put
 * first on PATH and given its own task store through SCHTASKS_DIR; it keeps each task as a file
 * that begins with the task name. The tests register, rename, query and remove a task. They also
 * move a task left under a former folder name, with its old executable, to the current folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Xunit;

namespace NormeFen.Tests
{
    /// <summary>Par le remplaçant de schtasks.exe (stubs/), qui garde ses tâches dans un dossier temporaire.</summary>
    public class WinTasksTests : IDisposable
    {
        readonly TempDir store = new TempDir();

        public WinTasksTests()
        {
            // The stubs folder sits four levels above the test binaries. xUnit builds a new
            // instance for each test, so the prefix check keeps PATH from growing on every test.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(stubs, StringComparison.Ordinal))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            // Each test gets its own task store, which Dispose deletes.
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", store.Path);
        }

        public void Dispose() { store.Dispose(); }

        static PurgeRule Scheduled(string name)
        {
            PurgeRule rule = PurgeRule.CreateDefault();
            rule.Name = name;
            rule.Id = PurgeRule.NewId();
            rule.ScheduleEnabled = true;
            return rule;
        }

        [Fact]
        public void Register_Rename_Remove_WithCharactersOutsideTheConsoleCodePage()
        {
            PurgeRule rule = Scheduled("CV candidats: > 2 ans");
            WinTasks.Register(rule, "/opt/Oblivio.exe");
            Assert.True(WinTasks.HasTaskFor(rule.Id));
            Assert.False(WinTasks.HasTaskFor(PurgeRule.NewId()));

            // ’ et – sortent de la page de code OEM : le nom relu par Query doit rester celui de la tâche.
            rule.Name = "CV refusés – l’an dernier";
            rule.Frequency = Frequency.Monthly;
            WinTasks.Register(rule, "/opt/Oblivio.exe");
            // Registering again under a new name leaves a single task file, so the task under the
            // old name does not stay behind.
            Assert.Single(Directory.GetFiles(store.Path));
            // In the stored name, é is kept while the dash and the curly apostrophe become
            // underscores.
            Assert.Contains("\\Oblivio\\CV refusés _ l_an dernier", File.ReadAllText(Directory.GetFiles(store.Path)[0]));

            WinTasks.RemoveById(rule.Id);
            Assert.False(WinTasks.HasTaskFor(rule.Id));
            // Removing an id that has no task must not throw.
            WinTasks.RemoveById(rule.Id);
        }

        [Fact]
        public void MigrateLegacyTasks_MovesFormerNameTask()
        {
            PurgeRule rule = Scheduled("Exports");
            PurgeRule onDemand = Scheduled("Brouillons");
            onDemand.ScheduleEnabled = false;
            // La tâche laissée par l'ancien nom du programme.
            using (Process old = Process.Start(new ProcessStartInfo("schtasks.exe", "/Create /TN \"\\DALMEVIK Purge\\Exports\" /TR \"\\\"/opt/ancien/Purge.exe\\\" --run-rule "
                + rule.Id + "\" /SC DAILY /ST 08:00") { UseShellExecute = false, RedirectStandardOutput = true }))
                old.WaitForExit();

            // Only the scheduled rule has a task under the former name, so exactly 1 is moved; the
            // on-demand rule gets none.
            Assert.Equal(1, WinTasks.MigrateLegacyTasks(new List<PurgeRule> { rule, onDemand }, "/opt/Oblivio.exe"));

            string[] tasks = Directory.GetFiles(store.Path);
            Assert.Single(tasks);
            // The old task is gone. The new one is named under the current folder and runs the new
            // executable with --run-rule and the rule id.
            Assert.StartsWith("\\Oblivio\\Exports\n\"/opt/Oblivio.exe\" --run-rule " + rule.Id, File.ReadAllText(tasks[0]));
            Assert.True(WinTasks.HasTaskFor(rule.Id));
        }
    }
}
