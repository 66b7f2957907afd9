/*
 * Watches the save-game folders under the user's Documents directory and turns each real change to
 * a tracked save file into a queued SaveGameChange. Watcher events and the initial scan both feed
 * EnqueueIfTracked. It filters by file name, drops repeats with an unchanged write time and size,
 * and stamps each change with the auto-save flags last passed to SetAutoSaveState. Callers run
 * Start, poll TryDequeue from their own thread and call Dispose to stop watching.
 * CharacterProfileStore.ApplySaveGameChange records a dequeued change.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CharacterProfile
{
    public struct SaveGameChange
    {
        public string FullPath { get; set; }
        public DateTime LastWriteUtc { get; set; }
        public long SizeBytes { get; set; }
        public bool AutoSaveOff { get; set; }
        public bool AutoSaveInProgress { get; set; }
    }

    /// <summary>
    /// Watches GTA V's profile directories for changes to SGTA500 save
    /// files and queues each change for the caller to dequeue.
    /// </summary>
    public sealed class SaveGameMonitor : IDisposable
    {
        /// <summary>
        /// Copied into each change at enqueue time, so a later SetAutoSaveState does not alter
        /// changes already queued.
        /// </summary>
        private bool _autoSaveOff;
        private bool _autoSaveInProgress;
        private readonly Queue<SaveGameChange> _pending = new Queue<SaveGameChange>();
        /// <summary>
        /// Keyed by path ignoring case, holding the last write time and size queued for that file.
        /// </summary>
        private readonly Dictionary<string, Tuple<DateTime, long>> _lastSeen = new Dictionary<string, Tuple<DateTime, long>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public SaveGameMonitor(CharacterProfileLog log)
        {
            if (log == null) { throw new ArgumentNullException("log"); }
        }

        public void SetAutoSaveState(bool autoSaveOff, bool autoSaveInProgress)
        {
            _autoSaveOff = autoSaveOff;
            _autoSaveInProgress = autoSaveInProgress;
        }

        /// <summary>
        /// Roots that do not exist are skipped without a watcher and are not rechecked later. Each
        /// watcher is enabled before its root is scanned, so a write during the scan is still seen;
        /// the duplicate filter drops a second report of the same state.
        /// </summary>
        public void Start()
        {
            foreach (var root in ResolveProfilesRoots())
            {
                if (!Directory.Exists(root)) { continue; }
                var watcher = new FileSystemWatcher(root, "SGTA500*")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                watcher.Changed += OnChanged;
                watcher.Created += OnChanged;
                watcher.Renamed += OnRenamed;
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
                ScanExisting(root);
            }
        }

        /// <summary>
        /// Locks the queue because watcher callbacks enqueue on other threads; returns false with a
        /// default change when the queue is empty.
        /// </summary>
        public bool TryDequeue(out SaveGameChange change)
        {
            lock (_pending)
            {
                if (_pending.Count > 0)
                {
                    change = _pending.Dequeue();
                    return true;
                }
            }

            change = default(SaveGameChange);
            return false;
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            EnqueueIfTracked(e.FullPath);
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            EnqueueIfTracked(e.FullPath);
        }

        private void ScanExisting(string root)
        {
            foreach (var file in Directory.GetFiles(root, "SGTA500*", SearchOption.AllDirectories))
            {
                EnqueueIfTracked(file);
            }
        }

        /// <summary>
        /// A file that no longer exists is queued with size 0, and any exception while reading its
        /// info drops the event.
        /// </summary>
        private void EnqueueIfTracked(string path)
        {
            if (!IsTrackedSaveGame(path)) { return; }
            try
            {
                var info = new FileInfo(path);
                var lastWrite = info.LastWriteTimeUtc;
                var size = info.Exists ? info.Length : 0L;
                Tuple<DateTime, long> seen;
                // Watcher threads and Start share _lastSeen under its lock. Repeated watcher
                // events with the same write time and size are dropped; only a real change is
                // queued.
                lock (_lastSeen)
                {
                    if (_lastSeen.TryGetValue(path, out seen) && seen.Item1 == lastWrite && seen.Item2 == size)
                    {
                        return;
                    }

                    _lastSeen[path] = Tuple.Create(lastWrite, size);
                }

                lock (_pending)
                {
                    _pending.Enqueue(new SaveGameChange
                    {
                        FullPath = path,
                        LastWriteUtc = lastWrite,
                        SizeBytes = size,
                        AutoSaveOff = _autoSaveOff,
                        AutoSaveInProgress = _autoSaveInProgress
                    });
                }
            }
            catch { /* watcher may race atomic writes, ignore non-fatal */ }
        }

        /// <summary>
        /// Accepts only SGTA500 followed by text that parses as an integer from 0 to 15. SGTA50003
        /// gives 3 and is tracked, SGTA50016 gives 16 and is rejected, and SGTA500 alone or
        /// SGTA50003.bak fails to parse.
        /// </summary>
        private static bool IsTrackedSaveGame(string path)
        {
            var name = Path.GetFileName(path ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name)) { return false; }
            if (!name.StartsWith("SGTA500", StringComparison.OrdinalIgnoreCase)) { return false; }
            int slot;
            if (!int.TryParse(name.Substring(7), out slot)) { return false; }
            return slot >= 0 && slot <= 15;
        }

        /// <summary>
        /// Yields both roots whether or not they exist; Start skips the missing ones.
        /// </summary>
        private static IEnumerable<string> ResolveProfilesRoots()
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            yield return Path.Combine(docs, "Rockstar Games", "GTA V", "Profiles");
            yield return Path.Combine(docs, "Rockstar Games", "GTAV Enhanced", "Profiles");
        }

        /// <summary>
        /// Turns events off before disposing each watcher, then empties the list; changes already
        /// queued can still be dequeued.
        /// </summary>
        public void Dispose()
        {
            foreach (var watcher in _watchers)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }

            _watchers.Clear();
        }
    }
}
