/*
 * Builds an elimination plan for a rule without changing anything on disk. Scan clones the rule,
 * parses the include and exclude patterns, takes the age cutoff from the plan's creation instant,
 * then dispatches on Scope and finally sorts the items by relative path. ScanFiles walks the tree
 * with an explicit stack and adds one line per matching file. ScanFolders treats each first-level
 * subdirectory as a single line covering all of its files and subdirectories, and drops the whole
 * folder on a link or an unreadable item. Both modes fill the counters of Plan, check for
 * cancellation, report ScannedFiles every 500 files and stop at MaxFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace NormeFen
{
    /// <summary>
    /// Analyse d'une zone de travail pour élaborer le plan d'élimination d'une règle : mode
    /// Fichiers (un fichier = une ligne) ou mode Dossiers (dossier inactif complet pour tous ses
    /// descendants = une ligne : on ne supprime jamais partiellement un dossier sans le dire). L'analyse ne modifie rien :
    ///  - points de reparcours (liens symboliques, jonctions, points de montage) non suivis et non supprimés ;
    ///  - fichiers cachés ou système et fichiers en lecture seule exclus par défaut ;
    ///  - un dossier contenant un lien ou un élément inaccessible est écarté entièrement ;
    ///  - en mode Fichiers, les motifs portent sur le nom d'origine (voir Myv).
    /// </summary>
    public static class Scanner
    {
        /// <summary>
        /// In Files mode this caps the number of plan lines; in Folders mode it caps the total
        /// number of files queued across folders.
        /// </summary>
        public const int MaxFiles = 500000;

        /// <summary>
        /// Names are compared in lower case. Files named here are never counted as protected, so
        /// they are queued with their folder even when hidden or read-only.
        /// </summary>
        static readonly string[] NoiseFiles = { "desktop.ini", "thumbs.db", ".ds_store" };

        public static Plan Scan(PurgeRule rule, string root, IProgress<int> progress, CancellationToken ct)
        {
            // The plan keeps its own copy of the rule, and the cutoff uses CreatedUtc so that it
            // matches the recorded creation time.
            var plan = new Plan { Rule = rule.Clone(), Root = root, CreatedUtc = DateTime.UtcNow };
            string err;
            // Parse errors are not reported here; an invalid exclude list falls back to an empty
            // list.
            var include = RuleValidator.ParsePatterns(rule.Include, out err);
            var exclude = RuleValidator.ParsePatterns(rule.Exclude, out err) ?? new List<string>();
            DateTime? cutoff = rule.CutoffUtc(plan.CreatedUtc);
            if (rule.Scope == Scope.Files) ScanFiles(plan, include, exclude, cutoff, progress, ct);
            else ScanFolders(plan, include, exclude, cutoff, progress, ct);
            // Items are sorted by relative path with a case-insensitive current-culture
            // comparison.
            plan.Items.Sort((a, b) => string.Compare(a.RelativePath, b.RelativePath, StringComparison.CurrentCultureIgnoreCase));
            return plan;
        }

        /// <summary>Mode Fichiers : parcours des fichiers, un par ligne, avec inclusion/exclusion/âge/taille.</summary>
        static void ScanFiles(Plan plan, List<string> include, List<string> exclude, DateTime? cutoff,
            IProgress<int> progress, CancellationToken ct)
        {
            PurgeRule rule = plan.Rule;
            var stack = new Stack<string>();
            stack.Push(plan.Root);
            while (stack.Count > 0)
            {
                // Cancellation is checked once per directory and again every 500 files.
                ct.ThrowIfCancellationRequested();
                string dir = stack.Pop();
                // An UnauthorizedAccessException or IOException while listing this directory adds
                // one to Inaccessible and moves on to the next stacked directory. Items already
                // added from that directory stay in the plan.
                try
                {
                    foreach (var fsi in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        FileAttributes a = fsi.Attributes;
                        // Reparse points are skipped whether they are files or directories, so a
                        // linked directory is never entered.
                        if ((a & FileAttributes.ReparsePoint) != 0) { plan.SkippedLinks++; continue; }
                        if ((a & FileAttributes.Directory) != 0)
                        {
                            // Without Recursive, no subdirectory is pushed, and only the root's
                            // own files are examined.
                            if (rule.Recursive) stack.Push(fsi.FullName);
                            continue;
                        }
                        // ScannedFiles counts every file before any filter is applied, so 1000
                        // files produce two progress reports.
                        if (++plan.ScannedFiles % 500 == 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (progress != null) progress.Report(plan.ScannedFiles);
                        }
                        // Files that PathGuard.IsInside does not place under the root are dropped
                        // without being counted in any skip counter.
                        if (!PathGuard.IsInside(fsi.FullName, plan.Root)) continue;
                        // Patterns are tested against the name returned by Myv.OriginalName rather
                        // than the on-disk name, and an exclude match always wins.
                        string logical = Myv.OriginalName(fsi.Name);
                        if (!Glob.MatchesAny(logical, include) || Glob.MatchesAny(logical, exclude)) continue;
                        var fi = (FileInfo)fsi;
                        // With MinSizeKb set to 10, files under 10 240 bytes are skipped.
                        if (rule.MinSizeKb > 0 && fi.Length < rule.MinSizeKb * 1024L) continue;
                        DateTime date = DateOf(fi, rule.DateBasis);
                        // A date equal to or later than the cutoff keeps the file, so only
                        // strictly older files are planned. Because name, size and age are tested
                        // first, the hidden and read-only counters count only files that otherwise
                        // matched.
                        if (cutoff.HasValue && date >= cutoff.Value) continue;
                        if (!rule.IncludeHidden && (a & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                        { plan.SkippedHidden++; continue; }
                        bool ro = (a & FileAttributes.ReadOnly) != 0;
                        if (ro && !rule.IncludeReadOnly) { plan.SkippedReadOnly++; continue; }
                        var entry = new FileEntry
                        {
                            Path = fsi.FullName,
                            Size = fi.Length,
                            LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks,
                            ReadOnly = ro
                        };
                        // Dirs is left empty, so a file line never removes a directory; the date
                        // is converted to local time for display.
                        plan.Items.Add(new PlanItem
                        {
                            FullPath = fsi.FullName,
                            RelativePath = Relative(plan.Root, fsi.FullName),
                            Size = fi.Length,
                            Date = date.ToLocalTime(),
                            FileCount = 1,
                            Files = new List<FileEntry> { entry },
                            Dirs = new List<string>()
                        });
                        // Returning here abandons every directory still on the stack.
                        if (plan.Items.Count >= MaxFiles) { plan.Truncated = true; return; }
                    }
                }
                catch (UnauthorizedAccessException) { plan.Inaccessible++; }
                catch (IOException) { plan.Inaccessible++; }
            }
        }

        /// <summary>
        /// Mode Dossiers : l'unité de décision est le dossier inactif entier du premier niveau. Un dossier est
        /// inclus si son nom et sa date la plus récente satisfont la règle ; un lien, une jonction ou un
        /// élément inaccessible écarte le dossier complet. Les fichiers protégés (lecture seule ou cachés
        /// sans autorisation dédiée, hors fichiers parasites du système) sont conservés et signalés.
        /// </summary>
        static void ScanFolders(Plan plan, List<string> include, List<string> exclude, DateTime? cutoff,
            IProgress<int> progress, CancellationToken ct)
        {
            PurgeRule rule = plan.Rule;
            int queued = 0;
            IEnumerable<DirectoryInfo> subdirs;
            // The root listing is copied into a list so that any error it raises happens inside
            // this try; such an error adds one to Inaccessible and leaves the plan empty.
            try { subdirs = new List<DirectoryInfo>(new DirectoryInfo(plan.Root).EnumerateDirectories()); }
            catch (Exception) { plan.Inaccessible++; return; }
            foreach (DirectoryInfo d in subdirs)
            {
                ct.ThrowIfCancellationRequested();
                FileAttributes a = d.Attributes;
                // The link, pattern and hidden tests apply to the first-level folder itself, and
                // the patterns use d.Name directly.
                if ((a & FileAttributes.ReparsePoint) != 0) { plan.SkippedLinks++; continue; }
                if (!Glob.MatchesAny(d.Name, include) || Glob.MatchesAny(d.Name, exclude)) continue;
                if (!rule.IncludeHidden && (a & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                { plan.SkippedHidden++; continue; }

                var files = new List<FileEntry>();
                // The folder itself is the first entry, so it is listed for removal along with its
                // subdirectories.
                var dirList = new List<string> { d.FullName };
                // MinValue marks that no file has been seen yet.
                DateTime newest = DateTime.MinValue;
                int protectedCount = 0;
                long size = 0;
                string reason = null;
                var stack = new Stack<DirectoryInfo>();
                stack.Push(d);
                // The walk stops as soon as a reason is set, and the whole folder is then
                // discarded.
                while (stack.Count > 0 && reason == null)
                {
                    DirectoryInfo sub = stack.Pop();
                    try
                    {
                        foreach (var s in sub.EnumerateFileSystemInfos())
                        {
                            FileAttributes sa = s.Attributes;
                            // The break ends the listing of this directory, and the loop condition
                            // then ends the walk.
                            if ((sa & FileAttributes.ReparsePoint) != 0) { reason = "contient un lien ou une jonction"; break; }
                            // Subdirectories are recorded and walked with no hidden or read-only
                            // test of their own.
                            if ((sa & FileAttributes.Directory) != 0) { dirList.Add(s.FullName); stack.Push((DirectoryInfo)s); continue; }
                            if (++plan.ScannedFiles % 500 == 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                if (progress != null) progress.Report(plan.ScannedFiles);
                            }
                            var fi = (FileInfo)s;
                            DateTime fd = DateOf(fi, rule.DateBasis);
                            // Newest is taken over every file, including protected and noise
                            // files, so one recent file keeps the whole folder active.
                            if (fd > newest) newest = fd;
                            bool isNoise = Array.IndexOf(NoiseFiles, s.Name.ToLowerInvariant()) >= 0;
                            bool ro = (sa & FileAttributes.ReadOnly) != 0;
                            bool hid = (sa & (FileAttributes.Hidden | FileAttributes.System)) != 0;
                            // A protected file is counted and left out of Files, but the folder is
                            // still planned and its count is shown in Note.
                            if (!isNoise && ((hid && !rule.IncludeHidden) || (ro && !rule.IncludeReadOnly)))
                            { protectedCount++; continue; }
                            files.Add(new FileEntry { Path = s.FullName, Size = fi.Length, LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks, ReadOnly = ro });
                            size += fi.Length;
                        }
                    }
                    catch (UnauthorizedAccessException) { reason = "contient un élément inaccessible"; }
                    catch (IOException) { reason = "contient un élément illisible"; }
                }
                if (reason != null)
                {
                    plan.ExcludedFolders++;
                    // The notice records the folder name and the first reason found.
                    plan.Notices.Add("« " + d.Name + " » écarté : " + reason + ".");
                    continue;
                }
                // A folder tree without files falls back to the folder's own date.
                DateTime date = newest != DateTime.MinValue ? newest : DateOf(d, rule.DateBasis);
                if (cutoff.HasValue && date >= cutoff.Value) continue;
                // Sorting by backslash count puts C:\a\b (depth 2) before C:\a (depth 1), so
                // children come before their parents.
                dirList.Sort((x, y) => Depth(y).CompareTo(Depth(x))); // profonds d'abord
                plan.Items.Add(new PlanItem
                {
                    IsFolder = true,
                    FullPath = d.FullName,
                    RelativePath = d.Name,
                    Size = size,
                    Date = date.ToLocalTime(),
                    FileCount = files.Count,
                    Files = files,
                    Dirs = dirList,
                    Note = protectedCount > 0
                        ? Fmt.Count(protectedCount) + " fichier(s) protégé(s) conservé(s)"
                        : ""
                });
                queued += files.Count;
                // The cap is checked after a whole folder has been added, so the total can exceed
                // MaxFiles by up to one folder's files.
                if (queued >= MaxFiles) { plan.Truncated = true; break; }
            }
        }

        /// <summary>
        /// Every branch returns a UTC time; Modified and any unknown basis use the last write time.
        /// </summary>
        static DateTime DateOf(FileSystemInfo fi, DateBasis b)
        {
            switch (b)
            {
                case DateBasis.Created: return fi.CreationTimeUtc;
                case DateBasis.Accessed: return fi.LastAccessTimeUtc;
                default: return fi.LastWriteTimeUtc;
            }
        }

        public static int Depth(string path)
        {
            int n = 0;
            // Only backslashes are counted, so forward slashes do not add depth.
            foreach (char c in path) if (c == '\\') n++;
            return n;
        }

        /// <summary>Chemin relatif à la racine ; le chemin complet s'il est hors de la racine.</summary>
        public static string Relative(string root, string full)
        {
            // The root itself gives an empty string, and a path outside the root is returned
            // whole.
            if (PathGuard.Same(full, root)) return "";
            if (!PathGuard.IsInside(full, root)) return full;
            // If PathGuard.Trim(root) yields C:\Data, then C:\Data\x\y.txt gives x\y.txt once the
            // leading backslash is trimmed.
            return full.Substring(PathGuard.Trim(root).Length).TrimStart('\\');
        }
    }
}
