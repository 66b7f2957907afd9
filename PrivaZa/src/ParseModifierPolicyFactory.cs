/*
 * Builds the four standard policy presets, each with a primary JSON file. The primary-only preset
 * replaces the config. The addon, multi-JSON and hybrid presets merge by identity key and default
 * to last-wins duplicates. Each call returns a new policy, so callers may change it freely.
 * Properties not set here keep the policy's own defaults, such as the *.json pattern and the
 * repair flags.
 */
namespace PrivaZa
{
    // Shared policy presets for SolmetixStandard-based script mods.
    public static class ParseModifierPolicyFactory
    {
        public static ParseModifierPolicy PrimaryReplace(string primaryJsonFileName)
        {
            // Both folder names stay null, so only the primary file name is configured.
            return new ParseModifierPolicy
            {
                HasPrimaryJson = true,
                IsAddonable = false,
                IsMultiJsonMod = false,
                PrimaryJsonFileName = primaryJsonFileName,
                DuplicateRulePolicy = DuplicateRulePolicy.NotApplicable,
                MergeMode = MergeMode.Replace,
            };
        }

        /// <summary>
        /// LastWins is the default. The caller's duplicate rule is stored unchecked, so
        /// NotApplicable is accepted as well.
        /// </summary>
        public static ParseModifierPolicy Addonable(string primaryJsonFileName, string addonFolderName, DuplicateRulePolicy duplicateRulePolicy = DuplicateRulePolicy.LastWins)
        {
            return new ParseModifierPolicy
            {
                HasPrimaryJson = true,
                IsAddonable = true,
                IsMultiJsonMod = false,
                PrimaryJsonFileName = primaryJsonFileName,
                AddonFolderName = addonFolderName,
                DuplicateRulePolicy = duplicateRulePolicy,
                MergeMode = MergeMode.MergeByIdentityKey,
            };
        }

        /// <summary>
        /// Same shape as Addonable, but the folder is stored as the multi-JSON folder and only
        /// IsMultiJsonMod is set.
        /// </summary>
        public static ParseModifierPolicy MultiJson(string primaryJsonFileName, string multiJsonFolderName, DuplicateRulePolicy duplicateRulePolicy = DuplicateRulePolicy.LastWins)
        {
            return new ParseModifierPolicy
            {
                HasPrimaryJson = true,
                IsAddonable = false,
                IsMultiJsonMod = true,
                PrimaryJsonFileName = primaryJsonFileName,
                MultiJsonFolderName = multiJsonFolderName,
                DuplicateRulePolicy = duplicateRulePolicy,
                MergeMode = MergeMode.MergeByIdentityKey,
            };
        }

        /// <summary>
        /// Both folder kinds are enabled at once, and the single DuplicateRulePolicy value applies
        /// to both.
        /// </summary>
        public static ParseModifierPolicy Hybrid(string primaryJsonFileName, string addonFolderName, string multiJsonFolderName, DuplicateRulePolicy duplicateRulePolicy = DuplicateRulePolicy.LastWins)
        {
            return new ParseModifierPolicy
            {
                HasPrimaryJson = true,
                IsAddonable = true,
                IsMultiJsonMod = true,
                PrimaryJsonFileName = primaryJsonFileName,
                AddonFolderName = addonFolderName,
                MultiJsonFolderName = multiJsonFolderName,
                DuplicateRulePolicy = duplicateRulePolicy,
                MergeMode = MergeMode.MergeByIdentityKey,
            };
        }
    }
}
