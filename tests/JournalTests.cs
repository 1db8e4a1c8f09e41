/*
 * Exercises the purge journal on disk in a temporary folder. A helper appends entries, each with
 * its list of erased paths as proof. Each test then reads them back through Read: its out
 * JournalCheck reports integrity for the whole journal, and each entry carries its own Valid flag.
 * Tampering is simulated by editing journal.log or an entry's proof list in the preuves folder
 * directly. The tests expect both Read and the certificate text to notice it. FindProof is
 * expected to match an erased path in any letter case, but not a different file.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NormeFen.Tests
{
    public class JournalTests
    {
        /// <summary>
        /// Fills a purge entry with a fixed rule text and the permanent-erase label, sets Files to
        /// the number of paths given, and appends it with those paths as proof. With no paths it
        /// still appends an entry, with Files = 0. The entry is returned so tests can reach its Id.
        /// </summary>
        static JournalEntry Purge(Journal journal, params string[] erased)
        {
            JournalEntry entry = journal.NewEntry("purge");
            entry.Rule = "CV > 2 ans";
            entry.Method = PurgeRule.MethodLabel(EraseMethod.Permanent);
            entry.Files = erased.Length;
            journal.Append(entry, erased);
            return entry;
        }

        [Fact]
        public void AppendedEntries_ReadBackValid()
        {
            using (TempDir dir = new TempDir())
            {
                Journal journal = new Journal(dir.Path);
                Purge(journal, "/rh/a.pdf");
                Purge(journal);
                JournalCheck check;
                // A new Journal on the same folder reads the result, so what is checked is what
                // the first instance left on disk.
                List<JournalEntry> entries = new Journal(dir.Path).Read(out check);
                Assert.True(check.Ok, check.Message);
                // Both entries count, including the second one, which has no erased path.
                Assert.Equal(2, check.Count);
                Assert.All(entries, e => Assert.True(e.Valid));
                Assert.Equal("CV > 2 ans", entries[0].Rule);
            }
        }

        [Fact]
        public void EditedLine_BreaksChainAtThatEntry()
        {
            using (TempDir dir = new TempDir())
            {
                Journal journal = new Journal(dir.Path);
                Purge(journal); Purge(journal); Purge(journal);
                string log = Path.Combine(dir.Path, "journal.log");
                string[] lines = File.ReadAllLines(log);
                lines[1] = lines[1].Replace("CV > 2 ans", "CV > 3 ans");
                File.WriteAllLines(log, lines);
                JournalCheck check;
                List<JournalEntry> entries = journal.Read(out check);
                Assert.False(check.Ok);
                Assert.Contains("n° 2", check.Message);
                // Plus récente d'abord : la première entrée reste valide, les suivantes non.
                Assert.True(entries[2].Valid);
                Assert.False(entries[1].Valid);
                Assert.False(entries[0].Valid);
            }
        }

        [Fact]
        public void RemovedLastLine_CaughtByHeadSeal()
        {
            using (TempDir dir = new TempDir())
            {
                Journal journal = new Journal(dir.Path);
                Purge(journal); Purge(journal);
                string log = Path.Combine(dir.Path, "journal.log");
                string[] lines = File.ReadAllLines(log);
                // Only the first of two lines is kept. That line still checks on its own, so only
                // the head seal can show that later lines were cut; the message is expected to say
                // supprimées.
                File.WriteAllLines(log, new[] { lines[0] });
                JournalCheck check;
                journal.Read(out check);
                Assert.False(check.Ok);
                Assert.Contains("supprimées", check.Message);
            }
        }

        [Fact]
        public void EditedProofList_IsCaught()
        {
            using (TempDir dir = new TempDir())
            {
                Journal journal = new Journal(dir.Path);
                JournalEntry entry = Purge(journal, "/rh/a.pdf", "/rh/b.pdf");
                // Adds a 64-character line of zeros to the proof list named after the entry Id,
                // leaving journal.log untouched. Only a comparison of the list with its entry can
                // catch this.
                File.AppendAllText(Path.Combine(dir.Path, "preuves", entry.Id + ".lst"), new string('0', 64) + "\n");
                JournalCheck check;
                journal.Read(out check);
                Assert.False(check.Ok);
                Assert.Contains("preuve", check.Message);
            }
        }

        [Fact]
        public void FindProof_MatchesOtherCase_NotAnotherPath()
        {
            using (TempDir dir = new TempDir())
            {
                Journal journal = new Journal(dir.Path);
                JournalEntry entry = Purge(journal, Path.Combine(dir.Path, "RH", "CV_Martin.pdf"));
                // The path is recorded in mixed case and the whole query, temp folder included, is
                // upper-cased. Exactly the one entry must still come back.
                List<JournalEntry> found = journal.FindProof(Path.Combine(dir.Path, "RH", "cv_martin.PDF").ToUpperInvariant());
                Assert.Single(found);
                Assert.Equal(entry.Id, found[0].Id);
                // A different file name in the same folder must match no entry.
                Assert.Empty(journal.FindProof(Path.Combine(dir.Path, "RH", "CV_Durand.pdf")));
            }
        }

        [Fact]
        public void Certificate_SaysVerifiedOnlyWhileIntact()
        {
            using (TempDir dir = new TempDir())
            {
                Journal journal = new Journal(dir.Path);
                Purge(journal, "/rh/a.pdf");
                JournalCheck check;
                JournalEntry entry = journal.Read(out check)[0];
                // While the journal is intact, the certificate built from the entry and its check
                // reports integrity as VÉRIFIÉE.
                Assert.Contains("Intégrité journal  : VÉRIFIÉE", journal.Certificate(entry, check, "abc"));

                string log = Path.Combine(dir.Path, "journal.log");
                // Changing the serialized count from 1 to 9 keeps the JSON readable. Read
                // therefore still returns the entry, but the check fails and the certificate must
                // switch to NON VÉRIFIÉE.
                File.WriteAllText(log, File.ReadAllText(log).Replace("\"Files\":1", "\"Files\":9"));
                entry = journal.Read(out check)[0];
                Assert.Contains("NON VÉRIFIÉE", journal.Certificate(entry, check, "abc"));
            }
        }
    }
}
