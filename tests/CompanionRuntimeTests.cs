/*
 * Runs the companion runtime against the in-memory host world and checks what it leaves on the
 * world's entities. Each test gets a freshly reset world with the player ped at (0,0,1) and a
 * runtime over its own temporary folder. The test spawns peds and vehicles, puts the peds into
 * profile slots through Context, calls one runtime command and then Tick, and asserts on the
 * combat targets, task strings and seats that HostWorld records. Because the world is
 * process-wide, these tests rely on the assembly-level setting that runs tests one at a time.
 */
using System;
using System.IO;
using System.Threading;
using GTA;
using GTA.Math;
using WorkingCompanionOperations;
using Xunit;

namespace WorkingCharacterSwitch.Tests
{
    /// <summary>
    /// The companion runtime on the stand-in world, with the context built the way 005's
    /// CompanionRuntimeSnapshotBuilder builds it (origin active, profile peds in slots 1..8).
    /// </summary>
    public class CompanionRuntimeTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder for the runtime to use, which Dispose removes.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wco-tests-" + Guid.NewGuid().ToString("N"));
        private readonly int _player;
        private readonly CompanionOperationsRuntime _runtime;

        public CompanionRuntimeTests()
        {
            Directory.CreateDirectory(_root);
            // Off the origin: a zero position reads as "unknown" to the runtime.
            _player = HostWorld.Reset(new Vector3(0f, 0f, 1f)).Handle;
            _runtime = new CompanionOperationsRuntime(_root);
        }

