/*
 * Runs each job of the WorkingCharacterSwitch script from start to finish against the simulated
 * HostWorld. The constructor makes a temporary folder with a scripts subfolder and makes it the
 * current directory. It also sends console output, which carries the feed notices, into a buffer,
 * and resets the world with the player ped at (100, 100, 0). Start creates the script and runs two
 * frames. Press holds the keys down in order and releases them in reverse. Tick steps the world
 * once, then raises Tick, for each frame. Dispose undoes all of this. The JSON config sits in the
 * application base directory, outside the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;
using CharacterProfile;
using CharacterSwitchCore;
using GTA;
using GTA.Math;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WorkingCharacterSwitch.Tests
{
    /// <summary>
    /// Each job of the mod, through the script as the host starts it: a scripts folder in the
    /// current folder, key events, then frames in which the world moves on and Tick is raised.
    /// </summary>
    public class ModJobsTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own unique temporary folder, which Dispose removes.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "wcs-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly string _cwd = Directory.GetCurrentDirectory();
        /// <summary>
        /// The original writer is kept so Dispose can restore it; the tests search _out for
        /// "[feed]" lines.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new StringWriter();
        private readonly Ped _player;
        private WorkingCharacterSwitch _script;

        public ModJobsTests()
        {
            // Scripts reads _folder, which the field initializer has already set before this body
            // runs.
            Directory.CreateDirectory(Scripts);
            Directory.SetCurrentDirectory(_folder);
            Console.SetOut(_out);
            _player = HostWorld.Reset(new Vector3(100f, 100f, 0f));
        }

        private string Scripts { get { return Path.Combine(_folder, "scripts"); } }

        /// <summary>
        /// This file lives outside _folder, so deleting the folder does not remove it. Tests that
        /// edit the file delete it themselves.
        /// </summary>
        private static string ConfigPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WorkingCharacterSwitch.json"); } }

        public void Dispose()
        {
            // Aborting makes the script remove the entities it spawned (see
            // AbortedRemovesTheSpawnedEntities) before the world is reset for the next test.
            if (_script != null)
                _script.RaiseAborted();
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_cwd);
            // Errors while deleting are ignored so a cleanup problem cannot fail the test.
            try { Directory.Delete(_folder, true); } catch { }
        }

        private void Start()
        {
            _script = new WorkingCharacterSwitch();
            // Two frames run after the script is constructed and before any test presses a key.
            Tick(2);
        }

        private void Press(params Keys[] keys)
        {
            foreach (Keys key in keys)
                _script.RaiseKeyDown(key);
            // For Press(T, D2) the events are: T down, D2 down, D2 up, T up. The modifier is
            // therefore still held while the slot key goes down.
            foreach (Keys key in keys.Reverse())
                _script.RaiseKeyUp(key);
        }

        private void Tick(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // The world steps before Tick is raised, so the script sees the state after that
                // frame's movement.
                HostWorld.Step();
                _script.RaiseTick();
            }
        }

        private string ProfileFile(int slot, string name)
        {
            // E.g. slot 2 with "weapons.json" gives
            // scripts/CharacterProfile/CharacterProfile2/weapons.json.
            return Path.Combine(Scripts, "CharacterProfile", "CharacterProfile" + slot, name);
        }

        /// <summary>The ped of a profile model that the mod spawned, or null.</summary>
        private static WorldEntity Spawned(string model)
        {
            // Skips whichever ped is the player at the moment and returns the first ped with that
            // model.
            return HostWorld.Entities.FirstOrDefault(e => e.IsPed && e.Handle != HostWorld.PlayerPed && e.ModelName == model);
        }

        private static float Distance(WorldEntity a, WorldEntity b)
        {
            return (a.Position - b.Position).Length();
        }

        [Fact]
        public void StartWritesConfigProfilesAndVehicleWeaponsFiles()
        {
            // Deleting the config first makes Start write it again with its defaults, such as the
            // T modifier.
            File.Delete(ConfigPath);
            Start();

            Assert.Contains("[feed] WorkingCharacterSwitch ready", _out.ToString());
            Assert.Equal("T", (string)JObject.Parse(File.ReadAllText(ConfigPath))["SwapModifierKey"]);
            // Every slot from 1 to 8 must have its manifest on disk.
            for (int slot = 1; slot <= 8; slot++)
                Assert.True(File.Exists(ProfileFile(slot, "manifest.json")));
            Assert.True(File.Exists(Path.Combine(Scripts, "WorkingCompanionOperations", "VehicleWeapons", "VehicleWeapons.json")));
            Assert.True(File.Exists(Path.Combine(Scripts, "WorkingCharacterSwitch.log")));
        }

        [Fact]
        public void SwitchGoesToTheSlotAndTheActiveSlotAgainReturnsToTheOriginal()
        {
            Start();

            // T held with 2 selects slot 2; the 30 frames give the switch time to finish.
            Press(Keys.T, Keys.D2);
            Tick(30);
            WorldEntity profile = HostWorld.Get(HostWorld.PlayerPed);
            Assert.Equal("player_one", profile.ModelName);
            // The profile ped is expected more than 10 units from the original player.
            Assert.True(Distance(profile, HostWorld.Get(_player.Handle)) > 10f);

            // Pressing the slot that is already active is expected to switch back to the original
            // player ped.
            Press(Keys.T, Keys.D2);
            Tick(30);
            Assert.Equal(_player.Handle, HostWorld.PlayerPed);
        }

        [Fact]
        public void ExternalSessionStartedFromAProfileSlotReturnsToThatSlot()
        {
            Start();
            // The private _switchScene field is read by reflection so the test can start switches
            // to peds that are not profiles.
            SwitchSceneCoordinator scene = (SwitchSceneCoordinator)typeof(WorkingCharacterSwitch)
                .GetField("_switchScene", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_script);
            Ped first = HostWorld.SpawnPed("a_m_y_business_01", new Vector3(400f, 100f, 0f), false);
            // Starts an external switch to a new ped under the key "ext:first", coming from the
            // original player.
            Assert.True(scene.RequestSwitchToPed(first, _player, "test", "ext:first", null));
            Tick(30);

            // From the external target to slot 2, then a new external session from slot 2.
            Press(Keys.T, Keys.D2);
            Tick(30);
            Ped slot2 = new Ped(HostWorld.PlayerPed);
            Assert.Equal("player_one", HostWorld.Get(slot2.Handle).ModelName);
            Ped second = HostWorld.SpawnPed("a_m_y_business_02", new Vector3(500f, 100f, 0f), false);
            Assert.True(scene.RequestSwitchToPed(second, slot2, "test", "ext:second", null));
            Tick(30);
            // Toggling the session "ext:second" must return to the slot 2 ped that started it, not
            // to the first external target and not to the original player.
            Assert.True(scene.RequestToggle(new SwitchTarget("ext:second", second), second, "test"));
            Tick(30);

            Assert.Equal(slot2.Handle, HostWorld.PlayerPed);
        }

        [Fact]
        public void SwitchByControllerControls()
        {
            Start();

            // Modifier (85) held while select (201) commits the selected slot, 1 by default.
            HostWorld.HoldControls(new[] { 85, 201 });
            Tick(1);
            HostWorld.ReleaseControls();
            Tick(30);

            // Any switch away from the original player is enough here.
            Assert.NotEqual(_player.Handle, HostWorld.PlayerPed);
        }

        [Fact]
        public void TeleportBringsTheCharacterAndAppliesItsPendingLoadout()
        {
            // The stored loadout for slot 2 holds a pistol with 40 rounds.
            WeaponLoadoutDocument loadout = WeaponLoadoutDocument.CreateDefault();
            loadout.Weapons.Add(WeaponEntry.Create("WEAPON_PISTOL", 40, true));
            WriteProfileFile(2, "weapons.json", loadout);
            // Constructing a ModKernel with the scripts folder is expected to write the config
            // file, which the next line reads.
            new ModKernel(Scripts);
            JObject config = JObject.Parse(File.ReadAllText(ConfigPath));
            // Teleport is bound to O for this test only.
            config["TeleportModifierKey"] = "O";
            File.WriteAllText(ConfigPath, config.ToString());
            try
            {
                Start();
                Press(Keys.O, Keys.D2);
                Tick(2);
            }
            finally
            {
                // Deleting the config in finally keeps the O binding from carrying over to later
                // tests.
                File.Delete(ConfigPath);
            }

            WorldEntity companion = Spawned("player_one");
            // The teleported character must be within 30 units of the player and hold the stored
            // pistol and ammo.
            Assert.True(Distance(companion, HostWorld.Get(_player.Handle)) < 30f);
            Assert.Equal(WeaponHash.Pistol, companion.CurrentWeapon);
            Assert.Equal(40, companion.Weapons[WeaponHash.Pistol].Ammo);
        }

        [Fact]
        public void VehicleTeleportSeatsTheCharacterOrBringsItNearbyOnFoot()
        {
            Start();
            // U with 2 while on foot: the character must arrive on foot nearby, where Vehicle 0
            // means no vehicle.
            Press(Keys.U, Keys.D2);
            Tick(2);
            WorldEntity onFoot = Spawned("player_one");
            Assert.Equal(0, onFoot.Vehicle);
            Assert.True(Distance(onFoot, HostWorld.Get(_player.Handle)) < 30f);

            Vehicle car = HostWorld.SpawnVehicle("baller", new Vector3(102f, 100f, 0f));
            // The player takes seat -1 of the car, so the next vehicle teleport is expected to
            // seat slot 3's character in that same car.
            HostWorld.Seat(_player.Handle, car.Handle, -1);
            Press(Keys.U, Keys.D3);
            Tick(2);

            Assert.Equal(car.Handle, Spawned("player_two").Vehicle);
        }

        [Fact]
        public void ForcedRegroupSendsTheCompanionToTheActiveCharacter()
        {
            Start();
            Press(Keys.U, Keys.D2);
            Tick(2);
            WorldEntity companion = Spawned("player_one");
            // The companion is moved 200 units away so that a regroup has somewhere to go.
            companion.Position = new Vector3(300f, 100f, 0f);

            Press(Keys.I, Keys.D2);
            Tick(2);

            // The trailing space after the handle keeps, e.g., handle 1 from matching a task aimed
            // at handle 12.
            Assert.StartsWith("TASK_GOTO_ENTITY " + _player.Handle + " ", companion.Task);
        }

        [Fact]
        public void BodyguardToggleMovesTheCompanionBetweenGroups()
        {
            Start();
            Press(Keys.U, Keys.D2);
            Tick(2);
            WorldEntity companion = Spawned("player_one");

            Press(Keys.Y, Keys.D2);
            Tick(1);
            // The expected group is the string hash of the group name as an int; unchecked lets a
            // hash above int.MaxValue wrap to a negative value.
            Assert.Equal(unchecked((int)StringHash.AtStringHashUtf8("WCO_BODYGUARD")), companion.RelationshipGroup);

            Press(Keys.Y, Keys.D2);
            Tick(1);
            Assert.Equal(unchecked((int)StringHash.AtStringHashUtf8("WCO_STANDBY")), companion.RelationshipGroup);
        }

        [Fact]
        public void ProfilePedDeathGivesItsNoticeAndSavesItsWeapons()
        {
            Start();
            // Played once, the character's stored loadout is applied, so its weapons are kept.
            SwitchToSlot2AndBack();
            WorldEntity companion = Spawned("player_one");
            HostWorld.GiveWeapon(companion.Handle, WeaponHash.SMG, 120);
            Tick(2);
            // Past the notification throttle of the notices before.
            Thread.Sleep(1000);

            // 500 damage comes from a newly spawned ped, so the death has a killer.
            HostWorld.Damage(companion.Handle, 500, HostWorld.SpawnPed("g_m_y_ballasout_01", new Vector3(110f, 100f, 0f), true).Handle);
            Tick(2);

            // The feed line may say either "died" or "killed".
            Assert.Matches(@"\[feed\] .*(died|killed)", _out.ToString());
            // Spaces are stripped so the check does not depend on how the JSON is spaced.
            Assert.Contains("\"Ammo\":120", File.ReadAllText(ProfileFile(2, "weapons.json")).Replace(" ", string.Empty));
        }

        [Fact]
        public void LostPersonalVehicleIsReplacedBesideTheCharacterWhereItStands()
        {
            // Slot 2 is set to bring a personal vehicle, and two startup vehicles are enabled.
            CharacterProfileManifest manifest = CharacterProfileManifest.CreateDefault(2);
            manifest.SwitchWithVehicleMode = SwitchWithVehicleMode.PersonalVehicle;
            PersonalVehicleDocument vehicles = PersonalVehicleDocument.CreateDefault();
            foreach (string model in new[] { "sultan", "baller" })
                vehicles.Vehicles.Add(new PersonalVehicleEntry { VehicleModel = model, Enabled = true, UseAsStartupVehicle = true, PreferredSeat = -1 });
            WriteProfileFile(2, "manifest.json", manifest);
            WriteProfileFile(2, "vehicles.json", vehicles);
            Start();
            SwitchToSlot2AndBack();
            WorldEntity companion = Spawned("player_one");
            // Single requires exactly one non-ped entity, so only one of the two vehicles was
            // spawned.
            WorldEntity first = HostWorld.Entities.Single(e => !e.IsPed);

            // Long after the spawn, far from its spawn point on foot, the vehicle is gone.
            HostWorld.Move(companion.Handle, new Vector3(-900f, 700f, 0f));
            HostWorld.Delete(first.Handle);
            Tick(2);

            // The companion must stay where it was moved, and the replacement must be placed
            // within 10 units of it.
            Assert.Equal(new Vector3(-900f, 700f, 0f), companion.Position);
            Assert.True(Distance(HostWorld.Entities.Single(e => !e.IsPed), companion) < 10f);
        }

        /// <summary>
        /// After switching to slot 2 and back, the slot 2 character remains in the world as a
        /// spawned ped.
        /// </summary>
        private void SwitchToSlot2AndBack()
        {
            Press(Keys.T, Keys.D2);
            Tick(30);
            Press(Keys.T, Keys.D2);
            Tick(30);
        }

        private void WriteProfileFile<T>(int slot, string name, T document)
        {
            // The folder is created before the script starts so the store finds the written file.
            Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile(slot, name)));
            using (FileStream stream = File.Create(ProfileFile(slot, name)))
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, document);
        }

        [Fact]
        public void NewSaveGameFileIsWrittenIntoEachProgress()
        {
            // The save folder is the one under Documents in Rockstar Games/GTA V/Profiles.
            string profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Rockstar Games", "GTA V", "Profiles");
            string own = Path.Combine(profiles, "wcs-test-" + Guid.NewGuid().ToString("N"));
            // The highest folder this test makes is removed afterwards.
            string made = own;
            // Walks up to the highest missing ancestor. E.g. if Profiles is missing but GTA V
            // exists, made becomes the Profiles folder.
            while (!Directory.Exists(Path.GetDirectoryName(made)))
                made = Path.GetDirectoryName(made);
            Directory.CreateDirectory(own);
            try
            {
                Start();
                string save = Path.Combine(own, "SGTA50003");
                File.WriteAllText(save, "save");
                // progress.json stores the path JSON-escaped.
                string stored = save.Replace("/", "\\/");
                // Polls up to 50 times at 100 ms, about 5 seconds, until slot 8's progress.json
                // contains the path; every slot is checked afterwards.
                for (int i = 0; i < 50 && !File.ReadAllText(ProfileFile(8, "progress.json")).Contains(stored); i++)
                {
                    Thread.Sleep(100);
                    Tick(1);
                }

                for (int slot = 1; slot <= 8; slot++)
                    Assert.Contains(stored, File.ReadAllText(ProfileFile(slot, "progress.json")));
            }
            finally
            {
                Directory.Delete(made, true);
            }
        }

        [Fact]
        public void AbortedRemovesTheSpawnedEntities()
        {
            Start();
            Press(Keys.U, Keys.D2);
            Tick(2);
            Assert.NotNull(Spawned("player_one"));

            _script.RaiseAborted();
            _script = null;

            // Only the original player may be left in the world after the abort.
            Assert.Equal(new[] { _player.Handle }, HostWorld.Entities.Select(e => e.Handle));
        }
    }
}
