/*
 * Encrypts and decrypts single files for the vault in a versioned container. Encrypt draws a
 * random file secret and wraps it with the vault's RSA public key. It derives separate AES and
 * HMAC keys from that secret with DeriveKeys and streams the body through WriteBody, and
 * VerifyWritten re-checks the output using the returned secret. Verify and Decrypt both call
 * Prepare, which parses a version 1 or 2 header and recovers the keys, and then CheckMac, which
 * authenticates every byte before Decrypt writes any plaintext. Every reader seeks its stream, so
 * streams must support Position and Length.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NormeFen
{
    /// <summary>
    /// Storage format for a file placed in the Coffre tab.
    ///
    /// Version 2 (current) is hybrid : AES-256-CBC for the body plus RSA-OAEP to wrap the per-file secret.
    /// Opening a file requires the PRIVATE key. Everything that goes wrong here is a potentially unrecoverable
    /// loss, therefore MAC-then-decrypt is verified in full before opening, and the file can be read and
    /// verified once more right after writing.
    ///
    /// ------ Version 2 header ------
    ///  0 .. 7     magic  "MYVCRYPT"
    ///  8          format version = 2
    /// 12 .. 13    size of the wrapped key, little-endian
    /// 14 .. 21    identifier of the public key used (8 bytes, not secret)
    /// 22 .. 53    file salt (32 bytes)
    /// 54 .. 69    AES IV (16 bytes)
    /// 70 .. 70+K  wrapped secret = RSA-OAEP-SHA256(32-byte secret)
    /// then        AES-256-CBC body (PKCS7), HMAC-SHA256 over everything preceding, in the final 32 bytes
    /// ------ Version 1 header (kept to read old files) ------
    ///  0 .. 71    Magic(8) + Version(8) + KeyId(8) + Salt(32) + IV(16), then body + HMAC
    /// </summary>
    public static class Myv
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MYVCRYPT");
        public const string Extension = ".myv";
        private const int V1Header = 8 + 8 + 8 + 32 + 16;          // 72
        private const int MacSize = 32;
        private const int Chunk = 65536;
        /// <summary>
        /// Header bytes 9 to 11 are left zero: the version sits at byte 8 and the wrapped-key
        /// length at bytes 12 and 13.
        /// </summary>
        private const int V2Fixed = 8 + 4 + 2 + 8 + 32 + 16;       // 70, variable RSA block follows

        public static bool HasExtension(string path) { return path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase); }

        public static string OriginalName(string myvPath)
        {
            string f = Path.GetFileName(myvPath);
            // The extension is stripped only when present: "rapport.pdf.myv" gives "rapport.pdf",
            // and any other name comes back unchanged.
            return HasExtension(f) ? f.Substring(0, f.Length - Extension.Length) : f;
        }

        /// <summary>
        /// Follows the HKDF-SHA256 extract and expand steps. The salt keys an HMAC over the secret
        /// to give prk, then two expand blocks give the 32-byte AES key and the 32-byte MAC key,
        /// the second block chaining the first. The same secret and salt always yield the same
        /// pair, which lets VerifyWritten and Prepare rebuild both keys from the header salt.
        /// </summary>
        private static void DeriveKeys(byte[] secret, byte[] salt, out byte[] enc, out byte[] mac)
        {
            byte[] info = Encoding.ASCII.GetBytes("DALMEVIK-file-v1");
            byte[] prk;
            using (var ex = new HMACSHA256(salt)) prk = ex.ComputeHash(secret);
            using (var e = new HMACSHA256(prk))
            {
                byte[] m1 = new byte[info.Length + 1];
                Buffer.BlockCopy(info, 0, m1, 0, info.Length); m1[info.Length] = 1;
                enc = e.ComputeHash(m1);
                byte[] m2 = new byte[MacSize + info.Length + 1];
                Buffer.BlockCopy(enc, 0, m2, 0, MacSize);
                Buffer.BlockCopy(info, 0, m2, MacSize, info.Length); m2[m2.Length - 1] = 2;
                mac = e.ComputeHash(m2);
            }
        }

        /// <summary>Writes a version 2 file. Uses the public key, the vault stays locked.</summary>
        public static byte[] Encrypt(Stream input, Stream output, VaultKeys keys)
        {
            // A fresh 32-byte secret for each file, so no two files share body keys even under the
            // same vault key.
            byte[] fileKey = Secrets.Random(MacSize);
            byte[] wrapped;
            using (RSA rsa = keys.OpenPublic())
                wrapped = rsa.Encrypt(fileKey, RSAEncryptionPadding.OaepSHA256);
            byte[] salt = Secrets.Random(32);
            byte[] iv = Secrets.Random(16);
            byte[] enc, mac;
            DeriveKeys(fileKey, salt, out enc, out mac);

            byte[] header = new byte[V2Fixed + wrapped.Length];
            Buffer.BlockCopy(Magic, 0, header, 0, 8);
            header[8] = 2;
            // Stored little-endian: 384 is 0x0180, so byte 12 holds 0x80 and byte 13 holds 0x01.
            header[12] = (byte)(wrapped.Length & 0xFF); header[13] = (byte)((wrapped.Length >> 8) & 0xFF);
            // The key id lets Prepare tell that a file was made under another vault key.
            Buffer.BlockCopy(VaultKey.KeyId(keys.PublicXml), 0, header, 14, 8);
            Buffer.BlockCopy(salt, 0, header, 22, 32);
            Buffer.BlockCopy(iv, 0, header, 54, 16);
            Buffer.BlockCopy(wrapped, 0, header, V2Fixed, wrapped.Length);
            WriteBody(input, output, header, enc, mac, iv);
            // Returned so the caller can run VerifyWritten without unlocking the private key.
            return fileKey;
        }

        /// <summary>Re-reads what was just written and checks its joint integrity before declaring the file safe.</summary>
        public static string VerifyWritten(Stream written, byte[] fileKey)
        {
            // 118 bytes is the smallest a version 2 file can be without its wrapped key: the fixed
            // header, one cipher block and the MAC.
            if (written.Length < V2Fixed + 16 + MacSize) return "fichier écrit incomplet";
            byte[] header = new byte[V2Fixed];
            written.Position = 0;
            // Only the fixed part is read, to get the salt; the wrapped key and body are still
            // covered because CheckMac hashes from offset 0.
            ReadFull(written, header);
            for (int i = 0; i < 8; i++) if (header[i] != Magic[i]) return "en-tête inattendu";
            if (header[8] != 2) return "version inattendue";
            byte[] salt = new byte[32];
            Buffer.BlockCopy(header, 22, salt, 0, 32);
            byte[] enc, mac;
            DeriveKeys(fileKey, salt, out enc, out mac);
            // Nothing is decrypted here: a matching MAC shows that the header, wrapped key and
            // ciphertext were stored exactly as they were hashed.
            return CheckMac(written, mac);
        }

        /// <summary>
        /// Encrypt-then-MAC: the HMAC absorbs the header and then each ciphertext chunk exactly as
        /// written, and the tag goes last, covering every byte before it.
        /// </summary>
        private static void WriteBody(Stream input, Stream output, byte[] header, byte[] enc, byte[] macKey, byte[] iv)
        {
            using (var hm = new HMACSHA256(macKey))
            using (Aes aes = VaultKey.NewAes(enc, iv))
            using (ICryptoTransform tr = aes.CreateEncryptor())
            {
                output.Write(header, 0, header.Length);
                // Hashing the header too means any change to the salt, IV, key id or wrapped key
                // breaks the tag.
                hm.TransformBlock(header, 0, header.Length, null, 0);
                byte[] buf = new byte[Chunk];
                byte[] outBuf = new byte[Chunk + 32];
                while (true)
                {
                    // A short read marks the end of input, so only the last, possibly empty, chunk
                    // goes through TransformFinalBlock, which adds PKCS7 padding. Example: 100000
                    // bytes give one full 65536-byte chunk, then 34464 bytes padded to 34480, for
                    // 100016 bytes of ciphertext; an empty input still yields one 16-byte block.
                    int n = ReadFull(input, buf);
                    if (n == Chunk) { int w = tr.TransformBlock(buf, 0, n, outBuf, 0); output.Write(outBuf, 0, w); hm.TransformBlock(outBuf, 0, w, null, 0); }
                    else { byte[] last = tr.TransformFinalBlock(buf, 0, n); output.Write(last, 0, last.Length); hm.TransformBlock(last, 0, last.Length, null, 0); break; }
                }
                // Finalising with an empty block makes Hash available; its 32 bytes are appended
                // after the body.
                hm.TransformFinalBlock(new byte[0], 0, 0);
                output.Write(hm.Hash, 0, MacSize);
            }
            output.Flush();
        }

        /// <summary>0 = not an "DALMEVIK" file, 1 = legacy format, 2 = hybrid format.</summary>
        public static int VersionOf(Stream input)
        {
            // Both layouts keep the magic in bytes 0 to 7 and the version at byte 8; any version
            // byte is returned as is, and Prepare refuses unknown values.
            if (input.Length < 16) return 0;
            byte[] hdr = new byte[16];
            input.Position = 0;
            ReadFull(input, hdr);
            for (int i = 0; i < 8; i++) if (hdr[i] != Magic[i]) return 0;
            return hdr[8];
        }

        /// <summary>
        /// Runs the header checks, the key unwrap and the MAC check without producing plaintext;
        /// null means the file would open.
        /// </summary>
        public static string Verify(Stream input, VaultKeys keys)
        {
            byte[] enc, macKey, iv; int headerSize;
            string err = Prepare(input, keys, out enc, out macKey, out iv, out headerSize);
            if (err != null) return err;
            return CheckMac(input, macKey);
        }

        public static void Decrypt(Stream input, Stream output, VaultKeys keys)
        {
            byte[] enc, macKey, iv; int headerSize;
            string err = Prepare(input, keys, out enc, out macKey, out iv, out headerSize);
            // The MAC is checked over the whole file first, so a tampered file throws before any
            // plaintext reaches the output.
            if (err == null) err = CheckMac(input, macKey);
            if (err != null) throw new CryptographicException("Ouverture refusée : " + err + ".");
            // The ciphertext length excludes the header and the trailing tag, so the tag never
            // enters the decryptor; Prepare has already made this length a multiple of 16.
            long ctLen = input.Length - headerSize - MacSize;
            input.Position = headerSize;
            using (Aes aes = VaultKey.NewAes(enc, iv))
            using (ICryptoTransform tr = aes.CreateDecryptor())
            {
                byte[] buf = new byte[Chunk];
                byte[] outBuf = new byte[Chunk + 32];
                while (ctLen > 0)
                {
                    int n = ReadFull(input, buf, (int)Math.Min(buf.Length, ctLen));
                    ctLen -= n;
                    // Only the last slice goes through TransformFinalBlock, which strips the PKCS7
                    // padding.
                    if (ctLen == 0) { byte[] last = tr.TransformFinalBlock(buf, 0, n); output.Write(last, 0, last.Length); }
                    else { int w = tr.TransformBlock(buf, 0, n, outBuf, 0); output.Write(outBuf, 0, w); }
                }
            }
            output.Flush();
        }

        /// <summary>Shared checks on the header; leaves 'macKey' and 'iv' ready.</summary>
        private static string Prepare(Stream input, VaultKeys keys, out byte[] enc, out byte[] macKey, out byte[] iv, out int headerSize)
        {
            // All outputs are set first so that every early return leaves them defined; iv is
            // filled only on success.
            enc = macKey = null; iv = new byte[16]; headerSize = 0;
            if (keys == null) return "aucune clé de coffre disponible";
            // 120 bytes is the smallest version 1 file (72-byte header, one block and the MAC);
            // this check runs before the version is known.
            if (input.Length < V1Header + 16 + MacSize) return "fichier .myv tronqué ou invalide";
            int ver = Myv.VersionOf(input);
            if (ver == 0) return "ce fichier n'est pas un fichier du coffre DALMEVIK";
            if (ver == 1) return PrepareV1(input, keys, out enc, out macKey, out iv, out headerSize);
            if (ver != 2) return "version de fichier non prise en charge (mettez Oblivio à jour)";

            byte[] head = new byte[V2Fixed];
            input.Position = 0; ReadFull(input, head);
            int klen = head[12] | (head[13] << 8);
            // The wrapped key must be 64 to 2048 bytes and fit in the file with one block and the
            // MAC; klen 384, for example, needs at least 70 + 384 + 16 + 32 = 502 bytes.
            if (klen < 64 || klen > 2048 || input.Length < V2Fixed + klen + 16 + MacSize) return "fichier .myv tronqué ou invalide";
            headerSize = V2Fixed + klen;
            // CBC ciphertext must consist of whole 16-byte blocks; any other length cannot
            // decrypt.
            if ((input.Length - headerSize - MacSize) % 16 != 0) return "fichier .myv tronqué ou invalide";

            // A different identifier is only refused outright when no private key is at hand;
            // otherwise the RSA unwrap decides.
            byte[] want = VaultKey.KeyId(keys.PublicXml);
            bool sameKey = true;
            for (int i = 0; i < 8; i++) if (head[14 + i] != want[i]) { sameKey = false; break; }
            if (!sameKey && keys.PrivateXml == null) return "fichier chiffré avec une autre clé de coffre";
            // Checked before the unwrap, so a locked vault reports itself instead of showing up as
            // a wrong key.
            if (!keys.IsUnlocked) return "coffre verrouillé";

            byte[] wrapped = new byte[klen];
            input.Position = V2Fixed; ReadFull(input, wrapped);
            byte[] fileKey; RSA priv;
            // Any CryptographicException from the OAEP unwrap, as when the private key does not
            // match the wrapping key, is reported as another vault key.
            try { using (priv = keys.OpenPrivate()) fileKey = priv.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256); }
            catch (VaultLockedException) { return "coffre verrouillé"; }
            catch (CryptographicException) { return "fichier chiffré avec une autre clé de coffre"; }

            byte[] salt = new byte[32];
            Buffer.BlockCopy(head, 22, salt, 0, 32);
            Buffer.BlockCopy(head, 54, iv, 0, 16);
            // The same secret and salt as at encryption, so DeriveKeys returns the same AES and
            // MAC keys.
            DeriveKeys(fileKey, salt, out enc, out macKey);
            return null;
        }

        /// <summary>
        /// Version 1 files carry no wrapped key: the legacy master secret itself goes into
        /// DeriveKeys.
        /// </summary>
        private static string PrepareV1(Stream input, VaultKeys keys, out byte[] enc, out byte[] macKey, out byte[] iv, out int headerSize)
        {
            enc = macKey = null; iv = new byte[16]; headerSize = V1Header;
            // An unlocked vault without a legacy secret cannot have made this file, while a locked
            // one may hold that secret behind the lock.
            if (keys.LegacyMaster == null)
                return keys.IsUnlocked ? "fichier chiffré avec une autre clé de coffre" : "coffre verrouillé";
            if ((input.Length - V1Header - MacSize) % 16 != 0) return "fichier .myv tronqué ou invalide";
            byte[] header = new byte[V1Header];
            input.Position = 0; ReadFull(input, header);
            byte[] want = VaultKey.KeyId(keys.LegacyMaster);
            // Key id bytes 16 to 23 are compared with the HMAC-based KeyId of the legacy secret; a
            // mismatch stops here, since no unwrap exists to decide.
            for (int i = 0; i < 8; i++)
                if (header[16 + i] != want[i]) return "fichier chiffré avec une autre clé de coffre";
            byte[] salt = new byte[32];
            Buffer.BlockCopy(header, 24, salt, 0, 32);
            // The salt sits at 24 to 55 and the IV at 56 to 71, after the magic, the 8-byte
            // version field and the key id.
            Buffer.BlockCopy(header, 24 + 32, iv, 0, 16);
            DeriveKeys(keys.LegacyMaster, salt, out enc, out macKey);
            return null;
        }

        private static string CheckMac(Stream input, byte[] macKey)
        {
            using (var hm = new HMACSHA256(macKey))
            {
                // Hashing starts at offset 0, so header and ciphertext are both covered, and the
                // stream is left on the 32-byte tag.
                input.Position = 0;
                long bodyLen = input.Length - MacSize;
                byte[] buf = new byte[Chunk];
                while (bodyLen > 0)
                {
                    int r = input.Read(buf, 0, (int)Math.Min(buf.Length, bodyLen));
                    // A stream that ends early returns an error instead of a MAC over fewer bytes.
                    if (r <= 0) return "lecture incomplète";
                    hm.TransformBlock(buf, 0, r, null, 0);
                    bodyLen -= r;
                }
                hm.TransformFinalBlock(new byte[0], 0, 0);
                byte[] mac = new byte[MacSize];
                ReadFull(input, mac);
                // Both tags are turned into hex and compared through Secrets.FixedEquals; null is
                // returned only on a match.
                if (!Secrets.FixedEquals(Hex.Of(hm.Hash), Hex.Of(mac))) return "signature invalide : fichier altéré";
            }
            return null;
        }

        private static int ReadFull(Stream s, byte[] buf) { return ReadFull(s, buf, buf.Length); }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; the result is below count
        /// only when the stream ends, which callers treat as end of input.
        /// </summary>
        private static int ReadFull(Stream s, byte[] buf, int count)
        {
            int off = 0;
            while (off < count)
            {
                int r = s.Read(buf, off, count - off);
                if (r <= 0) break;
                off += r;
            }
            return off;
        }
    }
}
