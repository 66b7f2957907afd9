/*
 * Declares the shared contracts for companion operations: marker classes that each hold a purpose
 * string, the runtime interface a host calls with a slot number or an operation context, and the
 * enums and constants that describe actor kinds, roles, driving styles, seat modes, teleport
 * outcomes, message display, threat targets and combat platforms. The runtime interface extends
 * IDisposable, so whoever creates an implementation should dispose it.
 */
using System;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Each boundary class holds only a Purpose string constant and has no other members.
    /// </summary>
    internal static class ParseModifierCatalogBridgeBoundary { public const string Purpose = "ParseModifier catalog bridge boundary"; }
    internal static class BoatSubmarinePlatformBoundary { public const string Purpose = "Boat/submarine platform boundary"; }
    internal static class VtolPlatformBoundary { public const string Purpose = "VTOL platform boundary"; }
    internal static class RocketBoostPlatformBoundary { public const string Purpose = "Rocket boost platform boundary"; }
    internal static class ControllerCommandBoundary { public const string Purpose = "Controller command boundary"; }
    public interface ICompanionOperationsRuntime : IDisposable
    {

        void Tick(CompanionOperationContext context);
        void OnIdentitySwitched(CompanionOperationContext context);
        void OnProfileLoaded(int slot, string modelName);
        void OnPedDeleted(int slot, int pedHandle);
        bool ToggleBodyguardMode(int slot, CompanionOperationContext context);
        bool ForceRegroupToSlot(int actorSlot, CompanionOperationContext context);
        /// <summary>
        /// Returns a result object instead of a bool, so callers can tell which of the
        /// CompanionVehicleTeleportOutcome cases applied.
        /// </summary>
        CompanionVehicleTeleportResult ForceTeleportIntoVehicle(
            int actorSlot,
            CompanionOperationContext context);
    }
    public enum CompanionActorKind
    {
        /// <summary>
        /// Zero is Unknown, so an unset or default CompanionActorKind reads as Unknown.
        /// </summary>
        Unknown = 0,
        OriginNpc = 1,
        ProfileNpc = 2,
        HiredScenarioNpc = 3
    }

    public enum CompanionRoleState
    {
        Neutral = 0,
        BodyguardFriend = 1,
        Enemy = 2
    }

    public static class CompanionDrivingStyles
    {
        public const int None = 0;

        public const int SometimesOvertakeTraffic = 5;

        public const int AvoidTrafficExtremely = 6;

        public const int ShortestPath = 262144;

        /// <summary>
        /// PloughThrough has the same value as ShortestPath, so code comparing against either
        /// constant cannot tell the two apart.
        /// </summary>
        public const int PloughThrough = ShortestPath;

        public const int AvoidTraffic = 786468;

        public const int Normal = 786603;

        public const int IgnoreLights = 2883621;

        public const int IgnoreRoads = 4194304;

        public const int IgnorePathing = 16777216;

        public const int AvoidHighwaysWhenPossible = 536870912;

        public const int Rushed = 1074528293;
    }

    public enum CompanionVehicleSeatMode
    {
        None = 0,
        SeatLockedPassenger = 1,
        StorageDriveByStation = 2,
        MountedWeaponStation = 3
    }

    public enum CompanionVehicleTeleportOutcome
    {
        /// <summary>
        /// None is zero, so a default result carries no outcome.
        /// </summary>
        None = 0,
        EnteredSeat = 1,
        AlreadyInVehicle = 2,
        ActorInOwnVehicle = 3,
        NoSeat = 4,
        NoPlayerVehicle = 5,
        ActorMissing = 6,
        OriginIsActivePlayer = 7,
        InvalidRequest = 8
    }


    public enum CompanionDisplaySeverity
    {
        Info = 0,
        UserBlocked = 1,
        Debug = 2,
        Error = 3
    }

    /// <summary>
    /// This enum has no Flags attribute. Its values are separate choices rather than bits to
    /// combine, and Feed | Subtitle gives 3, which is ChatStyle rather than FeedAndSubtitle.
    /// </summary>
    public enum CompanionDisplayChannel
    {
        None = 0,
        Feed = 1,
        Subtitle = 2,
        ChatStyle = 3,
        FeedAndSubtitle = 4,
        All = 5,
        TextChatExperimental = 6
    }

    public enum ThreatTargetKind
    {
        Unknown = 0,
        Ped = 1,
        GroundVehicle = 2,
        Aircraft = 3,
        Heli = 4,
        Plane = 5
    }

    public enum VehicleCombatPlatformKind
    {
        Unknown = 0,
        GroundVehicle = 1,
        Helicopter = 2,
        Plane = 3,
        /// <summary>
        /// The three Candidate kinds are separate values from GroundVehicle, Helicopter and Plane.
        /// </summary>
        VtolCandidate = 4,
        BoatCandidate = 5,
        SubmarineCandidate = 6
    }
}
