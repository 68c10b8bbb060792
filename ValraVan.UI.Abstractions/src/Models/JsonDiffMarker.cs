namespace ValraVan.UI.Abstractions.Models
{
    /// <summary>Marker semantics matching the pre-migration UI's renderJsonLine contract:
    /// Same → both leaves identical; LeftOnly → '-'; RightOnly → '+'.</summary>
    public enum JsonDiffMarker
    {
        /// <summary>
        /// Values are explicit so stored or serialized markers keep their meaning if members are
        /// reordered.
        /// </summary>
        Same = 0,
        LeftOnly = 1,
        RightOnly = 2
    }
}
