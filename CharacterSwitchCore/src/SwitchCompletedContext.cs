/*
 * A settable record passed to ISwitchRuntimeHost.OnIdentitySwitched. It describes the identity
 * that became active, the player ped handle, the source and target keys, and a reason.
 */
namespace CharacterSwitchCore
{
    public sealed class SwitchCompletedContext
    {
        public int ActiveSlot { get; set; }
        public bool ActiveIsOrigin { get; set; }
        public int ActiveProfileSlot { get; set; }
        public bool ActiveIsExternalTarget { get; set; }
        public string ActiveExternalKey { get; set; }
        public int PlayerPedHandle { get; set; }
        public string SourceKey { get; set; }
        public string TargetKey { get; set; }
        public string Reason { get; set; }
    }
}
