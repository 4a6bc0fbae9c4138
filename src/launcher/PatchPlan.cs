/*
 * Holds the data shapes shared by patching, the elevated worker and its JSON progress file. These
 * are a plan with version, retired paths, all files and the changed subset, a progress snapshot
 * and an exception whose message reaches the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateRio
{
    public sealed class PatchFile { public string Path; public string Hash; public long Size; }
    public sealed class PatchPlan
    {
        public string Version;
        public List<string> Retired = new List<string>();
        public List<PatchFile> Files = new List<PatchFile>();
        public List<PatchFile> Changed = new List<PatchFile>();
        /// <summary>
        /// Recomputed on every read from Changed alone; an empty list gives 0.
        /// </summary>
        public long DownloadBytes { get { return Changed.Sum(x => x.Size); } }
    }
    public sealed class PatchProgress { public string Stage; public string File; public int Current, Count; public long Done, Total; public double Percent, Speed; }
    public sealed class PatchFailure : Exception { public PatchFailure(string message) : base(message) { } }
}
