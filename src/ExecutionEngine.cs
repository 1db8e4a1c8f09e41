using System.Collections.Generic;

namespace NormeFen
{
    /// <summary>
    /// Counters for one secure-deletion run; Bytes totals the erased size.
    /// </summary>
    public sealed class ExecutionResult
    {
        public int FilesDeleted;
        public int DirsDeleted;
        public int Failed;
        public int Changed;
        public int FoldersKept;
        public long Bytes;
        public List<string> Errors = new List<string>();
        public List<string> ErasedPaths = new List<string>();
        public bool Canceled;
    }

    /// <summary>
    /// Snapshot reported during a run; Done counts toward Total.
    /// </summary>
    public sealed class ExecProgress
    {
        public int Done;
        public int Total;
        public long Bytes;
        public string Current;
    }
}
