/*
 * Captures both peds at the moment a switch starts: handles, vehicle and seat, health, position,
 * heading, slots and keys. The values are read-only after Build, which is the only way to create
 * one and which rejects invalid peds. The coordinator re-resolves peds from these handles,
 * measures gate distances from the positions, and reseats the peds from the vehicle data when it
 * releases them.
 */
using GTA;
using GTA.Math;

namespace CharacterSwitchCore
{
    public sealed class SwitchStateSnapshot
    {
        public int SourceSlot { get; private set; }
        public int TargetSlot { get; private set; }
        public int SourcePedHandle { get; private set; }
        public int TargetPedHandle { get; private set; }
        public int SourceVehicleHandle { get; private set; }
        public int SourceSeatIndex { get; private set; }
        public bool SourceWasInVehicle { get; private set; }
        public int TargetVehicleHandle { get; private set; }
        public int TargetSeatIndex { get; private set; }
        public bool TargetWasInVehicle { get; private set; }
        public int SourceHealth { get; private set; }
        public int TargetHealth { get; private set; }
        public Vector3 SourcePosition { get; private set; }
        public float SourceHeading { get; private set; }
        public Vector3 TargetPosition { get; private set; }
        public float TargetHeading { get; private set; }
        public string SourceKey { get; private set; }
        public string TargetKey { get; private set; }

        /// <summary>
        /// The private constructor forces creation through Build.
        /// </summary>
        private SwitchStateSnapshot()
        {
        }

        /// <summary>
        /// Leaves both keys null.
        /// </summary>
        public static SwitchStateSnapshot Build(Ped sourcePed, Ped targetPed, int sourceSlot, int targetSlot)
        {
            return Build(sourcePed, targetPed, sourceSlot, targetSlot, null, null);
        }

        public static SwitchStateSnapshot Build(Ped sourcePed, Ped targetPed, int sourceSlot, int targetSlot, string sourceKey, string targetKey)
        {
            // Throws ArgumentNullException for any ped that fails the validity check, not only for
            // null.
            if (!NativeBridge.IsValid(sourcePed))
            {
                throw new System.ArgumentNullException(nameof(sourcePed));
            }

            if (!NativeBridge.IsValid(targetPed))
            {
                throw new System.ArgumentNullException(nameof(targetPed));
            }

            var sourceVehicle = NativeBridge.GetVehiclePedIsIn(sourcePed);
            var sourceWasInVehicle = NativeBridge.IsValid(sourceVehicle);
            // Outside a vehicle, the seat is int.MinValue and the vehicle handle is 0;
            // RestorePedIntoVehicle is only used when the WasInVehicle flag is set.
            var sourceSeat = sourceWasInVehicle ? NativeBridge.FindSeatOfPed(sourcePed) : int.MinValue;

            var targetVehicle = NativeBridge.GetVehiclePedIsIn(targetPed);
            var targetWasInVehicle = NativeBridge.IsValid(targetVehicle);
            var targetSeat = targetWasInVehicle ? NativeBridge.FindSeatOfPed(targetPed) : int.MinValue;

            return new SwitchStateSnapshot
            {
                SourceSlot = sourceSlot,
                TargetSlot = targetSlot,
                SourcePedHandle = sourcePed.Handle,
                TargetPedHandle = targetPed.Handle,
                SourceVehicleHandle = sourceWasInVehicle ? sourceVehicle.Handle : 0,
                SourceSeatIndex = sourceSeat,
                SourceWasInVehicle = sourceWasInVehicle,
                TargetVehicleHandle = targetWasInVehicle ? targetVehicle.Handle : 0,
                TargetSeatIndex = targetSeat,
                TargetWasInVehicle = targetWasInVehicle,
                SourceHealth = NativeBridge.GetEntityHealth(sourcePed),
                TargetHealth = NativeBridge.GetEntityHealth(targetPed),
                SourcePosition = sourcePed.Position,
                SourceHeading = sourcePed.Heading,
                TargetPosition = targetPed.Position,
                TargetHeading = targetPed.Heading,
                SourceKey = sourceKey,
                TargetKey = targetKey
            };
        }
    }
}
