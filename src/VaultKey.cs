/*
 * Creates, stores, unlocks, migrates and backs up the vault's key material. The current store
 * holds an RSA key pair and an optional legacy master secret. Each is protected with
 * Secrets.Protect under its own purpose string, and the two are saved together as JSON that is
 * protected again. Create, MigrateLegacy, MigrateFromCode and InstallFromRecovery all build that
 * store through BuildStore and write it, while LoadPublic and Unlock read it back. Recovery files
 * carry the same keys encrypted under PBKDF2 keys derived from a typed code, and ImportRecovery
 * followed by InstallFromRecovery puts them back on a device.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace NormeFen
{
    public static class VaultKey
    {
        private const string Purpose = "DALMEVIK.Coffre.MasterKey.v1";
        private const string StorePurpose = "DALMEVIK.Coffre.KeyStore.v2";
        private const string PrivatePurpose = "DALMEVIK.Coffre.Private.v3";
        private const string LegacyPurpose = "DALMEVIK.Coffre.Legacy.v3";
        /// <summary>
        /// Iteration count written into new recovery files; import accepts any stored count from
        /// 100000 to 10000000.
        /// </summary>
        private const int Iterations = 320000;
        private const int RsaBits = 3072;
        public const int MinCodeLength = 6;
        /// <summary>
        /// A recovery file starting with the 02 magic carries the full key pair; one starting with
        /// the 01 magic carries only the legacy secret.
        /// </summary>
        private static readonly byte[] RecoveryMagic2 = Encoding.ASCII.GetBytes("MYVKEY02");
        private static readonly byte[] RecoveryMagic1 = Encoding.ASCII.GetBytes("MYVKEY01");
        /// <summary>
        /// Thirty symbols, used to build recovery codes.
        /// </summary>
        private const string Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ23456789";

        private static string StorePath { get { return Path.Combine(PathGuard.AppDataDir, "coffre.keys"); } }
        private static string LegacyPath { get { return Path.Combine(PathGuard.AppDataDir, "coffre.key"); } }

        public static bool Exists { get { return File.Exists(StorePath); } }
        /// <summary>
        /// True only when the old single-key file is present and no current store exists yet.
        /// </summary>
        public static bool LegacyExists { get { return !File.Exists(StorePath) && File.Exists(LegacyPath); } }

        // -------- stockage v3 : paire RSA + clé historique liées au compte Windows --------

        private static KeyStore ReadStore()
        {
            // The reverse of WriteStore: unprotect under StorePurpose, then parse the JSON; any
            // failure reaches the caller.
            return Json.Deserialize<KeyStore>(Secrets.Unprotect(Secrets.ReadSmall(StorePath, 65536), StorePurpose));
        }

        private static void WriteStore(KeyStore s)
        {
            Secrets.WriteAtomic(StorePath, Secrets.Protect(Encoding.UTF8.GetBytes(Json.Serialize(s)), StorePurpose));
        }

        /// <summary>0 = aucun coffre, 2 = ancien (code requis), 3 = actuel (Windows seul), -1 = illisible.</summary>
        public static int StoreVersion
        {
            get
            {
                if (!Exists) return 0;
                // Any read or parse failure yields -1 instead of an exception, so callers can tell
                // an unreadable store from a missing one.
                try { return ReadStore().Version; } catch { return -1; }
            }
        }

        public static bool NeedsCodeMigration { get { return StoreVersion == 2; } }

        private static KeyStore BuildStore(string publicXml, string privateXml, byte[] legacyMaster)
        {
            // Always version 3. The private XML and the legacy secret are each protected under
            // their own purpose and stored as Base64, and a null legacy secret stays null.
            return new KeyStore
            {
                Version = 3,
                PublicXml = publicXml,
                PrivateWrapped = Convert.ToBase64String(Secrets.Protect(Encoding.UTF8.GetBytes(privateXml), PrivatePurpose)),
                MasterWrapped = legacyMaster != null ? Convert.ToBase64String(Secrets.Protect(legacyMaster, LegacyPurpose)) : null
            };
        }

        private static void NewPair(out string publicXml, out string privateXml)
        {
            // A 3072-bit pair; both XML forms come from the same instance, the public one without
            // private parameters.
            using (var rsa = new RSACng(RsaBits))
            {
                publicXml = rsa.ToXmlString(false);
                privateXml = rsa.ToXmlString(true);
            }
        }

        /// <summary>Crée la paire et, s'il existait, emporte l'ancienne clé (les fichiers déjà chiffrés restent lisibles).</summary>
        public static VaultKeys Create()
        {
            if (Exists) throw new InvalidOperationException("Un coffre existe déjà sur ce compte.");
            string pub, priv;
            NewPair(out pub, out priv);
            byte[] legacy = null;
            // A legacy key that cannot be read is ignored and its file left in place; only a key
            // actually carried into the new store is deleted.
            if (File.Exists(LegacyPath))
            {
                try { legacy = Secrets.Unprotect(Secrets.ReadSmall(LegacyPath, 4096), Purpose); }
                catch { }
            }
            // The store is written before the legacy file is erased, so an interruption leaves the
            // legacy secret on disk instead of losing it.
            WriteStore(BuildStore(pub, priv, legacy));
            if (legacy != null) TryDeleteLegacy();
            return new VaultKeys(pub, priv, legacy);
        }

        /// <summary>Convertit une clé v1 en paire v3 (les anciens .myv restent lisibles).</summary>
        public static VaultKeys MigrateLegacy()
        {
            // Unlike Create, an unreadable legacy file throws here, before anything is written.
            byte[] legacy = Secrets.Unprotect(Secrets.ReadSmall(LegacyPath, 4096), Purpose);
            string pub, priv;
            NewPair(out pub, out priv);
            WriteStore(BuildStore(pub, priv, legacy));
            TryDeleteLegacy();
            return new VaultKeys(pub, priv, legacy);
        }

        /// <summary>Convertit un coffre protégé par code (v2) : la clé privée n'est plus liée au code mais au compte Windows.</summary>
        public static VaultKeys MigrateFromCode(string code)
        {
            KeyStore s = ReadStore();
            if (s.Version != 2) throw new InvalidOperationException("Ce coffre n'est pas protégé par un code.");
            byte[] enc, mac;
            // PBKDF2 over the code, using the store's own salt and iteration count; a null code is
            // treated as empty.
            Derive(code ?? "", Convert.FromBase64String(s.CodeSalt), s.Iterations, out enc, out mac);
            using (var hm = new HMACSHA256(mac))
            {
                // The verifier is an HMAC of a constant under the derived MAC key, so a wrong code
                // is caught before any unwrap.
                string probe = Convert.ToBase64String(hm.ComputeHash(Encoding.ASCII.GetBytes("DALMEVIK-code-verifier")));
                if (!Secrets.FixedEquals(probe, s.Verifier ?? ""))
                    throw new CryptographicException("Code de session incorrect.");
            }
            string priv = Encoding.UTF8.GetString(Unwrap(s.PrivateWrapped, enc, mac));
            byte[] legacy = s.MasterWrapped != null ? Unwrap(s.MasterWrapped, enc, mac) : null;
            // The public key is kept unchanged, so its KeyId and every file already wrapped to it
            // stay valid; only the private key's protection changes.
            WriteStore(BuildStore(s.PublicXml, priv, legacy));
            return new VaultKeys(s.PublicXml, priv, legacy);
        }

        /// <summary>
        /// The two GetBytes calls continue one PBKDF2-HMAC-SHA256 output: the first 32 bytes form
        /// the AES key and the next 32 the HMAC key.
        /// </summary>
        private static void Derive(string code, byte[] salt, int iterations, out byte[] enc, out byte[] mac)
        {
            using (var kdf = new Rfc2898DeriveBytes(code, salt, iterations, HashAlgorithmName.SHA256))
            {
                enc = kdf.GetBytes(32);
                mac = kdf.GetBytes(32);
            }
        }

        /// <summary>
        /// Expects IV (16 bytes), then ciphertext, then an HMAC-SHA256 over IV and ciphertext (32
        /// bytes); the tag is checked before decryption.
        /// </summary>
        private static byte[] Unwrap(string wrapped, byte[] enc, byte[] mac)
        {
            byte[] box = Convert.FromBase64String(wrapped);
            // 64 bytes is the least that holds the IV, one cipher block and the tag.
            if (box.Length < 16 + 32 + 16) throw new CryptographicException("Données de clé invalides.");
            using (var hm = new HMACSHA256(mac))
            {
                string expected = Hex.Of(hm.ComputeHash(box, 0, box.Length - 32));
                byte[] got = new byte[32];
                Buffer.BlockCopy(box, box.Length - 32, got, 0, 32);
                if (!Secrets.FixedEquals(expected, Hex.Of(got))) throw new CryptographicException("Code de session incorrect.");
            }
            byte[] iv = new byte[16];
            Buffer.BlockCopy(box, 0, iv, 0, 16);
            using (Aes aes = NewAes(enc, iv))
            using (ICryptoTransform dec = aes.CreateDecryptor())
                return dec.TransformFinalBlock(box, 16, box.Length - 16 - 32);
        }

        /// <summary>Valide un code de protection : longueur puis jeu de caractères. Retourne le motif du
        /// refus, ou null s'il est acceptable.</summary>
        public static string CheckCode(string code)
        {
            // The minimum applies after trimming and the maximum to the raw string: "  abc  "
            // fails with 3 characters although its raw length is 7.
            if (code == null || code.Trim().Length < MinCodeLength) return "Le code doit comporter au moins " + MinCodeLength + " caractères.";
            if (code.Length > 200) return "Code trop long.";
            // Any control character, such as a tab or a newline, refuses the code.
            foreach (char c in code) if (char.IsControl(c)) return "Le code contient un caractère interdit.";
            return null;
        }

        /// <summary>
        /// If the overwrite fails, a plain delete is tried, and a failure of that is ignored, so
        /// this method never throws.
        /// </summary>
        private static void TryDeleteLegacy()
        {
            // La clé v1 nue ne doit pas rester : elle ouvrirait n'importe quel .myv sans code.
            try { if (File.Exists(LegacyPath)) Eraser.WipeFile(LegacyPath); }
            catch { try { File.Delete(LegacyPath); } catch { } }
        }

        /// <summary>Charge la clé publique : suffit à chiffrer, sans rien afficher ni demander.</summary>
        public static VaultKeys LoadPublic()
        {
            KeyStore s = ReadStore();
            // No private key or legacy secret is loaded, so the result can encrypt through
            // Myv.Encrypt but cannot open files.
            return new VaultKeys(s.PublicXml, null, null);
        }

        /// <summary>Déverrouille le coffre via le compte Windows. Lève une exception sur un compte différent.</summary>
        public static VaultKeys Unlock()
        {
            KeyStore s = ReadStore();
            // A version 2 store still keeps its private key under a code, which MigrateFromCode
            // must convert first.
            if (s.Version == 2) throw new InvalidOperationException("Ce coffre attend encore la conversion de son code de session.");
            // Each wrapped value is unprotected under the same purpose BuildStore used for it.
            string priv = Encoding.UTF8.GetString(Secrets.Unprotect(Convert.FromBase64String(s.PrivateWrapped), PrivatePurpose));
            byte[] legacy = s.MasterWrapped != null
                ? Secrets.Unprotect(Convert.FromBase64String(s.MasterWrapped), LegacyPurpose)
                : null;
            return new VaultKeys(s.PublicXml, priv, legacy);
        }

        /// <summary>Identifiant non secret de la clé publique : 8 octets, en tête de chaque fichier .myv.</summary>
        public static byte[] KeyId(string publicXml)
        {
            using (var h = SHA256.Create())
            {
                // The UTF-8 XML text is hashed, so the id depends on that exact text, not only on
                // the key numbers.
                byte[] full = h.ComputeHash(Encoding.UTF8.GetBytes(publicXml ?? ""));
                byte[] id = new byte[8];
                Buffer.BlockCopy(full, 0, id, 0, 8);
                return id;
            }
        }

        /// <summary>Identifiant de la clé v1, pour les .myv encore au format 1.</summary>
        public static byte[] KeyId(byte[] master)
        {
            // An HMAC of a constant under the secret, so the id identifies the secret without
            // exposing it.
            using (var h = new HMACSHA256(master))
            {
                byte[] full = h.ComputeHash(Encoding.ASCII.GetBytes("DALMEVIK-key-id"));
                byte[] id = new byte[8];
                Buffer.BlockCopy(full, 0, id, 0, 8);
                return id;
            }
        }

        // -------- clé de récupération : seul moyen de récupérer les fichiers si le PC périt --------

        public static string NewRecoveryCode()
        {
            // One random byte per character; the 30 characters come out as six groups of five
            // separated by hyphens.
            byte[] r = Secrets.Random(30);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 30; i++)
            {
                if (i > 0 && i % 5 == 0) sb.Append('-');
                sb.Append(Alphabet[r[i] % Alphabet.Length]);
            }
            return sb.ToString();
        }

        private static string NormalizeCode(string code)
        {
            StringBuilder sb = new StringBuilder();
            // Uppercases and keeps only letters and digits, so hyphens, spaces and lower case
            // typed by the user do not change the derived key.
            foreach (char c in (code ?? "").ToUpperInvariant())
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Serialized to JSON as the plaintext of a version 2 recovery file; MasterBase64 is null
        /// when there is no legacy secret.
        /// </summary>
        [DataContract] private sealed class RecoveryPayload
        {
            [DataMember(Order = 1)] public string PublicXml;
            [DataMember(Order = 2)] public string PrivateXml;
            [DataMember(Order = 3)] public string MasterBase64;
        }

        public static byte[] ExportRecovery(VaultKeys keys, string recoveryCode)
        {
            // Export needs the private key, so a missing or locked key set throws before anything
            // is built.
            if (keys == null || !keys.IsUnlocked) throw new VaultLockedException();
            var p = new RecoveryPayload
            {
                PublicXml = keys.PublicXml,
                PrivateXml = keys.PrivateXml,
                MasterBase64 = keys.LegacyMaster != null ? Convert.ToBase64String(keys.LegacyMaster) : null
            };
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(p));

            byte[] salt = Secrets.Random(16), iv = Secrets.Random(16), enc, mac;
            // The code is normalized exactly as at import, so its hyphens never enter the
            // derivation.
            Derive(NormalizeCode(recoveryCode), salt, Iterations, out enc, out mac);
            byte[] ct;
            using (Aes aes = NewAes(enc, iv))
            using (ICryptoTransform t = aes.CreateEncryptor()) ct = t.TransformFinalBlock(payload, 0, payload.Length);

            // Layout: magic at 0, salt at 8, the iteration count at 24 (four bytes in BitConverter
            // machine order), IV at 28, ciphertext from 44, then a 32-byte HMAC over all of that.
            using (var ms = new MemoryStream())
            {
                ms.Write(RecoveryMagic2, 0, 8);
                ms.Write(salt, 0, 16);
                ms.Write(BitConverter.GetBytes(Iterations), 0, 4);
                ms.Write(iv, 0, 16);
                ms.Write(ct, 0, ct.Length);
                using (var hm = new HMACSHA256(mac))
                {
                    // ToArray is taken before the tag is written, so the tag covers exactly the
                    // bytes before it.
                    byte[] tag = hm.ComputeHash(ms.ToArray());
                    ms.Write(tag, 0, 32);
                }
                return ms.ToArray();
            }
        }

        public static VaultKeys ImportRecovery(byte[] file, string recoveryCode)
        {
            // Every check in this method throws the same message, whether the code is wrong or the
            // file is damaged.
            if (file == null || file.Length < 8) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
            bool version2 = true;
            for (int i = 0; i < 8; i++)
            {
                if (file[i] != RecoveryMagic2[i]) { version2 = false; break; }
            }
            // Files that match neither magic are refused; a version 1 file carries only the legacy
            // secret, so the result holds no key pair.
            if (!version2)
            {
                for (int i = 0; i < 8; i++)
                {
                    if (file[i] != RecoveryMagic1[i]) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
                }

                return new VaultKeys(null, null, ImportRecoveryV1(file, recoveryCode));
            }

            // 76 bytes covers the magic, salt, count, IV and tag.
            if (file.Length < 8 + 16 + 4 + 16 + 32) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
            byte[] salt = new byte[16]; Buffer.BlockCopy(file, 8, salt, 0, 16);
            int iterations = BitConverter.ToInt32(file, 24);
            // The stored count must lie between 100000 and 10000000, so a file cannot set a
            // near-free or enormous derivation.
            if (iterations < 100000 || iterations > 10000000) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
            byte[] iv = new byte[16]; Buffer.BlockCopy(file, 28, iv, 0, 16);

            byte[] enc, mac;
            Derive(NormalizeCode(recoveryCode), salt, iterations, out enc, out mac);
            using (var hm = new HMACSHA256(mac))
            {
                // The tag is checked first, so a wrong code stops here without any decryption.
                string expected = Hex.Of(hm.ComputeHash(file, 0, file.Length - 32));
                byte[] got = new byte[32]; Buffer.BlockCopy(file, file.Length - 32, got, 0, 32);
                if (!Secrets.FixedEquals(expected, Hex.Of(got))) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
            }
            byte[] json;
            using (Aes aes = NewAes(enc, iv))
            using (ICryptoTransform t = aes.CreateDecryptor())
                json = t.TransformFinalBlock(file, 8 + 16 + 4 + 16, file.Length - (8 + 16 + 4 + 16) - 32);
            RecoveryPayload p = Json.Deserialize<RecoveryPayload>(json);
            // A payload without a private key is refused.
            if (p == null || p.PrivateXml == null) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
            return new VaultKeys(p.PublicXml, p.PrivateXml,
                p.MasterBase64 != null ? Convert.FromBase64String(p.MasterBase64) : null);
        }

        private static byte[] ImportRecoveryV1(byte[] file, string recoveryCode)
        {
            // Exactly 124 bytes: the 48-byte ciphertext is the legacy secret with PKCS7 padding,
            // e.g. a 32-byte secret plus one full 16-byte padding block.
            if (file.Length != 8 + 16 + 4 + 16 + 48 + 32) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
            byte[] salt = new byte[16]; Buffer.BlockCopy(file, 8, salt, 0, 16);
            int iterations = BitConverter.ToInt32(file, 24);
            if (iterations < 100000 || iterations > 10000000) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
            byte[] iv = new byte[16]; Buffer.BlockCopy(file, 28, iv, 0, 16);

            byte[] enc, mac;
            Derive(NormalizeCode(recoveryCode), salt, iterations, out enc, out mac);
            using (var hm = new HMACSHA256(mac))
            {
                string expected = Hex.Of(hm.ComputeHash(file, 0, file.Length - 32));
                byte[] got = new byte[32]; Buffer.BlockCopy(file, file.Length - 32, got, 0, 32);
                if (!Secrets.FixedEquals(expected, Hex.Of(got))) throw new CryptographicException("Fichier de secours ou code de récupération incorrect.");
            }
            using (Aes aes = NewAes(enc, iv))
            using (ICryptoTransform t = aes.CreateDecryptor())
                return t.TransformFinalBlock(file, 8 + 16 + 4 + 16, 48);
        }

        /// <summary>Replaces the device's local secrets with those carried by the recovery file.</summary>
        public static VaultKeys InstallFromRecovery(VaultKeys restored)
        {
            string pub = restored.PublicXml, priv = restored.PrivateXml;
            if (priv == null) NewPair(out pub, out priv); // a v1 file only carries the legacy key
            // The store is overwritten, so any pair it held before is replaced by the restored or
            // newly made one; the legacy secret from the file is kept for version 1 files.
            WriteStore(BuildStore(pub, priv, restored.LegacyMaster));
            TryDeleteLegacy();
            return new VaultKeys(pub, priv, restored.LegacyMaster);
        }

        /// <summary>
        /// AES-256 in CBC mode with PKCS7 padding, the setting used by every format here; the
        /// caller owns and disposes the instance.
        /// </summary>
        internal static Aes NewAes(byte[] key, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            aes.Key = key; aes.IV = iv;
            return aes;
        }
    }
}
