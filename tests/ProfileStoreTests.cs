/*
 * Tests CharacterProfileStore, which keeps eight slot folders under a root, each with four JSON
 * files, and moves unknown folders to a quarantine folder. NewStore builds a store with its root,
 * quarantine and log paths under a unique temporary folder that Dispose deletes. LoadProfiles both
 * creates missing files and rewrites bad manifests, so it can be called twice in one test to check
 * edits.
 */
using System;
using System.IO;
using System.Linq;
using CharacterProfile;
using Xunit;

namespace WorkingCharacterSwitch.Tests
{
    public class ProfileStoreTests : IDisposable
    {
        private readonly string _top = Path.Combine(Path.GetTempPath(), "wcs-profiles-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Errors while deleting are ignored so cleanup cannot fail a test.
            try { Directory.Delete(_top, true); } catch { }
        }

        private CharacterProfileStore NewStore(out string root, out string quarantine)
        {
            root = Path.Combine(_top, "CharacterProfile");
            quarantine = Path.Combine(_top, "Quarantine");
            return new CharacterProfileStore(root, quarantine, Path.Combine(_top, "CharacterProfile.log"));
        }

        [Fact]
        public void LoadMakesEightSlotFoldersWithTheirFourFiles()
        {
            string root, quarantine;
            var profiles = NewStore(out root, out quarantine).LoadProfiles();

            // Profiles come back ordered by slot from 1 to 8, so index 1 is slot 2.
            Assert.Equal(Enumerable.Range(1, 8), profiles.Select(p => p.Manifest.Slot));
            Assert.Equal("player_one", profiles[1].Manifest.PedModel);
            foreach (var profile in profiles)
            {
                Assert.Equal("CharacterProfile" + profile.Manifest.Slot, profile.FolderName);
                foreach (string file in new[] { "manifest.json", "progress.json", "weapons.json", "vehicles.json" })
                    Assert.True(File.Exists(Path.Combine(root, profile.FolderName, file)), file);
            }
        }

        [Fact]
        public void EditedManifestIsKeptAndABadOneIsNormalized()
        {
            string root, quarantine;
            var store = NewStore(out root, out quarantine);
            store.LoadProfiles();
            string first = Path.Combine(root, "CharacterProfile1", "manifest.json");
            // Slot 1's model is switched from "player_zero" to another model, and the edit must
            // survive a reload.
            File.WriteAllText(first, File.ReadAllText(first).Replace("\"player_zero\"", "\"a_m_y_hipster_01\""));
            // This manifest gives the wrong slot, an empty model, an unknown positioning mode and
            // out-of-range numbers.
            File.WriteAllText(Path.Combine(root, "CharacterProfile2", "manifest.json"),
                "{\"Slot\":7,\"PedModel\":\"\",\"StartupPositioningMode\":42,\"MinimumDistanceBetweenCharacters\":-1,\"RandomCandidateRetryCount\":0,\"SwitchWithVehicleMode\":0,\"PreferredSeatIndex\":-5}");

            var profiles = store.LoadProfiles();

            Assert.Equal("a_m_y_hipster_01", profiles[0].Manifest.PedModel);
            var bad = profiles[1].Manifest;
            // The slot comes from the folder, not the file: 7 becomes 2. An empty model, mode 42,
            // distance -1, retry count 0 and seat -5 are replaced with the defaults checked below.
            Assert.Equal(2, bad.Slot);
            Assert.Equal("player_one", bad.PedModel);
            Assert.Equal(StartupPositioningMode.LastKnownPosition, bad.StartupPositioningMode);
            Assert.Equal("progress.last-known", bad.StartupLocationId);
            Assert.Equal(SwitchWithVehicleMode.None, bad.SwitchWithVehicleMode);
            Assert.Equal(75f, bad.MinimumDistanceBetweenCharacters);
            Assert.Equal(16, bad.RandomCandidateRetryCount);
            Assert.Equal(-1, bad.PreferredSeatIndex);
            // The normalized manifest is also written back to disk.
            Assert.Matches("\"Slot\":\\s*2,", File.ReadAllText(Path.Combine(root, "CharacterProfile2", "manifest.json")));
        }

        [Fact]
        public void StrayFoldersGoToQuarantineAndAPrefixedFolderFillsAMissingSlot()
        {
            string root, quarantine;
            var store = NewStore(out root, out quarantine);
            Directory.CreateDirectory(Path.Combine(root, "Junk"));
            // Quarantine already holds a Junk folder, so the moved folder is expected to be
            // renamed Junk_1.
            Directory.CreateDirectory(Path.Combine(quarantine, "Junk"));
            // With no CharacterProfile3 folder, this prefixed folder is expected to be taken for
            // slot 3.
            Directory.CreateDirectory(Path.Combine(root, "CharacterProfile3_old"));

            var profiles = store.LoadProfiles();

            Assert.Equal("CharacterProfile3_old", profiles[2].FolderName);
            Assert.False(Directory.Exists(Path.Combine(root, "Junk")));
            Assert.True(Directory.Exists(Path.Combine(quarantine, "Junk_1")));
        }
    }
}
