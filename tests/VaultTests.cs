/*
 * Checks vault helpers that run without the platform encryption. These are counting encrypted and
 * plain files, the name checks SessionManager.Open makes before decrypting, and the masking of
 * right-to-left overrides in displayed names. They also cover exporting and importing the recovery
 * file, keeping the legacy key when a private key is adopted, and watching a vault folder that
 * only appears after start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace NormeFen.Tests
{
    public class VaultTests
    {
        [Fact]
        public void Count_SplitsEncryptedAndPlainDocuments()
        {
            using (TempDir dir = new TempDir())
            {
                Directory.CreateDirectory(Path.Combine(dir.Path, "RH"));
                File.WriteAllText(Path.Combine(dir.Path, "contrat.pdf.myv"), "x");
                File.WriteAllText(Path.Combine(dir.Path, "RH", "cv.docx.MYV"), "x");
                File.WriteAllText(Path.Combine(dir.Path, "RH", "arrivé.txt"), "x");
                int encrypted, plain;
                // The .myv extension counts in any case and in subfolders too: the .myv and .MYV
                // files make 2 encrypted, and the .txt makes 1 plain.
                VaultManager.Count(dir.Path, out encrypted, out plain);
                Assert.Equal(2, encrypted);
                Assert.Equal(1, plain);
            }
        }

        [Fact]
        public void Open_RefusesProgramsAndDisguisedNames_BeforeDecrypting()
        {
            using (SessionManager sessions = new SessionManager(new VaultKeys("<pub/>", "<priv/>", null)))
            {
                // Ces fichiers n'existent pas : un refus qui arrive après le déchiffrement lèverait autre chose.
                Exception program = Assert.Throws<InvalidOperationException>(() => sessions.Open("/coffre/facture.pdf.exe.myv"));
                Assert.Contains("programme", program.Message);
                // A U+202E right-to-left override in the name is refused as reversed writing.
                Exception reversed = Assert.Throws<InvalidOperationException>(() => sessions.Open("/coffre/facture\u202Efdp.exe.myv"));
                Assert.Contains("écriture inversée", reversed.Message);
                // A name that ends in a space once .myv is taken off is refused as well.
                Assert.Throws<InvalidOperationException>(() => sessions.Open("/coffre/facture.pdf .myv"));
                // None of the refused opens creates a session.
                Assert.Empty(sessions.Sessions);
            }
        }

        [Fact]
        public void Plain_MasksRightToLeftOverride()
        {
            // The override becomes U+FFFD, the replacement character, while accented letters pass
            // through unchanged.
            Assert.Equal("facture\uFFFDfdp.exe", Fmt.Plain("facture\u202Efdp.exe"));
            Assert.Equal("CV été.pdf", Fmt.Plain("CV été.pdf"));
        }

        [Fact]
        public void RecoveryFile_ImportsWithCodeTypedDifferently_RefusesWrongCode()
        {
            VaultKeys keys = new VaultKeys("<RSAKeyValue>public</RSAKeyValue>", "<RSAKeyValue>private</RSAKeyValue>", new byte[32]);
            string code = VaultKey.NewRecoveryCode();
            byte[] file = VaultKey.ExportRecovery(keys, code);

            // The code is retyped with a leading space, without dashes, in lower case and with a
            // space inserted. Import must normalize it and restore the public key, the private key
            // and the legacy key.
            VaultKeys restored = VaultKey.ImportRecovery(file, " " + code.Replace("-", "").ToLowerInvariant().Insert(10, " "));
            Assert.Equal(keys.PrivateXml, restored.PrivateXml);
            Assert.Equal(keys.PublicXml, restored.PublicXml);
            Assert.Equal(keys.LegacyMaster, restored.LegacyMaster);

            // Changing only the first character gives a wrong code, which import must reject with
            // a CryptographicException.
            string wrong = (code[0] == 'A' ? "B" : "A") + code.Substring(1);
            Assert.Throws<CryptographicException>(() => VaultKey.ImportRecovery(file, wrong));
        }

        [Fact]
        public void Unlock_KeepsTheLegacyKey_ForOldFilesAndTheRecoveryFile()
        {
            // A random legacy key makes the equality below show that this very key was carried
            // through.
            byte[] legacy = Secrets.Random(32);
            VaultKeys keys = new VaultKeys("<RSAKeyValue>public</RSAKeyValue>", null, null);
            // Comme AppShell.UnlockWithWindows : l'instance déverrouillée est libérée aussitôt adoptée.
            using (VaultKeys unlocked = new VaultKeys(keys.PublicXml, "<RSAKeyValue>private</RSAKeyValue>", (byte[])legacy.Clone()))
                keys.AdoptPrivate(unlocked);

            string code = VaultKey.NewRecoveryCode();
            // The instance that supplied the private key is already disposed. The export must
            // therefore still hold the legacy key, which AdoptPrivate has to have kept for itself.
            Assert.Equal(legacy, VaultKey.ImportRecovery(VaultKey.ExportRecovery(keys, code), code).LegacyMaster);
        }

        [Fact]
        public void VaultMissingAtStart_IsWatchedAndSweptOnceItAppears()
        {
            using (TempDir dir = new TempDir())
            using (VaultManager vaults = new VaultManager(new VaultKeys("<RSAKeyValue>public</RSAKeyValue>", null, null)))
            using (ManualResetEventSlim seen = new ManualResetEventSlim())
            {
                string vault = Path.Combine(dir.Path, "Coffre");
                // Any message naming the file, a failure included, sets the event.
                vaults.Log += m => { if (m.Contains("arrivé.txt")) seen.Set(); };
                vaults.SetVaults(new List<string> { vault });
                // The vault does not exist when it is set. The pause lets watching start before
                // the folder and the file are created, and the file must then be reported within
                // 20 seconds.
                Thread.Sleep(1000);
                Directory.CreateDirectory(vault);
                File.WriteAllText(Path.Combine(vault, "arrivé.txt"), "x");
                // Le chiffrement (RSACng) ne tourne pas ici : son échec signalé dit que le document a été trouvé.
                Assert.True(seen.Wait(20000));
            }
        }
    }
}
