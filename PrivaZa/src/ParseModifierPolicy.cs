namespace PrivaZa
{
    // Declares which config loading and merge behaviors an SolmetixStandard-based config module supports.
    public sealed class ParseModifierPolicy
    {
        public bool HasPrimaryJson { get; set; } = true;

        public bool IsAddonable { get; set; }

        public bool IsMultiJsonMod { get; set; }

        public string PrimaryJsonFileName { get; set; }

        public string AddonFolderName { get; set; }

        public string MultiJsonFolderName { get; set; }

        /// <summary>
        /// Whether the loader also searches the subfolders of the addon and multi-JSON folders.
        /// </summary>
        public bool RecursiveFolderSearch { get; set; }

        /// <summary>
        /// Default matches every JSON file.
        /// </summary>
        public string FilePattern { get; set; } = "*.json";

        public DuplicateRulePolicy DuplicateRulePolicy { get; set; }

        public MergeMode MergeMode { get; set; }

        public bool RepairOnInvalid { get; set; } = true;

        public bool RepairOnMissingFields { get; set; } = true;

        public bool RemoveUnknownFields { get; set; } = true;

        public PrimaryWriteBackMode PrimaryWriteBackMode { get; set; }

        /// <summary>
        /// Shallow copy; all members are value types or strings.
        /// </summary>
        public ParseModifierPolicy Clone()
        {
            return (ParseModifierPolicy)MemberwiseClone();
        }
    }
}
