/*
 * Holds the per-vault state shown in a bound list and the per-document data for the Vaults page.
 * Each setter of Online, Encrypted and Pending raises PropertyChanged, even when the value is
 * unchanged, so the list updates when counts are refreshed after display. Path raises nothing, and
 * Name is derived from it. VaultDoc is plain data with formatted text for size and date.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace NormeFen
{
    /// <summary>État d'un coffre dans la liste ; ses valeurs changent après l'affichage (AppShell.RefreshStatus).</summary>
    public sealed class VaultStatus : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        bool online;
        int encrypted, pending;

        public string Path { get; set; }
        public string Name { get { return System.IO.Path.GetFileName(PathGuard.Trim(Path)); } }
        public bool Online { get { return online; } set { online = value; Changed("Online"); } }
        public int Encrypted { get { return encrypted; } set { encrypted = value; Changed("Encrypted"); } }
        public int Pending { get { return pending; } set { pending = value; Changed("Pending"); } }

        void Changed(string name)
        {
            // Copying the handler first keeps it from becoming null between the check and the
            // call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Un document chiffré de la page Coffres.</summary>
    public sealed class VaultDoc
    {
        public string Name { get; set; }
        public string Folder { get; set; }
        public string FullPath { get; set; }
        public long Size { get; set; }
        public DateTime Modified { get; set; }

        public string SizeText { get { return Fmt.Bytes(Size); } }
        /// <summary>
        /// Uses the invariant culture so the day-first format does not depend on the user's
        /// regional settings.
        /// </summary>
        public string DateText { get { return Modified.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture); } }
    }
}
