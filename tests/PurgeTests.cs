/*
 * Runs the purge pipeline end to end on dated files in temporary folders. Scanner.Scan turns a
 * PurgeRule into a Plan, Eraser.Execute erases the ticked items of that plan and returns an
 * ExecutionResult, and ScheduledRunner.Run does both for a scheduled rule and writes the outcome
 * to a Journal. Files are aged by moving their last-write time back, so age rules select them at
 * once. The tests cover file and folder scopes, files changed or unticked after the scan,
 * cancellation, the per-run file cap, and the erase methods as far as this platform runs them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NormeFen.Tests
{
    public class PurgeTests
    {
        /// <summary>
        /// Creates the folders and the file. The content includes the file's own path, so each file
        /// differs and can be compared afterwards. The last-write time is then set that many years
        /// before now in UTC; years = 0 leaves the file as new.
        /// </summary>
        static string Old(string path, int years = 3)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "données " + path);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddYears(-years));
            return path;
        }

        /// <summary>
        /// Starts from the default rule and changes only the root, the include pattern and an age
        /// in years; every other setting keeps its default.
        /// </summary>
        static PurgeRule Rule(string root, string include, int years)
        {
            PurgeRule rule = PurgeRule.CreateDefault();
            rule.Root = root;
            rule.Include = include;
            rule.AgeValue = years;
            rule.AgeUnit = AgeUnit.Years;
            return rule;
        }

        static Plan Scan(PurgeRule rule)
        {
            // Scans the rule's own root with no progress reporter and a token that never cancels.
            return Scanner.Scan(rule, rule.Root, null, CancellationToken.None);
        }

        [Fact]
        public void PurgeJob_ErasesOldMatchingFiles_AndJournalsProof()
        {
            using (TempDir dir = new TempDir())
            {
                string old = Old(Path.Combine(dir.Path, "cv", "martin.pdf"));
                string recent = Old(Path.Combine(dir.Path, "cv", "durand.pdf"), 0);
                string excluded = Old(Path.Combine(dir.Path, "cv", "notes.txt"));
                // With a 2-year age and *.pdf, only the three-year-old pdf qualifies: the other
                // pdf is zero years old, and the txt file is old but does not match.
                PurgeRule rule = Rule(dir.Path, "*.pdf", 2);
                rule.RemoveEmptyDirs = true;
                Plan plan = Scan(rule);
                ExecutionResult res = Eraser.Execute(plan, EraseMethod.Permanent, null, CancellationToken.None);

                Journal journal = new Journal(Path.Combine(dir.Path, "journal"));
                JournalEntry entry = journal.NewEntry("purge");
                entry.Files = res.FilesDeleted;
                // The paths the eraser reports as erased become the entry's proof, which is what
                // lets FindProof locate the erased file below.
                journal.Append(entry, res.ErasedPaths);

                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
                Assert.True(File.Exists(excluded));
                Assert.Equal(1, res.FilesDeleted);
                // The cv folder still holds the two kept files, so no folder is removed even
                // though RemoveEmptyDirs is set.
                Assert.Equal(0, res.DirsDeleted);
                JournalCheck check;
                Assert.True(journal.Read(out check)[0].Valid && check.Ok, check.Message);
                Assert.Single(journal.FindProof(old));
            }
        }

        [Fact]
        public void ChangedSinceAnalysis_AndUnticked_AreKept()
        {
            using (TempDir dir = new TempDir())
            {
                string changed = Old(Path.Combine(dir.Path, "a.txt"));
                string unticked = Old(Path.Combine(dir.Path, "b.txt"));
                string erased = Old(Path.Combine(dir.Path, "c.txt"));
                Plan plan = Scan(Rule(dir.Path, "*", 1));
                // The file is changed after the scan, so the run is expected to keep it and count
                // it in Changed rather than erase it.
                File.AppendAllText(changed, " modifié");
                // An unticked item is left out of the run entirely.
                plan.Items.First(i => i.FullPath == unticked).Include = false;
                List<ExecProgress> reports = new List<ExecProgress>();
                ExecutionResult res = Eraser.Execute(plan, EraseMethod.Permanent, new Recorder(reports.Add), CancellationToken.None);

                Assert.True(File.Exists(changed));
                Assert.True(File.Exists(unticked));
                Assert.False(File.Exists(erased));
                Assert.Equal(1, res.Changed);
                Assert.Equal(1, res.FilesDeleted);
                Assert.Equal(new[] { erased }, res.ErasedPaths);
                // Progress covers only the two ticked items, the changed one and the erased one,
                // so the last report reads 2 of 2; the unticked file is not in the total.
                Assert.Equal(2, reports.Last().Done);
                Assert.Equal(2, reports.Last().Total);
            }
        }

        [Fact]
        public void FolderScope_RemovesInactiveFolderWhole_KeepsActiveOne()
        {
            using (TempDir dir = new TempDir())
            {
                Old(Path.Combine(dir.Path, "client-clos", "contrat.pdf"));
                Old(Path.Combine(dir.Path, "client-clos", "facture.pdf"));
                Old(Path.Combine(dir.Path, "client-actif", "contrat.pdf"));
                Old(Path.Combine(dir.Path, "client-actif", "suivi.txt"), 0);
                // With folder scope, the pattern selects folders. client-clos holds only old files
                // and goes whole. client-actif holds a file of age zero, so nothing in it is
                // touched, not even its old contract.
                PurgeRule rule = Rule(dir.Path, "client-*", 2);
                rule.Scope = Scope.InactiveFolders;
                ExecutionResult res = Eraser.Execute(Scan(rule), EraseMethod.Permanent, null, CancellationToken.None);

                Assert.False(Directory.Exists(Path.Combine(dir.Path, "client-clos")));
                // The two files left are those of client-actif.
                Assert.Equal(2, Directory.GetFiles(dir.Path, "*", SearchOption.AllDirectories).Length);
                Assert.Equal(2, res.FilesDeleted);
                Assert.Equal(1, res.DirsDeleted);
                Assert.Equal(0, res.FoldersKept);
            }
        }

        [Fact]
        public void FilesScope_RemovesFoldersItEmptied_NeverTheRoot()
        {
            using (TempDir dir = new TempDir())
            {
                Old(Path.Combine(dir.Path, "2019", "janvier", "a.txt"));
                Old(Path.Combine(dir.Path, "2019", "b.txt"));
                Directory.CreateDirectory(Path.Combine(dir.Path, "vide"));
                PurgeRule rule = Rule(dir.Path, "*", 1);
                rule.RemoveEmptyDirs = true;
                ExecutionResult res = Eraser.Execute(Scan(rule), EraseMethod.Permanent, null, CancellationToken.None);

                // Erasing both files empties janvier and then 2019, which makes 2 removed folders.
                // vide was empty before the run, so it stays, and so does the root.
                Assert.Equal(2, res.DirsDeleted);
                Assert.Equal(new[] { Path.Combine(dir.Path, "vide") }, Directory.GetDirectories(dir.Path));
            }
        }

        [Fact]
        public void SecureErasureAndRecycleBin_AsFarAsTheyRunHere()
        {
            using (TempDir dir = new TempDir())
            {
                string recycled = Old(Path.Combine(dir.Path, "corbeille", "a.txt"));
                string wiped = Old(Path.Combine(dir.Path, "secure", "b.txt"));
                // Each method runs on its own subfolder, so neither scan sees the other's file.
                ExecutionResult res = Eraser.Execute(Scan(Rule(Path.Combine(dir.Path, "corbeille"), "*", 1)), EraseMethod.RecycleBin, null, CancellationToken.None);
                Assert.Equal(1, res.FilesDeleted);
                Assert.False(File.Exists(recycled));

                // L'effacement sécurisé demande à Windows le nombre de noms du fichier : ici, l'appel
                // n'existe pas, le fichier reste intact et l'échec est détaillé.
                res = Eraser.Execute(Scan(Rule(Path.Combine(dir.Path, "secure"), "*", 1)), EraseMethod.Secure, null, CancellationToken.None);
                Assert.Equal(1, res.Failed);
                // The error starts with the file name relative to the scanned root, once any
                // leading separator is trimmed, followed by the reason.
                Assert.StartsWith("b.txt : ", res.Errors.Single().TrimStart('/', '\\'));
                // The content is still what Old wrote, so the failed attempt did not overwrite the
                // file.
                Assert.Equal("données " + wiped, File.ReadAllText(wiped));
            }
        }

        [Fact]
        public void Cancellation_FinishesTheFolderInProgress_KeepsTheNextItem()
        {
            using (TempDir dir = new TempDir())
            {
                Old(Path.Combine(dir.Path, "a", "1.txt"));
                Old(Path.Combine(dir.Path, "a", "2.txt"));
                Old(Path.Combine(dir.Path, "a", "3.txt"));
                string next = Old(Path.Combine(dir.Path, "b", "1.txt"));
                PurgeRule rule = Rule(dir.Path, "*", 1);
                rule.Scope = Scope.InactiveFolders;
                using (CancellationTokenSource stop = new CancellationTokenSource())
                {
                    // Arrêt demandé dès le premier fichier du dossier « a ».
                    ExecutionResult res = Eraser.Execute(Scan(rule), EraseMethod.Permanent, new Recorder(p => stop.Cancel()), stop.Token);
                    // Cancellation is asked for at the first report. Even so, all three files of a
                    // are erased and the folder removed, while b's file survives: the folder under
                    // way is finished and the next item is not started.
                    Assert.True(res.Canceled);
                    Assert.False(Directory.Exists(Path.Combine(dir.Path, "a")));
                    Assert.Equal(3, res.FilesDeleted);
                    Assert.True(File.Exists(next));
                }
            }
        }

        [Fact]
        public void ScheduledRun_FolderLargerThanCap_IsKeptWholeAndNamed_NextFolderErased()
        {
            using (TempDir dir = new TempDir())
            {
                string root = Path.Combine(dir.Path, "clients");
                for (int i = 0; i < 3; i++) Old(Path.Combine(root, "a", i + ".pdf"));
                Old(Path.Combine(root, "b", "0.pdf"));
                PurgeRule rule = Rule(root, "*", 1);
                rule.Id = PurgeRule.NewId();
                rule.Scope = Scope.InactiveFolders;
                rule.ScheduleEnabled = true;
                // With a cap of 2, folder a (3 files) cannot go whole, so it is kept intact and
                // named in the summary. Folder b (1 file) fits under the cap and is erased.
                rule.MaxFilesPerRun = 2;
                rule.Method = EraseMethod.Permanent;

                string summary = ScheduledRunner.Run(rule, new Journal(Path.Combine(dir.Path, "journal")));

                Assert.False(Directory.Exists(Path.Combine(root, "b")));
                Assert.Equal(3, Directory.GetFiles(Path.Combine(root, "a")).Length);
                Assert.Contains("« a »", summary);
                // No next run is announced for a, since a folder larger than the cap cannot fit
                // into a later run either.
                Assert.DoesNotContain("prochaine exécution", summary);
            }
        }

        [Fact]
        public void ScheduledRun_ErasesUpToTheCap_AndJournalsIt()
        {
            using (TempDir dir = new TempDir())
            {
                string root = Path.Combine(dir.Path, "exports");
                for (int i = 0; i < 5; i++) Old(Path.Combine(root, "export" + i + ".csv"));
                PurgeRule rule = Rule(root, "*.csv", 1);
                rule.Id = PurgeRule.NewId();
                rule.ScheduleEnabled = true;
                rule.MaxFilesPerRun = 2;
                rule.Method = EraseMethod.Permanent;
                Journal journal = new Journal(Path.Combine(dir.Path, "journal"));

                // One call scans, erases and journals, and returns a text summary.
                string summary = ScheduledRunner.Run(rule, journal);

                // Five old files with a cap of 2 leave 5 - 2 = 3 on disk.
                Assert.Equal(3, Directory.GetFiles(root).Length);
                Assert.Contains("plafond", summary);
                JournalCheck check;
                JournalEntry entry = journal.Read(out check).Single();
                Assert.Equal("planifiée", entry.Trigger);
                Assert.Equal(2, entry.Files);
                Assert.Equal(2, entry.ProofCount);

                // With the root pointing at a missing folder, the run returns an error summary and
                // writes nothing: the journal still holds the single earlier entry.
                rule.Root = Path.Combine(dir.Path, "absent");
                Assert.Contains("n'existe pas", ScheduledRunner.Run(rule, journal));
                Assert.Single(journal.Read(out check));
            }
        }

        // Appelé dans le fil de l'effacement, contrairement à Progress<T>.
        sealed class Recorder : IProgress<ExecProgress>
        {
            /// <summary>
            /// Called for each report on the erasing thread itself. This is what lets the
            /// cancellation test stop the run at its first report.
            /// </summary>
            readonly Action<ExecProgress> report;
            public Recorder(Action<ExecProgress> report) { this.report = report; }
            public void Report(ExecProgress value) { report(value); }
        }
    }
}
