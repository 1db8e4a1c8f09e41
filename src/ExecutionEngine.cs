/*
 * Deletes the files of a reviewed plan, then prunes the folders it leaves empty. Execute walks
 * each included item and re-checks every file with Unchanged. It hands matching files to Remove,
 * which sends them to the recycle bin, deletes them or overwrites them with WipeFile, and tallies
 * each outcome in an ExecutionResult while reporting an ExecProgress after every file. An
 * exception on one file is recorded and the loop moves on, so one locked file does not stop the
 * run. Folder items then drop their listed directories, and file-scope rules climb upward from
 * each touched folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic.FileIO;

namespace NormeFen
{
    /// <summary>
    /// Totals returned by Execute. Changed counts files skipped because they no longer match the
    /// analysis, and Failed counts files whose handling threw. Bytes sums the analysed sizes of
    /// deleted files, which equal their real sizes because Unchanged compares lengths.
    /// </summary>
    public sealed class ExecutionResult
    {
        public int FilesDeleted;
        public int DirsDeleted;
        public int Failed;
        public int Changed;
        /// <summary>
        /// Folder items whose own root still exists after pruning, for instance because a changed
        /// file stayed inside.
        /// </summary>
        public int FoldersKept;
        public long Bytes;
        public List<string> Errors = new List<string>();
        public List<string> ErasedPaths = new List<string>();
        /// <summary>
        /// Set when cancellation is seen between items; the counts then cover only the items
        /// already processed.
        /// </summary>
        public bool Canceled;
    }

    /// <summary>
    /// Done and Total count files across all included items, skipped and failed ones included.
    /// </summary>
    public sealed class ExecProgress
    {
        public int Done;
        public int Total;
        public long Bytes;
        public string Current;
    }

    /// <summary>
    /// Carries out a reviewed plan: only ticked items, each file checked again against the analysis.
    /// </summary>
    public static class Eraser
    {
        /// <summary>
        /// Size of the random buffer WipeFile draws once per file and writes repeatedly over its
        /// content.
        /// </summary>
        private const int Chunk = 65536;

        public static ExecutionResult Execute(Plan plan, EraseMethod method, IProgress<ExecProgress> progress, CancellationToken token)
        {
            ExecutionResult res = new ExecutionResult();
            // Only ticked items are processed; total is their file count, e.g. items of 3 and 5
            // files give Total 8.
            List<PlanItem> items = plan.Items.Where(i => i.Include).ToList();
            int total = items.Sum(i => i.Files.Count), done = 0;
            // Case-insensitive set of parent folders of erased files, so each folder is climbed
            // from once however many files it lost.
            HashSet<string> touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PlanItem item in items)
            {
                // Entre deux éléments seulement : l'élément en cours (un dossier entier) va jusqu'au bout.
                if (token.IsCancellationRequested) { res.Canceled = true; return res; }
                foreach (FileEntry file in item.Files)
                {
                    try
                    {
                        if (Unchanged(file, plan.Root))
                        {
                            // The read-only flag is cleared first, because File.Delete refuses a
                            // read-only file and the overwrite needs write access.
                            if (file.ReadOnly) File.SetAttributes(file.Path, File.GetAttributes(file.Path) & ~FileAttributes.ReadOnly);
                            Remove(file.Path, method);
                            res.FilesDeleted++;
                            res.Bytes += file.Size;
                            res.ErasedPaths.Add(file.Path);
                            touched.Add(Path.GetDirectoryName(file.Path));
                        }
                        else res.Changed++;
                    }
                    catch (Exception error)
                    {
                        res.Failed++;
                        // The error line uses the path relative to the plan root, followed by the
                        // description of the exception.
                        res.Errors.Add(Scanner.Relative(plan.Root, file.Path) + " : " + Native.Describe(error));
                    }
                    // Counted whether the file was deleted, skipped or failed, so progress
                    // advances on every file.
                    done++;
                    if (progress != null)
                        progress.Report(new ExecProgress { Done = done, Total = total, Bytes = res.Bytes, Current = Fmt.Plain(Path.GetFileName(file.Path)) });
                }
                if (item.IsFolder)
                {
                    // Dirs is deepest first, so each folder is empty by the time its turn comes.
                    foreach (string dir in item.Dirs)
                        if (RemoveIfEmpty(dir)) res.DirsDeleted++;
                    if (Directory.Exists(item.FullPath)) res.FoldersKept++;
                }
            }
            // Upward pruning runs only for file-scope rules that ask for it; folder items already
            // pruned their own Dirs above.
            if (plan.Rule.Scope == Scope.Files && plan.Rule.RemoveEmptyDirs)
            {
                // Walking up from each emptied folder removes parents emptied in turn, whatever the order.
                foreach (string start in touched)
                    for (string dir = start; PathGuard.IsInside(dir, plan.Root) && !token.IsCancellationRequested; dir = Path.GetDirectoryName(dir))
                    {
                        // A folder already removed from another start point is skipped, but the
                        // climb still goes on to its parent.
                        if (!Directory.Exists(dir)) continue;
                        // The first folder that is not empty, is a link or cannot be removed stops
                        // the climb, since every parent above it still contains it.
                        if (!RemoveIfEmpty(dir)) break;
                        res.DirsDeleted++;
                    }
            }
            return res;
        }

        /// <summary>
        /// Same size and write time as analysed, and no link on the way from the root: a file that
        /// changed since is kept.
        /// </summary>
        private static bool Unchanged(FileEntry file, string root)
        {
            FileInfo info = new FileInfo(file.Path);
            // A missing file, or one that is itself a link, counts as changed and is kept.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            // Each folder from the file's own upward, while PathGuard.IsInside reports it inside
            // the root, is checked, so a folder swapped for a junction since the analysis stops
            // the deletion.
            for (string dir = info.DirectoryName; PathGuard.IsInside(dir, root); dir = Path.GetDirectoryName(dir))
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return false;
            // Size and write-time ticks must both match exactly; a file rewritten with the same
            // length still differs by its timestamp.
            return info.Length == file.Size && info.LastWriteTimeUtc.Ticks == file.LastWriteUtcTicks;
        }

        private static void Remove(string path, EraseMethod method)
        {
            // Every method other than RecycleBin and Permanent falls through to the overwrite.
            switch (method)
            {
                case EraseMethod.RecycleBin:
                    // Only error dialogs are shown; if the user cancels one, ThrowException makes
                    // the call throw, and Execute records the file as failed.
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                    break;
                case EraseMethod.Permanent:
                    File.Delete(path);
                    break;
                default:
                    WipeFile(path);
                    break;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the folder is in use, access is denied or the
        /// folder is already gone, so callers only count successes.
        /// </summary>
        private static bool RemoveIfEmpty(string dir)
        {
            try
            {
                // A folder turned into a link since the analysis is left alone.
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return false;
                // Any entry, file or folder, keeps the folder; the delete below is non-recursive,
                // so nothing inside can go with it.
                if (Directory.EnumerateFileSystemEntries(dir).Any()) return false;
                Directory.Delete(dir, false);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Secure erasure: content overwritten and flushed, name replaced by a random one, then deleted.
        /// A file with several names is not overwritten, since that would destroy the other copies.
        /// </summary>
        public static void WipeFile(string path)
        {
            // Checked before opening, because FileStream would follow a link and overwrite its
            // target.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Lien ou jonction : jamais suivi.");
            // FileShare.None makes the open fail while another process holds the file open.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Native.BY_HANDLE_FILE_INFORMATION info;
                if (!Native.GetFileInformationByHandle(fs.SafeFileHandle, out info))
                    throw new System.ComponentModel.Win32Exception();
                // NumberOfLinks counts the names pointing at this data; with two or more, only
                // this name is removed below.
                if (info.NumberOfLinks <= 1)
                {
                    byte[] noise = Secrets.Random(Chunk);
                    // Example: a 150000-byte file takes writes of 65536, 65536 and 18928 bytes,
                    // covering its length exactly.
                    for (long left = fs.Length; left > 0; left -= Chunk)
                        fs.Write(noise, 0, (int)Math.Min(Chunk, left));
                    // The first Flush(true) pushes the noise to disk before the length is cut to
                    // zero, and the second commits the truncation.
                    fs.Flush(true);
                    fs.SetLength(0);
                    fs.Flush(true);
                }
            }
            // The file is renamed to random hex in the same folder, so the final delete acts on
            // that name rather than the original one.
            string anonymous = Path.Combine(Path.GetDirectoryName(path), Hex.Of(Secrets.Random(12)));
            File.Move(path, anonymous);
            File.Delete(anonymous);
        }
    }
}
