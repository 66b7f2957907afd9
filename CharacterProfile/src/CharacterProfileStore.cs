/*
 * Keeps eight character profile folders under a root directory, each holding four JSON documents,
 * and logs sessions to one or two text files. LoadProfiles first reconciles the folders on disk:
 * it picks or creates one folder per slot, normalizes its manifest and creates any missing
 * document, then hands each unclaimed folder to quarantine. It then reads each slot's four
 * documents and writes them back. The Save and Update methods change a loaded profile in memory
 * and rewrite one file. All file access goes through TryRead, Ensure and Write, so an unreadable
 * file is replaced by a freshly built default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace CharacterProfile
{
    /// <summary>
    /// Maps slots 1 to 8 to a default ped model name, used when a manifest has no model.
    /// </summary>
    public static class CharacterProfileDefaults
    {
        public struct Seed
        {
            public int Slot { get; set; }
            public string PedModel { get; set; }
        }

        private static readonly Seed[] Seeds = new[]
        {
            new Seed { Slot = 1, PedModel = "player_zero" },
            new Seed { Slot = 2, PedModel = "player_one" },
            new Seed { Slot = 3, PedModel = "player_two" },
            new Seed { Slot = 4, PedModel = "ig_lamardavis" },
            new Seed { Slot = 5, PedModel = "mp_m_freemode_01" },
            new Seed { Slot = 6, PedModel = "p_franklin_02" },
            new Seed { Slot = 7, PedModel = "ig_lamardavis_02" },
            new Seed { Slot = 8, PedModel = "p_michael_02" }
        };

        /// <summary>
        /// Scans the seeds for a matching slot. Any other slot, such as 0 or 9, gets a seed
        /// carrying that slot number and mp_m_freemode_01, so callers never receive an empty model.
        /// </summary>
        public static Seed GetBySlot(int slot)
        {
            foreach (var seed in Seeds)
            {
                if (seed.Slot == slot) { return seed; }
            }
            return new Seed { Slot = slot, PedModel = "mp_m_freemode_01" };
        }
    }

    /// <summary>
    /// Writes timestamped lines to a main log file and optionally to a second bootstrap file; both
    /// are truncated when an instance is constructed, so each instance starts a fresh session.
    /// </summary>
    public sealed class CharacterProfileLog
    {
        private readonly string _path;
        private readonly string _bootstrapPath;

        public CharacterProfileLog(string path)
            : this(path, null)
        {
        }

        /// <summary>
        /// The bootstrap file is reset only if it is non-blank and differs from the main path
        /// ignoring case, so a shared file is not reset twice. The session header then goes through
        /// the normal Write path.
        /// </summary>
        public CharacterProfileLog(string path, string bootstrapPath)
        {
            _path = path;
            _bootstrapPath = bootstrapPath;
            ResetSessionFile(_path);
            if (!string.IsNullOrWhiteSpace(_bootstrapPath)
                && !string.Equals(_bootstrapPath, _path, StringComparison.OrdinalIgnoreCase))
            {
                ResetSessionFile(_bootstrapPath);
            }

            Write("INFO", "=== Session start " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ===");
        }

        public void Bootstrap(string message) { Write("BOOT", message); }
        public void Info(string message) { Write("INFO", message); }
        public void Warn(string message) { Write("WARN", message); }
        public void Error(string message) { Write("ERROR", message); }

        private void Write(string level, string message)
        {
            WriteTo(_path, level, message);
            // Every message goes to both files; a blank bootstrap path is skipped inside WriteTo,
            // and one equal to the main path is written once.
            if (!string.Equals(_bootstrapPath, _path, StringComparison.OrdinalIgnoreCase))
            {
                WriteTo(_bootstrapPath, level, message);
            }
        }

        /// <summary>
        /// Blank paths are ignored. FileMode.Create creates the file or cuts it to zero length, and
        /// FileShare.ReadWrite lets others keep it open for reading or writing meanwhile.
        /// </summary>
        private static void ResetSessionFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { return; }
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir)) { Directory.CreateDirectory(dir); }
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                // Truncate only once per CharacterProfile session.
                // Subsequent Write() calls append normally via File.AppendAllText.
            }
        }

        /// <summary>
        /// Creates the directory on every call, then appends one UTF-8 line of the form timestamp
        /// [LEVEL] message, with a null message written as empty text. Blank paths are skipped,
        /// which is how an absent bootstrap file is handled.
        /// </summary>
        private static void WriteTo(string path, string level, string message)
        {
            if (string.IsNullOrWhiteSpace(path)) { return; }
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) { Directory.CreateDirectory(directory); }
            File.AppendAllText(
                path,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + (message ?? string.Empty) + Environment.NewLine,
                Encoding.UTF8);
        }
    }

    public sealed class CharacterProfileStore
    {
        public const string ManifestFileName = "manifest.json";
        public const string ProgressFileName = "progress.json";
        public const string WeaponsFileName = "weapons.json";
        public const string VehiclesFileName = "vehicles.json";

        private readonly string _rootPath;
        private readonly string _quarantinePath;
        private readonly CharacterProfileLog _log;

        public CharacterProfileStore(string rootPath, string quarantinePath, string logPath)
            : this(rootPath, quarantinePath, logPath, null)
        {
        }

        public CharacterProfileStore(string rootPath, string quarantinePath, string logPath, string bootstrapLogPath)
        {
            _rootPath = rootPath;
            _quarantinePath = quarantinePath;
            // The log constructor truncates the log files, so each new store starts new log
            // sessions.
            _log = new CharacterProfileLog(logPath, bootstrapLogPath);
        }

        /// <summary>
        /// Returns exactly eight profiles in slot order, with index 0 holding slot 1.
        /// Reconciliation must run first because it supplies the folder read for each slot.
        /// </summary>
        public IReadOnlyList<LoadedCharacterProfile> LoadProfiles()
        {
            var targets = ReconcileProfileDirectories();
            var profiles = new List<LoadedCharacterProfile>();
            for (int slot = 1; slot <= 8; slot++)
            {
                profiles.Add(LoadDirectory(targets[slot - 1], slot));
            }

            return profiles;
        }

        /// <summary>
        /// After EnsureProfileFiles the four files normally exist, so Ensure mostly reads. Each
        /// document is then written back, rewriting the file in the indented layout of Write even
        /// when nothing changed.
        /// </summary>
        private LoadedCharacterProfile LoadDirectory(string folderPath, int slot)
        {
            var manifestPath = Path.Combine(folderPath, ManifestFileName);
            var progressPath = Path.Combine(folderPath, ProgressFileName);
            var weaponsPath = Path.Combine(folderPath, WeaponsFileName);
            var vehiclesPath = Path.Combine(folderPath, VehiclesFileName);

            var manifest = Ensure(manifestPath, () => CharacterProfileManifest.CreateDefault(slot));
            var progress = Ensure(progressPath, () => ProfileProgressDocument.CreateDefault());
            var weaponLoadout = Ensure(weaponsPath, () => WeaponLoadoutDocument.CreateDefault());
            var personalVehicles = Ensure(vehiclesPath, () => PersonalVehicleDocument.CreateDefault());

            // Persist any normalized defaults we just filled in.
            Write(manifestPath, manifest);
            Write(progressPath, progress);
            Write(weaponsPath, weaponLoadout);
            Write(vehiclesPath, personalVehicles);

            return new LoadedCharacterProfile
            {
                FolderName = Path.GetFileName(folderPath),
                FolderPath = folderPath,
                Manifest = manifest,
                Progress = progress,
                WeaponLoadout = weaponLoadout,
                PersonalVehicles = personalVehicles
            };
        }

        /// <summary>
        /// Does nothing for a missing profile or manifest, a blank name, or a name equal to the
        /// current one ignoring case. Otherwise the voice lock is re-derived before saving:
        /// switching to player_one clears the requested voice group and sets the hard-block flag,
        /// while switching to a non-protagonist model clears that flag.
        /// </summary>
        public void UpdateModelName(LoadedCharacterProfile profile, string modelName, string reason)
        {
            if (profile == null || profile.Manifest == null || string.IsNullOrWhiteSpace(modelName)) { return; }
            if (string.Equals(profile.Manifest.PedModel, modelName, StringComparison.OrdinalIgnoreCase)) { return; }
            profile.Manifest.PedModel = modelName;
            profile.Manifest.LastModelUpdateReason = reason ?? "Runtime model change.";
            PedVoiceGroupRules.NormalizeVoiceLock(profile.Manifest);
            Write(Path.Combine(profile.FolderPath, ManifestFileName), profile.Manifest);
        }

        public void SaveProgress(LoadedCharacterProfile profile, string reason)
        {
            if (profile == null || profile.Progress == null || string.IsNullOrWhiteSpace(profile.FolderPath)) { return; }
            profile.Progress.LastSyncReason = reason ?? string.Empty;
            Write(Path.Combine(profile.FolderPath, ProgressFileName), profile.Progress);
        }

        /// <summary>
        /// Persists the per-profile WeaponLoadoutDocument. The reason is
        /// recorded into WeaponLoadout.SyncReason.
        /// </summary>
        public void SaveWeaponLoadout(LoadedCharacterProfile profile, string reason)
        {
            if (profile == null || profile.WeaponLoadout == null || string.IsNullOrWhiteSpace(profile.FolderPath)) { return; }
            profile.WeaponLoadout.SyncReason = reason ?? string.Empty;
            Write(Path.Combine(profile.FolderPath, WeaponsFileName), profile.WeaponLoadout);
        }

        /// <summary>
        /// Unlike the other save methods, this one throws for a null profile and for a null or
        /// empty reason before it checks the documents.
        /// </summary>
        public void SavePersonalVehicles(LoadedCharacterProfile profile, string reason)
        {
            if (profile == null) { throw new ArgumentNullException("profile"); }
            if (string.IsNullOrEmpty(reason)) { throw new ArgumentException("'reason' cannot be null or empty.", "reason"); }
            if (profile == null || profile.PersonalVehicles == null || string.IsNullOrWhiteSpace(profile.FolderPath)) { return; }
            Write(Path.Combine(profile.FolderPath, VehiclesFileName), profile.PersonalVehicles);
        }

        /// <summary>
        /// The fields are copied into the progress document in memory before SaveProgress runs, so
        /// they change even if the write is then skipped for a blank folder path. The round-trip o
        /// format in invariant culture lets the write time be parsed back to the same UTC instant.
        /// </summary>
        public void ApplySaveGameChange(LoadedCharacterProfile profile, SaveGameChange change, string reason)
        {
            if (profile == null || profile.Progress == null) { return; }
            profile.Progress.LastSeenSaveFile = change.FullPath;
            profile.Progress.LastSeenSaveWriteTimeUtc = change.LastWriteUtc.ToString("o", CultureInfo.InvariantCulture);
            profile.Progress.LastSeenSaveSizeBytes = change.SizeBytes;
            profile.Progress.LastAutoSaveOff = change.AutoSaveOff;
            profile.Progress.LastAutoSaveInProgress = change.AutoSaveInProgress;
            SaveProgress(profile, reason ?? "SaveGameChanged");
        }

        /// <summary>
        /// Picks one folder per slot, from 1 to 8. It takes the exact CharacterProfileN folder if
        /// it exists. Otherwise it takes the first unclaimed folder whose name starts with that
        /// text, ignoring case, such as CharacterProfile3_old for slot 3. Failing both, it creates
        /// CharacterProfileN. The quarantine folder is left out of the candidates, and each chosen
        /// folder gets its files ensured before the next slot.
        /// </summary>
        private List<string> ReconcileProfileDirectories()
        {
            Directory.CreateDirectory(_rootPath);
            var existingDirectories = Directory.GetDirectories(_rootPath)
                .Where(p => !PathsEqual(p, _quarantinePath))
                .ToList();

            var active = new List<string>();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int slot = 1; slot <= 8; slot++)
            {
                var expectedName = "CharacterProfile" + slot;
                var expectedPath = Path.Combine(_rootPath, expectedName);
                string slotFolder = null;

                if (Directory.Exists(expectedPath)) { slotFolder = expectedPath; }
                if (slotFolder == null)
                {
                    slotFolder = existingDirectories.FirstOrDefault(p => !used.Contains(p)
                        && Path.GetFileName(p).StartsWith("CharacterProfile" + slot, StringComparison.OrdinalIgnoreCase));
                }
                if (slotFolder == null)
                {
                    slotFolder = expectedPath;
                    Directory.CreateDirectory(slotFolder);
                }

                EnsureProfileFiles(slotFolder, slot);
                active.Add(slotFolder);
                used.Add(slotFolder);
            }

            // Each root subdirectory not chosen for a slot goes to MoveToQuarantine. ToList takes
            // the listing before any folder is moved.
            foreach (var directory in Directory.GetDirectories(_rootPath).Where(p => !active.Any(a => PathsEqual(a, p))).ToList())
            {
                MoveToQuarantine(directory);
            }

            return active;
        }

        /// <summary>
        /// Only the manifest is normalized and always rewritten; the other three documents are
        /// written only when missing or unreadable.
        /// </summary>
        private void EnsureProfileFiles(string folderPath, int slot)
        {
            Directory.CreateDirectory(folderPath);
            var manifestPath = Path.Combine(folderPath, ManifestFileName);
            var progressPath = Path.Combine(folderPath, ProgressFileName);
            var weaponsPath = Path.Combine(folderPath, WeaponsFileName);
            var vehiclesPath = Path.Combine(folderPath, VehiclesFileName);

            var manifest = Ensure(manifestPath, () => CharacterProfileManifest.CreateDefault(slot));
            NormalizeManifest(manifest, slot);
            Write(manifestPath, manifest);

            Ensure(progressPath, () => ProfileProgressDocument.CreateDefault());
            Ensure(weaponsPath, () => WeaponLoadoutDocument.CreateDefault());
            Ensure(vehiclesPath, () => PersonalVehicleDocument.CreateDefault());
        }

        /// <summary>
        /// Repairs fields in place. Enum.IsDefined resets numbers from JSON that match no member,
        /// such as 99. Worked case: a distance of 0 becomes 75, a retry count of -3 becomes 16, and
        /// a seat index of -5 becomes -1. A blank startup location is derived after the mode is
        /// repaired, so it matches the final mode.
        /// </summary>
        private static void NormalizeManifest(CharacterProfileManifest manifest, int slot)
        {
            var defaults = CharacterProfileDefaults.GetBySlot(slot);
            if (manifest.Slot != slot) { manifest.Slot = slot; }
            if (string.IsNullOrWhiteSpace(manifest.PedModel)) { manifest.PedModel = defaults.PedModel; }
            if (!Enum.IsDefined(typeof(StartupPositioningMode), manifest.StartupPositioningMode))
            {
                manifest.StartupPositioningMode = StartupPositioningMode.LastKnownPosition;
            }
            if (!Enum.IsDefined(typeof(SwitchWithVehicleMode), manifest.SwitchWithVehicleMode))
            {
                manifest.SwitchWithVehicleMode = SwitchWithVehicleMode.None;
            }
            if (manifest.MinimumDistanceBetweenCharacters <= 0f) { manifest.MinimumDistanceBetweenCharacters = 75f; }
            if (manifest.RandomCandidateRetryCount <= 0) { manifest.RandomCandidateRetryCount = 16; }
            if (manifest.PreferredSeatIndex < -1) { manifest.PreferredSeatIndex = -1; }
            if (string.IsNullOrWhiteSpace(manifest.StartupLocationId))
            {
                manifest.StartupLocationId = manifest.StartupPositioningMode == StartupPositioningMode.LastKnownPosition
                    ? "progress.last-known"
                    : "random.default";
            }
            if (manifest.PreferredPersonalVehicleName == null) { manifest.PreferredPersonalVehicleName = string.Empty; }
            if (manifest.PreferredSeatSetId == null) { manifest.PreferredSeatSetId = string.Empty; }
            if (manifest.PreferredSeatId == null) { manifest.PreferredSeatId = string.Empty; }
            // Voice lock runs last so it sees the final model, which may just have been filled
            // from the slot default.
            PedVoiceGroupRules.NormalizeVoiceLock(manifest);
        }

        /// <summary>
        /// Finds a free name in quarantine by appending _1, _2 and so on: if Foo and Foo_1 are
        /// taken, Foo moves to Foo_2. A failed move is swallowed, so the folder stays in the root
        /// and is considered again on the next reconciliation.
        /// </summary>
        private void MoveToQuarantine(string source)
        {
            if (!Directory.Exists(source)) { return; }
            Directory.CreateDirectory(_quarantinePath);
            var destination = Path.Combine(_quarantinePath, Path.GetFileName(source));
            int suffix = 1;
            while (Directory.Exists(destination))
            {
                destination = Path.Combine(_quarantinePath, Path.GetFileName(source) + "_" + (suffix++));
            }
            try { Directory.Move(source, destination); }
            catch { }
        }

        /// <summary>
        /// Compares full paths ignoring case and one trailing separator kind, so a folder path with
        /// a trailing separator equals the same path without it; a null side never matches.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (left == null || right == null) { return false; }
            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false instead of throwing for a blank path, a missing file, any read or parse
        /// error, or a result that is not a T; value is then null.
        /// </summary>
        private static bool TryRead<T>(string path, out T value) where T : class
        {
            value = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { return false; }
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(T));
                    value = serializer.ReadObject(stream) as T;
                    return value != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// If the file cannot be read, the default is written over it at once, so a corrupt file's
        /// old content is lost.
        /// </summary>
        private static T Ensure<T>(string path, Func<T> factory) where T : class
        {
            T value;
            if (TryRead(path, out value)) { return value; }
            value = factory();
            Write(path, value);
            return value;
        }

        /// <summary>
        /// File.Create truncates an existing file. The writer leaves the stream to the using block
        /// and indents with two spaces, and Flush runs before the stream is disposed.
        /// </summary>
        private static void Write<T>(string path, T value) where T : class
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) { Directory.CreateDirectory(directory); }
            using (FileStream stream = File.Create(path))
            using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, true, "  "))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(writer, value);
                writer.Flush();
            }
        }
    }
}
