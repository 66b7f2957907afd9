/*
 * Tests that a status monitor, polled through repeated Observe calls on a reset host world,
 * reports a kill with its source and a deletion, and checks the teleport slot rule. Each test
 * resets the world first, so handles and spawns start fresh.
 */
using CharacterSwitchCore;
using GTA;
using GTA.Math;
using Xunit;

namespace WorkingCharacterSwitch.Tests
{
    /// <summary>003's status monitor and slot rules on the stand-in world.</summary>
    public class WorldTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void KilledPedGivesDiedWithTheKillerAsSource(bool killerIsVehicle)
        {
            HostWorld.Reset(new Vector3(0f, 0f, 1f));
            Ped ped = HostWorld.SpawnPed("a_m_y_business_01", new Vector3(5f, 0f, 0f), false);
            Entity killer = killerIsVehicle
                ? (Entity)HostWorld.SpawnVehicle("adder", new Vector3(8f, 0f, 0f))
                : HostWorld.SpawnPed("g_m_y_ballasout_01", new Vector3(10f, 0f, 0f), true);
            CharacterStatusMonitor monitor = new CharacterStatusMonitor();
            // The first observation returns no event; it records the baseline that later calls
            // compare against.
            Assert.Null(monitor.Observe("p1", "P1", 1, ped, false));

            HostWorld.Damage(ped.Handle, 250, killer.Handle);
            CharacterStatusEvent died = monitor.Observe("p1", "P1", 1, ped, false);

            Assert.Equal(CharacterStatusEventKind.Died, died.Kind);
            Assert.Equal(killer.Handle, died.Current.DeathSource.Handle);
            Assert.Equal(killerIsVehicle, died.Current.DeathSourceIsVehicle);
            // The cause hash is only asserted when the killer is a ped.
            if (!killerIsVehicle)
                Assert.Equal(unchecked((int)WeaponHash.Pistol), died.Current.DeathCauseHash);
            // Observing the dead ped again returns null, so Died is reported once, not on every
            // poll.
            Assert.Null(monitor.Observe("p1", "P1", 1, ped, false));
        }

        [Fact]
        public void DeletedPedGivesDeleted()
        {
            HostWorld.Reset(new Vector3(0f, 0f, 1f));
            Ped ped = HostWorld.SpawnPed("a_m_y_business_01", new Vector3(5f, 0f, 0f), false);
            CharacterStatusMonitor monitor = new CharacterStatusMonitor();
            // Primes the monitor while the ped still exists, so the next call sees the deletion.
            monitor.Observe("p1", "P1", 1, ped, false);

            HostWorld.Delete(ped.Handle);

            Assert.Equal(CharacterStatusEventKind.Deleted, monitor.Observe("p1", "P1", 1, ped, false).Kind);
        }

        /// <summary>
        /// For example, active 3 with requested 5 gives 5, while requesting 3 again gives Origin;
        /// requests of 0 or 9 also give Origin.
        /// </summary>
        [Theory]
        [InlineData(3, 5, 5)]
        [InlineData(3, 3, IdentitySlots.Origin)]
        [InlineData(0, 3, 3)]
        [InlineData(3, 0, IdentitySlots.Origin)]
        [InlineData(3, 9, IdentitySlots.Origin)]
        public void TeleportTargetTogglesTheActiveSlotBackToOrigin(int active, int requested, int expected)
        {
            Assert.Equal(expected, IdentitySlots.ResolveTeleportTarget(active, requested));
        }
    }
}
