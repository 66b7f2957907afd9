/*
 * Implements ISwitchRuntimeHost with every member doing nothing: logs, notifications and callbacks
 * are dropped, and PreferredStrategy is a fixed string.
 */
using GTA;

namespace CharacterSwitchCore
{
    public sealed class NullSwitchRuntimeHost : ISwitchRuntimeHost
    {
        public string PreferredStrategy { get { return "StartPlayerSwitchTargetRegionGate"; } }

        public void Trace(string message)
        {
        }

        public void Info(string message)
        {
        }

        public void Warn(string message)
        {
        }

        public void Error(string message)
        {
        }

        public void NotifyRaw(string message)
        {
        }

        public void RegisterOriginFromCurrentPlayer(Ped currentPlayer)
        {
        }

        /// <summary>
        /// Always returns null, so no target ped is ever resolved through this host.
        /// </summary>
        public Ped ResolveTargetPed(int pendingSlot, Ped currentPlayer)
        {
            return null;
        }

        public void MarkPlayerAppliedAs(int slot, Ped livePlayer)
        {
        }

        public void OnIdentitySwitched(SwitchCompletedContext context)
        {
        }
    }
}