        public void Dispose()
        {
            _runtime.Dispose();
            // Errors while deleting are swallowed, so a leftover file does not turn a passing test
            // into a failure.
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void BodyguardFightsThePlayersAttackerWhileStandbyDoesNot()
        {
            // The bodyguard stands 5 m east and the standby ped 5 m west. Context(bodyguard,
            // standby) puts them into profile slots 1 and 2, so slot 1 below is the bodyguard.
            int bodyguard = Ped(5f, 0f, 0f);
            int standby = Ped(-5f, 0f, 0f);
            // The last argument marks this ped as hostile; it stands 20 m away as the attacker the
            // bodyguard should pick.
            int hostile = HostWorld.SpawnPed("g_m_y_ballaeast_01", new Vector3(20f, 0f, 0f), true).Handle;

            Assert.True(_runtime.ToggleBodyguardMode(1, Context(bodyguard, standby)));
            // Toggling only sets the mode; the combat task is given on the Tick that follows.
            _runtime.Tick(Context(bodyguard, standby));

            Assert.Equal(hostile, HostWorld.Get(bodyguard).CombatTarget);
            // The handle is followed by a space, so a hostile with handle 12 cannot match a task
            // aimed at 120.
            Assert.StartsWith("TASK_COMBAT_PED " + hostile + " ", HostWorld.Get(bodyguard).Task);
            Assert.Equal(0, HostWorld.Get(standby).CombatTarget);
        }

        [Fact]
        public void ForcedRegroupEndsOnArrivalAndALaterWalkOffIsNotChased()
        {
            // Arrived within 5 m: the command completes.
            int companion = Ped(2f, 0f, 0f);
            // From the player at (0,0,1) this ped is about 2.24 m away (the square root of 4 + 1),
            // inside the 5 m arrival distance, so the first Tick completes the regroup.
            Assert.True(_runtime.ForceRegroupToSlot(1, Context(companion)));
            _runtime.Tick(Context(companion));

            // Past the re-issue interval (900/1200 ms), a command still running would task again.
            HostWorld.Get(companion).Position = new Vector3(50f, 0f, 0f);
            HostWorld.Get(companion).Task = null;
            // 1300 ms is longer than both re-issue intervals, so a missing task afterwards shows
            // that the command has ended rather than that it is waiting.
            Thread.Sleep(1300);
            _runtime.Tick(Context(companion));

            Assert.Null(HostWorld.Get(companion).Task);
        }

        [Fact]
        public void RecalledHeliPilotSetsDownBesideTheTargetAndLeavesTheAircraft()
        {
            // The pilot and the helicopter start 300 m out and 60 m up. Seat index -1 is the
            // driver's seat, and the assert makes the test stop early if seating fails.
            int pilot = Ped(300f, 0f, 60f);
            int heli = HostWorld.SpawnVehicle("buzzard2", new Vector3(300f, 0f, 60f), 15, 3).Handle;
            Assert.True(HostWorld.Seat(pilot, heli, -1));

            _runtime.ForceRegroupToSlot(1, Context(pilot));
            _runtime.Tick(Context(pilot));
            // On the first Tick the pilot is still far away in an aircraft, so the runtime flies
            // it with a heli mission instead of leaving it to walk.
            Assert.StartsWith("TASK_HELI_MISSION", HostWorld.Get(pilot).Task);

            // Landed 15 m from the player: inside the exit radius, so the pilot gets out.
            HostWorld.Get(heli).Position = new Vector3(15f, 0f, 0f);
            _runtime.Tick(Context(pilot));

            // Only part of the task name is checked, so any leave-vehicle task passes.
            Assert.Contains("LEAVE", HostWorld.Get(pilot).Task);
        }

        [Fact]
        public void RecalledDriverOnARaisedRoadAboveTheTargetLeavesTheCar()
        {
            // 10 m across but 40 m up: inside the car's 18 m exit radius, which is horizontal.
            int driver = Ped(10f, 0f, 41f);
            int car = HostWorld.SpawnVehicle("baller", new Vector3(10f, 0f, 41f), 0, 3).Handle;
            Assert.True(HostWorld.Seat(driver, car, -1));

            _runtime.ForceRegroupToSlot(1, Context(driver));
            _runtime.Tick(Context(driver));

            Assert.Contains("LEAVE", HostWorld.Get(driver).Task);
        }

        [Fact]
        public void ChatStyleNoticeIsShownInTheFeed()
        {
            // The console is swapped so the feed text can be read, and it is restored in finally
            // so later output still reaches the real console if the call throws.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                CompanionNativeBridge.NotifyChatStyle("Lamar", "Regroup", "On my way.");
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("[feed] Lamar - Regroup: On my way.", output.ToString());
        }

        [Fact]
        public void VehicleTeleportSeatsTheCompanionAndFallsBackWhenTheVehicleIsFull()
        {
            // Both companions stand 30 and 40 m away. The car is 1 m from the player, and the
            // player sits in its driver's seat, so the runtime targets the player's vehicle.
            int first = Ped(30f, 0f, 0f);
            int second = Ped(40f, 0f, 0f);
            int car = HostWorld.SpawnVehicle("baller", new Vector3(1f, 0f, 0f), 0, 1).Handle;
            Assert.True(HostWorld.Seat(_player, car, -1));

            // Slot 1 is the first ped, which is placed straight into passenger seat 0.
            CompanionVehicleTeleportResult seated = _runtime.ForceTeleportIntoVehicle(1, Context(first, second));
            Assert.Equal(CompanionVehicleTeleportOutcome.EnteredSeat, seated.Outcome);
            Assert.Equal(car, HostWorld.Get(first).Vehicle);
            Assert.Equal(0, HostWorld.Get(first).Seat);

            // With seat 0 taken, the second ped gets NoSeat with a fallback flag, and it is not
            // put into the car.
            CompanionVehicleTeleportResult full = _runtime.ForceTeleportIntoVehicle(2, Context(first, second));
            Assert.Equal(CompanionVehicleTeleportOutcome.NoSeat, full.Outcome);
            Assert.True(full.ShouldFallbackToDistance);
            Assert.Equal(0, HostWorld.Get(second).Vehicle);
        }

        private static int Ped(float x, float y, float z)
        {
            return HostWorld.SpawnPed("a_m_y_business_01", new Vector3(x, y, z), false).Handle;
        }

        /// <summary>
        /// Origin active; the given peds fill profile slots 1, 2, ... with their vehicle and seat
        /// (-2 on foot), as CompanionRuntimeSnapshotBuilder.Build does.
        /// </summary>
        private CompanionOperationContext Context(params int[] profilePeds)
        {
            // Slot 0 is the active origin, with the player serving as player, origin and subject,
            // as the runtime expects during a normal tick.
            CompanionOperationContext context = new CompanionOperationContext
            {
                ActiveSlot = 0,
                ActiveIsOrigin = true,
                ActiveProfileSlot = 0,
                PlayerPedHandle = _player,
                OriginPedHandle = _player,
                ActorKind = CompanionActorKind.OriginNpc,
                SubjectPedHandle = _player,
                Reason = "Tick",
                ProfilePedHandles = new int[8],
                ProfileVehicleHandles = new int[8],
                ProfileSeatIndexes = new int[8],
                Actors = new CompanionActorSnapshot[8]
            };
            // All eight slots are filled; slots past the given peds get handle 0.
            for (int slot = 1; slot <= 8; slot++)
            {
                int ped = slot <= profilePeds.Length ? profilePeds[slot - 1] : 0;
                WorldEntity data = HostWorld.Get(ped);
                // When Get finds no entity (null), as for an empty slot, the vehicle stays 0 and
                // the seat becomes -2.
                int vehicle = data == null ? 0 : data.Vehicle;
                // -2 marks on foot, because -1 already means the driver's seat. For example, a ped
                // seated at index 0 gives (car, 0), and a ped on foot gives (0, -2).
                int seat = vehicle == 0 ? -2 : data.Seat;
                context.ProfilePedHandles[slot - 1] = ped;
                context.ProfileVehicleHandles[slot - 1] = vehicle;
                context.ProfileSeatIndexes[slot - 1] = seat;
                context.Actors[slot - 1] = new CompanionActorSnapshot
                {
                    Slot = slot,
                    Kind = CompanionActorKind.ProfileNpc,
                    PedHandle = ped,
                    VehicleHandle = vehicle,
                    SeatIndex = seat,
                    IsActivePlayer = false
                };
            }

            return context;
        }
    }
}
