/*
 * Tests the vehicle weapons loader and the companion order state. Load reaches the internal loader
 * class by reflection and calls a static method with a scripts root and a log path. Describe
 * flattens a catalog into one string per seat and one per weapon, so that two catalogs compare by
 * value. The tests check that a first run writes the default catalog, that edits are read back,
 * and that a broken file falls back to the defaults without being overwritten. Two further tests
 * cover how weapons are chosen for a seat and how regroup orders end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WorkingCompanionOperations;
using Xunit;

namespace WorkingCharacterSwitch.Tests
{
    /// <summary>
    /// The vehicle-weapons files under {scripts}\WorkingCompanionOperations\VehicleWeapons, read
    /// through the loader the runtime calls at start, and the companion order state.
    /// </summary>
    public class VehicleWeaponsTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wco-weapons-" + Guid.NewGuid().ToString("N"));

        public VehicleWeaponsTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        private string CatalogFile
        {
            get { return Path.Combine(_root, "WorkingCompanionOperations", "VehicleWeapons", "VehicleWeapons.json"); }
        }

        private object Load(string method)
        {
            // The loader is internal to the mod; the runtime calls it with the scripts folder.
            Type files = typeof(CompanionOperationsRuntime).Assembly.GetType("WorkingCompanionOperations.VehicleWeaponsExternalFiles");
            // Both arguments are passed in the order the loader methods take: the scripts root,
            // then the log file.
            return files.GetMethod(method, BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { _root, Path.Combine(_root, "test.log") });
        }

        /// <summary>
        /// Every field that matters is joined with "/", so any change to a value or to the order
        /// shows up as a differing line.
        /// </summary>
        private static List<string> Describe(VehicleWeaponsCatalog catalog)
        {
            List<string> lines = new List<string>();
            foreach (VehicleWeaponVehicleDefinition vehicle in catalog.EnumerateVehicles())
            {
                foreach (VehicleSeatDefinition seat in vehicle.Seats)
                {
                    lines.Add(vehicle.ModelName + "/" + vehicle.PlatformKind + "/" + seat.Seat + "/" + seat.AllowStorageDriveBy + "/" + seat.PlatformKind);
                    foreach (MountedWeaponGroupDefinition group in seat.Groups)
                    {
                        foreach (MountedWeaponDefinition w in group.Weapons)
                        {
                            lines.Add(group.GroupName + "/" + group.SelectionMode + "/" + w.WeaponName + "/" + w.CombatType + "/" + w.FireIntervalMs + "/" +
                                w.MagazineCapacity + "/" + w.ReloadTimeMs + "/" + w.Priority + "/" + w.MinRange + "/" + w.MaxRange);
                        }
                    }
                }
            }
            return lines;
        }

        [Fact]
        public void FirstRunWritesTheCatalogFileAndReadsTheSameCatalogBack()
        {
            VehicleWeaponsCatalog loaded = (VehicleWeaponsCatalog)Load("LoadCatalogOrDefault");

            Assert.True(File.Exists(CatalogFile));
            Assert.Contains("\"ModelName\": \"buzzard\"", File.ReadAllText(CatalogFile));
            // The catalog read back must match the built-in one line for line.
            Assert.Equal(Describe(VehicleWeaponsCatalog.CreateDefault()), Describe(loaded));
            Assert.Contains("Loaded external VehicleWeapons catalog", File.ReadAllText(Path.Combine(_root, "test.log")));
        }

        [Fact]
        public void AnEditedWeaponIsLoadedWithTheChange()
        {
            Load("LoadCatalogOrDefault");
            // The text replacements act on every match in the file, and the test then reads back
            // buzzard's second weapon.
            string json = File.ReadAllText(CatalogFile)
                .Replace("VEHICLE_WEAPON_SPACE_ROCKET", "VEHICLE_WEAPON_HUNTER_MISSILE")
                .Replace("\"FireIntervalMs\": 500", "\"FireIntervalMs\": 750");
            File.WriteAllText(CatalogFile, json);

            VehicleWeaponsCatalog loaded = (VehicleWeaponsCatalog)Load("LoadCatalogOrDefault");

            // The edited entry is the buzzard's first seat, first group, second weapon.
            MountedWeaponDefinition edited = loaded.EnumerateVehicles().First(v => v.ModelName == "buzzard").Seats[0].Groups[0].Weapons[1];
            Assert.Equal("VEHICLE_WEAPON_HUNTER_MISSILE", edited.WeaponName);
            Assert.Equal(750, edited.FireIntervalMs);
            // The edit must neither add nor drop any entries.
            Assert.Equal(Describe(VehicleWeaponsCatalog.CreateDefault()).Count, Describe(loaded).Count);
        }

        /// <summary>
        /// The cases are an empty file, truncated JSON, an empty vehicle list, and a vehicle with
        /// no model name.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{ \"Vehicles\": [ { \"ModelName\": ")]
        [InlineData("{ \"Vehicles\": [] }")]
        [InlineData("{ \"Vehicles\": [ { \"PlatformKind\": \"Plane\" } ] }")]
        public void AnEmptyOrBrokenFileFallsBackToTheBuiltInCatalogAndIsKept(string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CatalogFile));
            File.WriteAllText(CatalogFile, content);

            VehicleWeaponsCatalog loaded = (VehicleWeaponsCatalog)Load("LoadCatalogOrDefault");

            Assert.Equal(Describe(VehicleWeaponsCatalog.CreateDefault()), Describe(loaded));
            // The fallback leaves the user's file exactly as it was.
            Assert.Equal(content, File.ReadAllText(CatalogFile));
        }

        [Fact]
        public void AWrittenSelectionIsKeptAndPicksTheWeaponOfItsGroup()
        {
            string stateFile = Path.Combine(Path.GetDirectoryName(CatalogFile), "VehicleWeaponState.json");
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
            // The key is stored as "jet.pilot" and looked up as "JET.PILOT", so matching selection
            // keys ignores case.
            File.WriteAllText(stateFile, "{ \"Selections\": { \"jet.pilot\": \"VEHICLE_WEAPON_PLANE_ROCKET\" } }");

            VehicleWeaponStateStore state = (VehicleWeaponStateStore)Load("LoadStateOrDefault");

            string selected;
            Assert.True(state.TryGetSelection("JET.PILOT", out selected));
            Assert.Equal("VEHICLE_WEAPON_PLANE_ROCKET", selected);

            // One group fires only its selected weapon, the other all of its own except bombs at
            // an aircraft; higher priority first.
            MountedWeaponGroupDefinition pick = new MountedWeaponGroupDefinition { GroupName = "Pick", SelectionMode = "Selected", StateKey = "jet.pilot", Enabled = true };
            pick.Weapons.Add(new MountedWeaponDefinition { WeaponName = "VEHICLE_WEAPON_PLAYER_LAZER", Enabled = true, MaxRange = 9999f });
            pick.Weapons.Add(new MountedWeaponDefinition { WeaponName = "VEHICLE_WEAPON_PLANE_ROCKET", Enabled = true, MaxRange = 9999f });
            MountedWeaponGroupDefinition all = new MountedWeaponGroupDefinition { GroupName = "All", SelectionMode = "All", Enabled = true };
            all.Weapons.Add(new MountedWeaponDefinition { WeaponName = "VEHICLE_WEAPON_BOMB", CombatType = "Bomb", Enabled = true, MaxRange = 9999f });
            all.Weapons.Add(new MountedWeaponDefinition { WeaponName = "VEHICLE_WEAPON_NOSE_TURRET_VALKYRIE", CombatType = "Cannon", Priority = 1, Enabled = true, MaxRange = 9999f });
            VehicleSeatDefinition seat = new VehicleSeatDefinition { Seat = -1 };
            seat.Groups.Add(pick);
            seat.Groups.Add(all);

            // Against a plane the bomb is excluded and the unselected lazer is left out. The
            // priority 1 cannon comes before the selected rocket.
            List<MountedWeaponDefinition> weapons = new MountedWeaponResolver().ResolveAll(
                new VehicleSeatMode { SeatDefinition = seat },
                new ThreatTarget { Kind = ThreatTargetKind.Plane },
                state);

            Assert.Equal(new[] { "VEHICLE_WEAPON_NOSE_TURRET_VALKYRIE", "VEHICLE_WEAPON_PLANE_ROCKET" }, weapons.Select(w => w.WeaponName));
        }

        [Fact]
        public void ARegroupOrderEndsWhenMarkedCompleteOrWhenItsTargetIsDeleted()
        {
            CompanionRuntimeState state = new CompanionRuntimeState();
            int target;

            // Target 0 is a valid target: TryGet returns true with 0.
            state.SetForcedRegroupCommand(2, 0);
            Assert.True(state.TryGetForcedRegroupTargetForActor(2, out target));
            Assert.Equal(0, target);

            state.MarkForcedRegroupComplete(2);
            Assert.False(state.TryGetForcedRegroupTargetForActor(2, out target));
            Assert.True(state.IsForcedRegroupComplete(2));

            // A new order starts over; deleting the target's ped drops it.
            state.SetForcedRegroupCommand(2, 5);
            Assert.False(state.IsForcedRegroupComplete(2));
            Assert.True(state.TryGetForcedRegroupTargetForActor(2, out target));
            // Clearing ped 5, the order's target, must drop actor 2's order.
            state.ClearRuntimePed(5, 123);
            Assert.False(state.TryGetForcedRegroupTargetForActor(2, out target));
        }
    }
}
