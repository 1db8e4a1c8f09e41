/*
 * Keeps an append-only audit log in which each line is a hex HMAC-SHA256 followed by a JSON entry,
 * and each MAC covers the previous line's MAC plus this payload, so the lines form a chain. Append
 * can first write a side file of keyed path fingerprints and record its count and SHA-256 in the
 * entry, then appends the line and rewrites a protected head seal holding the line count and
 * latest MAC. Read replays the chain from the genesis value, checks proof files and compares the
 * seal, and FindProof and Certificate work from its output. Append and Read share one lock, and
 * every MAC uses the key loaded in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NormeFen
{
    // Journal d'audit horodaté et scellé.
    //
    //   * Chaque entrée porte un HMAC-SHA256 chaîné sur l'entrée précédente :
    //     toute modification ou suppression d'une ligne rompt la chaîne, ET l'entrée la
    //     plus récente est scellée dans journal.head — la suppression des dernières
    //     lignes est donc elle-même détectée.
    //   * Chaque entrée contient l'utilisateur, la machine, la version du programme et
    //     l'heure UTC.
    //   * Les noms de fichiers effacés peuvent être listés sous forme d'EMPREINTES HMAC :
    //     le journal prouve qu'un chemin précis a été traité, sans divulguer en clair
    //     les noms de fichiers.
    public sealed class Journal
    {
        /// <summary>
        /// Used as the previous MAC when computing and checking the first line, giving it the same
        /// 64-character shape as a real MAC.
        /// </summary>
        private const string Genesis =
            "0000000000000000000000000000000000000000000000000000000000000000";
        /// <summary>
        /// The same value is given to Protect in Append and Unprotect in Read, so the head seal can
        /// be read back only while both agree.
        /// </summary>
        private const string KeyPurpose = "DALMEVIK.Purge.Journal.v1";

        private readonly string dir;
        private readonly byte[] key;
        /// <summary>
        /// Serializes Append and Read within this instance, so the sequence of reading the last
        /// line, appending and rewriting the seal cannot interleave.
        /// </summary>
        private readonly object sync = new object();

        public Journal(string dir)
        {
            this.dir = dir;
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(ProofDir);
            // Every chain MAC and path fingerprint depends on this key, so with a different key
            // file every existing line and proof list would fail to match.
            key = Secrets.LoadOrCreateKey(Path.Combine(dir, "journal.key"), KeyPurpose);
        }

        private string JournalPath { get { return Path.Combine(dir, "journal.log"); } }
        private string HeadPath { get { return Path.Combine(dir, "journal.head"); } }
        private string ProofDir { get { return Path.Combine(dir, "preuves"); } }

        public static string AppVersion { get { return "Oblivio " + AppInfo.Version; } }

        public JournalEntry NewEntry(string kind)
        {
            return new JournalEntry
            {
                Kind = kind,
                Utc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                User = Environment.UserDomainName + "\\" + Environment.UserName,
                Machine = Environment.MachineName,
                App = AppVersion
            };
        }

        // Écrit l'entrée (avec ou sans liste de preuve) et la scelle.
        public void Append(JournalEntry e, IList<string> erasedPaths)
        {
            lock (sync)
            {
                // The Id is a local timestamp, a dash and six hex digits from three random bytes,
                // and it also names the proof file, which Read and FindProof rebuild from it.
                e.Id = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Hex.Of(Secrets.Random(3));

                // Liste de preuve : empreintes HMAC-SHA256 des chemins effacés (un par ligne)
                if (erasedPaths != null && erasedPaths.Count > 0)
                {
                    string filePath = Path.Combine(ProofDir, e.Id + ".lst");
                    using (StreamWriter sw = new StreamWriter(filePath, false, new UTF8Encoding(false)))
                    {
                        foreach (string p in erasedPaths)
                        {
                            sw.WriteLine(ProofHash(p));
                        }
                    }
                    // Count and file hash are set before serialization, so they are covered by the
                    // entry's MAC, and Read recomputes the hash to detect a changed proof file.
                    e.ProofCount = erasedPaths.Count;
                    e.ProofSha256 = Secrets.Sha256File(filePath);
                }

                string payload = Json.Serialize(e);

                // The whole log is read on each append to get the last MAC and the line count that
                // the head seal records.
                string[] existing = File.Exists(JournalPath) ? File.ReadAllLines(JournalPath) : new string[0];
                string prev = Genesis;
                if (existing.Length > 0)
                {
                    string last = existing[existing.Length - 1];
                    // The previous MAC is the text before the first space; a last line with no
                    // space gives Max(0, -1) = 0, so prev becomes empty.
                    prev = last.Substring(0, Math.Max(0, last.IndexOf(' ')));
                }
                string mac = Mac(prev, payload);

                using (FileStream fs = new FileStream(JournalPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // Read accepts a line only when its first space is at index 64 and splits the
                    // file on newlines, so the MAC must be 64 characters and the payload a single
                    // line.
                    byte[] line = Encoding.UTF8.GetBytes(mac + " " + payload + "\n");
                    fs.Write(line, 0, line.Length);
                    // Flushing to disk before the seal is rewritten keeps the seal from naming a
                    // line that has not yet reached the disk.
                    fs.Flush(true);
                }

                // Sceau de tête : protège la fin de la chaîne contre la suppression.
                Secrets.WriteAtomic(HeadPath,
                    Secrets.Protect(Encoding.UTF8.GetBytes((existing.Length + 1) + "|" + mac), KeyPurpose));

                // The seal now holds the previous line count plus one and this MAC, for example
                // "4|" followed by the MAC after a fourth line, which is exactly what Read
                // rebuilds. The entry object is marked only once both writes have succeeded.
                e.Mac = mac;
                e.Valid = true;
            }
        }

        private string Mac(string prev, string payload)
        {
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                // The newline between prev and payload keeps their boundary fixed in the hashed
                // text.
                return Hex.Of(h.ComputeHash(Encoding.UTF8.GetBytes(prev + "\n" + payload)));
            }
        }

        // Empreinte HMAC d'un chemin, pour la liste de preuve (chemin complet normalisé,
        // en majuscules). Connaître la clef suffit à reconnaître un fichier connu, sans
        // rendre son nom visible à un tiers.
        public string ProofHash(string path)
        {
            // Surrounding whitespace and quotes are trimmed, the path is made absolute and
            // upper-cased invariantly, so the same file written with different casing or quoting
            // yields the same fingerprint.
            string normalized = PathGuard.Trim(Path.GetFullPath(path.Trim().Trim('"'))).ToUpperInvariant();
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                // The "path:" prefix keeps fingerprint inputs distinct from chain MAC inputs,
                // which use the same key.
                return Hex.Of(h.ComputeHash(Encoding.UTF8.GetBytes("path:" + normalized)));
            }
        }

        // Retourne les entrées (plus récente d'abord) et vérifie la chaîne + la tête scellée.
        public List<JournalEntry> Read(out JournalCheck check)
        {
            // Ok starts true, and every later failure is guarded by check.Ok, so only the first
            // problem found sets the message.
            check = new JournalCheck { Ok = true };
            List<JournalEntry> list = new List<JournalEntry>();
            lock (sync)
            {
                string[] lines = File.Exists(JournalPath) ? File.ReadAllLines(JournalPath) : new string[0];

                string prev = Genesis;
                bool chain = true;
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    int sep = line.IndexOf(' ');
                    JournalEntry e = null;
                    bool ok = false;
                    // A line whose first space is not at index 64 leaves prev unchanged and is
                    // reported as unreadable.
                    if (sep == 64)
                    {
                        string mac = line.Substring(0, 64);
                        string pay = line.Substring(65);
                        // Once the chain has broken, later lines are never marked valid, even when
                        // their own MAC matches.
                        ok = chain && Secrets.FixedEquals(mac, Mac(prev, pay));
                        try { e = Json.Deserialize<JournalEntry>(Encoding.UTF8.GetBytes(pay)); }
                        catch (Exception) { e = null; }
                        // prev advances to the stored MAC even when it does not verify, so the
                        // seal check compares against the last line as written.
                        prev = mac;
                        if (e != null) e.Mac = mac;
                    }
                    if (e == null)
                    {
                        e = new JournalEntry { Kind = "?", Message = "Ligne illisible" };
                        ok = false;
                    }

                    // Liste de preuve : son empreinte doit correspondre, sinon la ligne
                    // est altérée/substituée.
                    if (ok && e.ProofCount > 0)
                    {
                        string pf = Path.Combine(ProofDir, e.Id + ".lst");
                        // A missing ProofSha256 compares against an empty string and fails.
                        ok = File.Exists(pf) && Secrets.FixedEquals(Secrets.Sha256File(pf), e.ProofSha256 ?? "");
                        if (!ok && check.Ok)
                        {
                            check.Ok = false;
                            check.Message = "Le fichier de preuve de l'opération " + e.Id + " est absent ou modifié.";
                        }
                    }
                    if (!ok)
                    {
                        if (chain && check.Ok)
                        {
                            check.Ok = false;
                            // The entry number is one-based, so a failure on the third line
                            // reports n° 3.
                            check.Message = "Rupture de la chaîne d'intégrité à l'entrée n° " + (i + 1) + ".";
                        }
                    }
                    if (!ok) chain = false;
                    e.Valid = ok;
                    list.Add(e);
                }
                // Count includes unreadable and invalid lines, matching the raw line count stored
                // in the seal.
                check.Count = lines.Length;

                // Contrôle du sceau de tête : la suppression de la dernière entrée
                // ne peut pas laisser la chaîne "valide" à elle seule.
                if (File.Exists(HeadPath))
                {
                    try
                    {
                        string head = Encoding.UTF8.GetString(Secrets.Unprotect(Secrets.ReadSmall(HeadPath, 4096), KeyPurpose));
                        // The expected seal text is line count, a bar and the last MAC; an empty
                        // log with a seal file expects "0|" followed by the genesis value.
                        string expected = lines.Length + "|" + prev;
                        if (!Secrets.FixedEquals(head, expected) && check.Ok)
                        {
                            check.Ok = false;
                            check.Message = "Des entrées récentes ont été supprimées ou le journal a été remplacé.";
                        }
                    }
                    catch (Exception)
                    {
                        if (check.Ok)
                        {
                            check.Ok = false;
                            check.Message = "Le sceau du journal est illisible ou altéré.";
                        }
                    }
                }
                else if (lines.Length > 0 && check.Ok)
                {
                    check.Ok = false;
                    check.Message = "Le sceau du journal est manquant.";
                }
            }

            if (check.Ok)
                check.Message = check.Count == 0 ? "Journal vide." : "Intégrité vérifiée : " + check.Count + " entrée(s) scellée(s).";

            // Lines were processed oldest first to follow the chain, so the list is reversed to
            // return the newest entry first.
            list.Reverse();
            return list;
        }

        // Les opérations dont la liste de preuve contient ce chemin.
        public List<JournalEntry> FindProof(string path)
        {
            List<JournalEntry> found = new List<JournalEntry>();
            // The queried path is normalized and fingerprinted exactly as in Append, so only the
            // same key and the same normalized path can match a stored line.
            string wanted = ProofHash(path);
            JournalCheck check;
            // The integrity result is not consulted, so matches are returned newest first whether
            // or not their entries verified.
            List<JournalEntry> entries = Read(out check);
            foreach (JournalEntry e in entries)
            {
                // Entries without a proof list or without an Id have no proof file to search.
                if (e.ProofCount == 0 || string.IsNullOrEmpty(e.Id)) continue;
                string pf = Path.Combine(ProofDir, e.Id + ".lst");
                if (!File.Exists(pf)) continue;
                foreach (string h in File.ReadLines(pf))
                {
                    if (Secrets.FixedEquals(h, wanted))
                    {
                        found.Add(e);
                        break;
                    }
                }
            }
            return found;
        }

        // Certificat d'effacement (document preuve, pas un simple CSV)
        public string Certificate(JournalEntry e, JournalCheck check, string exeSha256)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("CERTIFICAT D'EFFACEMENT DE DONNÉES — Oblivio");
            sb.AppendLine(new string('=', 60));
            sb.AppendLine("Opération n°       : " + e.Id);
            sb.AppendLine("Date (UTC)         : " + e.Utc);
            sb.AppendLine("Date (locale)      : " + e.LocalTime.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("Opérateur          : " + e.User + " sur " + e.Machine);
            sb.AppendLine("Règle              : " + (string.IsNullOrEmpty(e.Rule) ? "(purge ponctuelle)" : e.Rule));
            // Only a trigger equal to "planifiée" is described as automatic; any other value,
            // including null, is printed as manual.
            sb.AppendLine("Déclenchement      : " + (e.Trigger == "planifiée" ? "automatique (tâche planifiée Windows)" : "manuel, après aperçu et confirmation"));
            // Line breaks in the purpose are replaced by spaces to keep it on one certificate
            // line.
            sb.AppendLine("Motif / finalité   : " + (string.IsNullOrEmpty(e.Purpose) ? "(non renseigné)" : e.Purpose.Replace("\r", " ").Replace("\n", " ")));
            sb.AppendLine("Dossier traité     : " + e.Root);
            sb.AppendLine("Critères           : " + e.Criteria);
            sb.AppendLine("Méthode            : " + e.Method);
            sb.AppendLine();
            sb.AppendLine("Fichiers effacés   : " + Fmt.Count(e.Files) + " (" + Fmt.Bytes(e.Bytes) + ")");
            sb.AppendLine("Dossiers supprimés : " + Fmt.Count(e.Dirs));
            sb.AppendLine("Échecs             : " + Fmt.Count(e.Failed));
            sb.AppendLine("Modifiés, conservés: " + Fmt.Count(e.Changed));
            if (e.Canceled) sb.AppendLine("Statut             : interrompu par l'opérateur");
            sb.AppendLine();
            sb.AppendLine("Preuves            : " + e.ProofCount + " empreinte(s) HMAC-SHA256 des chemins effacés");
            sb.AppendLine("Empreinte preuves  : " + (e.ProofSha256 ?? "-"));
            sb.AppendLine("Sceau de l'entrée  : " + e.Mac);
            sb.AppendLine("Intégrité journal  : " + (e.Valid && check.Ok ? "VÉRIFIÉE" : "NON VÉRIFIÉE — " + check.Message));
            sb.AppendLine("Logiciel           : " + e.App);
            sb.AppendLine("SHA-256 exécutable : " + exeSha256);
            sb.AppendLine();
            sb.AppendLine("Les noms des fichiers effacés ne figurent pas dans ce certificat (minimisation des données).");
            sb.AppendLine("Un chemin précis peut être vérifié dans Oblivio › Journal › Vérifier un effacement.");
            // The SSD note is added only when the method text starts with "Effacement sécurisé",
            // compared ordinally.
            if (e.Method != null && e.Method.StartsWith("Effacement sécurisé", StringComparison.Ordinal))
                sb.AppendLine("Note : sur SSD, l'écrasement logique n'atteint pas toutes les cellules ; le chiffrement du disque (BitLocker) complète la mesure.");
            return sb.ToString();
        }
    }
}
