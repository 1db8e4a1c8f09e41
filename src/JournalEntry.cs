using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace NormeFen
{
    /// <summary>Une entrée du journal scellé ; Mac et Valid sont posés après la sérialisation.</summary>
    [DataContract]
    public sealed class JournalEntry
    {
        [DataMember(Order = 1)] public string Id;
        [DataMember(Order = 2)] public string Kind { get; set; }    // « purge », « securite » ; propriétés : liées par la liste
        [DataMember(Order = 3)] public string Utc;
        [DataMember(Order = 4)] public string User;
        [DataMember(Order = 5)] public string Machine;
        [DataMember(Order = 6)] public string App;
        [DataMember(Order = 7)] public string Rule;
        [DataMember(Order = 8)] public string Purpose;
        [DataMember(Order = 9)] public string Root;
        [DataMember(Order = 10)] public string Criteria;
        [DataMember(Order = 11)] public string Method { get; set; }
        [DataMember(Order = 12)] public int Files;
        [DataMember(Order = 13)] public int Dirs;
        [DataMember(Order = 14)] public long Bytes;
        [DataMember(Order = 15)] public int Failed;
        [DataMember(Order = 16)] public int Changed;
        [DataMember(Order = 17)] public bool Canceled;
        [DataMember(Order = 18)] public string Trigger;             // « planifiée », « refusée »
        [DataMember(Order = 19)] public string Message;
        [DataMember(Order = 20)] public int ProofCount;
        [DataMember(Order = 21)] public string ProofSha256;

        public string Mac;
        public bool Valid;

        public DateTime LocalTime
        {
            get
            {
                DateTime d;
                return DateTime.TryParse(Utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out d)
                    ? d.ToLocalTime() : DateTime.MinValue;
            }
        }

        public string DateText { get { return LocalTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture); } }

        // Colonnes de la liste du journal.
        public string Subject { get { return string.IsNullOrEmpty(Rule) ? (Message ?? (Kind == "purge" ? "Purge ponctuelle" : "")) : Rule; } }
        public string CountsText { get { return Kind == "purge" ? Fmt.Count(Files) + " fichier(s) · " + Fmt.Bytes(Bytes) : ""; } }
        public string ValidText { get { return Valid ? "Intègre" : "Altérée"; } }
    }

    public sealed class JournalCheck
    {
        public bool Ok;
        public string Message;
        public int Count;
    }
}
