namespace CharacterProfile
{
    /// <summary>
    /// Archive v0 boundary markers for ped customization data.
    /// </summary>
    internal static class PedCustomizationDataBoundary
    {
        /// <summary>
        /// Constant string only; nothing in these records reads it.
        /// </summary>
        public const string Purpose = "Ped customization data boundary";
    }

    /// <summary>
    /// Archive v0 boundary markers for vehicle tuning data.
    /// </summary>
    internal static class VehicleTuningDataBoundary
    {
        public const string Purpose = "Vehicle tuning data boundary";
    }

    /// <summary>
    /// Archive v0 boundary markers for outfit/accessory data.
    /// </summary>
    internal static class OutfitAccessoryDataBoundary
    {
        public const string Purpose = "Outfit/accessory data boundary";
    }

    /// <summary>
    /// Archive v0 reserved role slots for CharacterProfile.
    /// </summary>
    internal static class ArchiveV0CharacterProfilePadding1
    {
        /// <summary>
        /// The reserved slot classes hold a purpose string and no members.
        /// </summary>
        public const string Purpose = "Archive v0 reserved role slot 1 for CharacterProfile";
    }

    internal static class ArchiveV0CharacterProfilePadding2
    {
        public const string Purpose = "Archive v0 reserved role slot 2 for CharacterProfile";
    }

    internal static class ArchiveV0CharacterProfilePadding3
    {
        public const string Purpose = "Archive v0 reserved role slot 3 for CharacterProfile";
    }
}
