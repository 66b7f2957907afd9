using GTA;

namespace CharacterSwitchCore
{
    /// <summary>
    /// Host contract for the switch runtime: logging, raw notifications, origin registration,
    /// target resolution and the switch-completed callback.
    /// </summary>
    public interface ISwitchRuntimeHost
    {
        /// <summary>"StartPlayerSwitchTargetRegionGate"; the core logs and ignores any other value.</summary>
        string PreferredStrategy { get; }

        /// <summary>
        /// Log levels from most to least verbose; the runtime sends its diagnostics through these
        /// rather than writing logs itself.
        /// </summary>
        void Trace(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);

        /// <summary>Raw text onto the OSD line only.</summary>
        void NotifyRaw(string message);

        /// <summary>Origin registry for the role assignment snapshot immediately before transition.</summary>
        void RegisterOriginFromCurrentPlayer(Ped currentPlayer);

        /// <summary>Resolves the ped to switch to for the pending slot.</summary>
        Ped ResolveTargetPed(int pendingSlot, Ped currentPlayer);

        /// <summary>Marks the live player as applied to the given slot.</summary>
        void MarkPlayerAppliedAs(int slot, Ped livePlayer);

        /// <summary>Called once the identity switch has completed.</summary>
        void OnIdentitySwitched(SwitchCompletedContext context);
    }
}
