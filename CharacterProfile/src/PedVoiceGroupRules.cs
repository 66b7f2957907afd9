/*
 * Turns a manifest's model and requested voice group into one of three outcomes: no override, an
 * override with a trimmed voice group name, or a hard block on all runtime audio changes.
 * NormalizeVoiceLock rewrites the stored lock fields when the store normalizes a manifest or
 * changes its model. Resolve only reads the manifest and builds its result through the struct's
 * factory methods.
 */
using System;

namespace CharacterProfile
{
    /// <summary>
    /// The factories never set ShouldOverride and BlockAllRuntimeAudioMutation together. Only
    /// Override sets ResolvedVoiceGroupName, and null reasons become empty text.
    /// </summary>
    public struct PedVoiceGroupResolution
    {
        public bool ShouldOverride { get; set; }
        public bool BlockAllRuntimeAudioMutation { get; set; }
        public string ResolvedVoiceGroupName { get; set; }
        public string Reason { get; set; }

        public static PedVoiceGroupResolution NoOverride(string reason)
        {
            return new PedVoiceGroupResolution
            {
                ShouldOverride = false,
                BlockAllRuntimeAudioMutation = false,
                Reason = reason ?? string.Empty
            };
        }

        public static PedVoiceGroupResolution HardBlocked(string reason)
        {
            return new PedVoiceGroupResolution
            {
                ShouldOverride = false,
                BlockAllRuntimeAudioMutation = true,
                Reason = reason ?? string.Empty
            };
        }

        public static PedVoiceGroupResolution Override(string voiceGroupName)
        {
            return new PedVoiceGroupResolution
            {
                ShouldOverride = true,
                BlockAllRuntimeAudioMutation = false,
                ResolvedVoiceGroupName = voiceGroupName,
                Reason = string.Empty
            };
        }
    }

    /// <summary>
    /// Decides whether the requested voice group of a profile overrides the
    /// ped's voice at runtime.
    ///
    /// Protagonist slots are the exception: player_zero, player_one
    /// and player_two stay voice-locked and every runtime audio mutation
    /// path is hard-blocked for them.
    /// </summary>
    public static class PedVoiceGroupRules
    {
        /// <summary>
        /// Trims and ignores case, so " Player_Zero " counts as locked.
        /// </summary>
        public static bool IsProtagonistVoiceLockedModel(string modelName)
        {
            var value = (modelName ?? string.Empty).Trim();
            return value.Equals("player_zero", StringComparison.OrdinalIgnoreCase)
                || value.Equals("player_one", StringComparison.OrdinalIgnoreCase)
                || value.Equals("player_two", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a protagonist model, the requested voice group is cleared and the hard-block flag
        /// set with a fixed reason. For any other model the flag is cleared and the requested group
        /// kept, so a block does not outlast a model change.
        /// </summary>
        public static void NormalizeVoiceLock(CharacterProfileManifest manifest)
        {
            if (manifest == null) { return; }
            if (IsProtagonistVoiceLockedModel(manifest.PedModel))
            {
                manifest.RequestedPedVoiceGroupName = null;
                manifest.PedVoiceGroupHardBlocked = true;
                manifest.LastVoiceGroupUpdateReason = "Protagonist voice lock.";
                return;
            }
            if (manifest.PedVoiceGroupHardBlocked)
            {
                manifest.PedVoiceGroupHardBlocked = false;
            }
        }

        /// <summary>
        /// The checks run in order: null manifest, then protagonist lock, then request. The lock
        /// wins even if a voice group is still stored. A request of only spaces counts as empty, so
        /// "  abc " overrides with abc while "   " gives no override.
        /// </summary>
        public static PedVoiceGroupResolution Resolve(CharacterProfileManifest manifest)
        {
            if (manifest == null)
            {
                return PedVoiceGroupResolution.NoOverride("No manifest.");
            }
            if (IsProtagonistVoiceLockedModel(manifest.PedModel))
            {
                return PedVoiceGroupResolution.HardBlocked("Protagonist model is voice-locked. Runtime must not touch audio voice natives.");
            }
            var voiceGroup = (manifest.RequestedPedVoiceGroupName ?? string.Empty).Trim();
            if (voiceGroup.Length == 0)
            {
                return PedVoiceGroupResolution.NoOverride("Empty voice group list means no override.");
            }
            return PedVoiceGroupResolution.Override(voiceGroup);
        }
    }
}
