namespace NormeFen
{
    // Les réglages enregistrent ces valeurs par leur numéro : ils restent fixes.

    public enum Scope { Files = 0, InactiveFolders = 1 }

    /// <summary>Même ordre que les éléments de AgeUnitCombo.</summary>
    public enum AgeUnit { Days = 0, Months = 1, Years = 2 }

    /// <summary>Même ordre que les éléments de DateBasisCombo.</summary>
    public enum DateBasis { Modified = 0, Created = 1, Accessed = 2 }

    public enum EraseMethod { Secure = 0, Permanent = 1, RecycleBin = 2 }

    public enum Frequency { Daily = 0, Weekly = 1, Monthly = 2 }

    public enum MsgKind { Info, Success, Warning, Error }
}
