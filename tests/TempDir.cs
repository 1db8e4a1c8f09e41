using System;
using System.IO;
using Xunit;

// Sous Mono, le premier usage de DPAPI crée la clé de protection de l'utilisateur : des classes de tests en
// parallèle la créeraient deux fois, et l'une ne relirait plus ce qu'elle vient de protéger.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeFen.Tests
{
    /// <summary>Dossier temporaire propre à un test, effacé à la fin.</summary>
    public sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "oblivio-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
