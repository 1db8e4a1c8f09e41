using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace NormeFen
{
    /// <summary>Un fichier du plan, avec ses empreintes pour la re-vérification à l'élimination.</summary>
    public sealed class FileEntry
    {
        public string Path;
        public long Size;
        /// <summary>
        /// Recorded at scan time so the file can be checked for changes before it is removed.
        /// </summary>
        public long LastWriteUtcTicks;
        public bool ReadOnly;
    }

    /// <summary>
    /// Une ligne du plan. En mode Fichiers, une ligne = un fichier ; en mode Dossiers, une ligne = un
    /// dossier inactif complet (Files et Dirs) : on ne supprime jamais partiellement un dossier sans le dire.
    /// </summary>
    public sealed class PlanItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsFolder { get; set; }              // dossier complet (mode Dossiers)
        public string FullPath { get; set; }
        public string RelativePath { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Converted to local time for display, while the age comparison uses UTC.
        /// </summary>
        public DateTime Date { get; set; }              // date locale de référence (la plus récente pour un dossier)
        public int FileCount { get; set; }              // nombre de fichiers concernés (1 pour un fichier)
        public string Note { get; set; }                // précision affichée dans le détail (dossier complet)
        /// <summary>
        /// Holds exactly one entry in Files mode; in Folders mode it lists every file to remove,
        /// protected ones excepted.
        /// </summary>
        public List<FileEntry> Files { get; set; }      // fichiers concernés (dossier complet)
        /// <summary>
        /// Empty in Files mode; in Folders mode it is ordered deepest first so each folder is
        /// emptied before its parent.
        /// </summary>
        public List<string> Dirs { get; set; }          // dossiers à supprimer (dossier complet)

        bool include = true;
        public bool Include
        {
            get { return include; }
            set
            {
                // Raises the notification only on a real change, which avoids redundant UI
                // refreshes.
                if (include == value) return;
                include = value;
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("Include"));
            }
        }

        public string SizeText { get { return Fmt.Bytes(Size); } }
        public string DateText { get { return Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture); } }

        /// <summary>Glyphe Fluent : fichier / dossier.</summary>
        public string Glyph { get { return IsFolder ? "\uE8B7" : "\uE8A5"; } }
        /// <summary>Ligne de détail sous le nom : dossier complet, protection de fichiers, précision.</summary>
        public string Detail
        {
            get
            {
                string baseDetail = SizeText + " · " + (IsFolder ? "dernière activité le " : "") + DateText;
                if (IsFolder) baseDetail += " · " + Fmt.Count(FileCount) + " fichier(s)";
                if (!string.IsNullOrEmpty(Note)) baseDetail += " · " + Note;
                return baseDetail;
            }
        }
    }

    /// <summary>Plan d'élimination produit par l'analyse, à lire et relire avant toute exécution.</summary>
    public sealed class Plan
    {
        public PurgeRule Rule;
        public string Root;
        public DateTime CreatedUtc;
        public int ScannedFiles;
        public int SkippedLinks;
        public int SkippedHidden;
        public int SkippedReadOnly;
        public int Inaccessible;
        /// <summary>
        /// Folders mode only: each such folder is counted here and also explained in Notices.
        /// </summary>
        public int ExcludedFolders;                    // dossiers écartés entièrement (lien, élément inaccessible ou illisible)
        public bool Truncated;
        public List<PlanItem> Items = new List<PlanItem>();
        public List<string> Notices = new List<string>();
    }
}
