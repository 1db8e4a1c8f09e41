/*
 * Checks that ResolveRoot returns a folder only when it is given as a full path, exists, and is
 * not a volume root; otherwise it returns null with an explanatory error.
 */
using System.IO;
using Xunit;

namespace NormeFen.Tests
{
    public class PathGuardTests
    {
        [Fact]
        public void ResolveRoot_RefusesRelativeMissingAndRoot_AcceptsPlainFolder()
        {
            string error;
            Assert.Null(PathGuard.ResolveRoot("dossier" + Path.DirectorySeparatorChar + "rh", out error));
            Assert.Contains("chemin complet", error);
            using (TempDir dir = new TempDir())
            {
                Assert.Null(PathGuard.ResolveRoot(Path.Combine(dir.Path, "absent"), out error));
                Assert.Contains("n'existe pas", error);
                // A trailing separator is dropped, so the result equals the bare folder path.
                Assert.Equal(dir.Path, PathGuard.ResolveRoot(dir.Path + Path.DirectorySeparatorChar, out error));
            }
            // The root of the temp path's volume exists, yet it is still refused.
            Assert.Null(PathGuard.ResolveRoot(Path.GetPathRoot(Path.GetTempPath()), out error));
            Assert.Contains("racine", error);
        }
    }
}
