/*
 * Keeps each village in saves/<id>/village.json under the persistent data path, with a .tmp and a
 * .bak beside it, and stores the current id in saves/current. Write stages the text in the temp
 * file, copies the old file to the backup and moves the temp in. Read falls back to the backup
 * when the main file is gone, and Ids and WriteTime likewise count a slot that has only a backup.
 * CurrentId is set by Prepare. Capture and Restore copy the whole saves tree by absolute path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HeroesHaveJobs.Game
{
    /// <summary>
    /// Up to twelve villages, each in its own folder, plus which one the app is on.
    /// Every write goes to a temporary file, the last good copy is kept beside it,
    /// and a save that will not read is set aside rather than deleted.
    /// </summary>
    public static class SaveStore
    {
        /// <summary>
        /// GameSession.NewGame checks this limit; Write does not.
        /// </summary>
        public const int MaxSlots = 12;

        public static string Root => UnityEngine.Application.persistentDataPath;
        public static string SavesDir => Path.Combine(Root, "saves");
        public static string CurrentId { get; private set; }

        public static string PathFor(string id) => Path.Combine(SavesDir, id, "village.json");
        private static string BackupFor(string id) => PathFor(id) + ".bak";
        private static string TempFor(string id) => PathFor(id) + ".tmp";
        private static string DirFor(string id) => Path.Combine(SavesDir, id);

        private static string CurrentFile => Path.Combine(SavesDir, "current");

        public static void Prepare()
        {
            Directory.CreateDirectory(SavesDir);
            // An empty current file, or one naming a slot with no main file, is replaced by the
            // slot with the newest write, or null when there is none; SetCurrent then rewrites the
            // file.
            CurrentId = File.Exists(CurrentFile) ? File.ReadAllText(CurrentFile).Trim() : null;
            if (string.IsNullOrEmpty(CurrentId) || !File.Exists(PathFor(CurrentId)))
                CurrentId = MostRecentId();
            if (CurrentId != null) SetCurrent(CurrentId);
        }

        public static List<string> Ids()
        {
            if (!Directory.Exists(SavesDir)) return new List<string>();
            // A folder counts as a slot if either the main file or its backup exists, so a
            // quarantined save that has a backup stays listed.
            return Directory.GetDirectories(SavesDir).Select(Path.GetFileName)
                .Where(id => File.Exists(PathFor(id)) || File.Exists(BackupFor(id))).ToList();
        }

        /// <summary>
        /// Null when there are no slots.
        /// </summary>
        public static string MostRecentId() =>
            Ids().OrderByDescending(WriteTime).FirstOrDefault();

        public static DateTime WriteTime(string id)
        {
            // Prefers the main file and falls back to the backup; with neither, DateTime.MinValue
            // sorts the slot last.
            string path = File.Exists(PathFor(id)) ? PathFor(id) : BackupFor(id);
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }

        /// <summary>
        /// The "N" format is 32 hex digits without dashes; the first 12 become the folder name.
        /// </summary>
        public static string AllocId() => Guid.NewGuid().ToString("N").Substring(0, 12);

        public static void SetCurrent(string id)
        {
            CurrentId = id;
            Directory.CreateDirectory(SavesDir);
            // A null or empty id removes the current file, so the next Prepare picks the newest
            // slot.
            if (string.IsNullOrEmpty(id))
            {
                if (File.Exists(CurrentFile)) File.Delete(CurrentFile);
                return;
            }
            File.WriteAllText(CurrentFile, id);
        }

        /// <summary>Atomic write with one backup of the last good save.</summary>
        public static void Write(string id, string text)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("Save slot id is empty.");
            Directory.CreateDirectory(DirFor(id));
            string temp = TempFor(id), path = PathFor(id);
            // The full text lands in the temp file first, so a failed write leaves the main file
            // and backup as they were.
            File.WriteAllText(temp, text);
            if (File.Exists(path))
            {
                File.Copy(path, BackupFor(id), true);
                // File.Move does not overwrite an existing file, so the main file is deleted
                // first; if the app stops between delete and move, Read still finds the backup.
                File.Delete(path);
            }
            File.Move(temp, path);
            // Writing a slot also makes it current.
            SetCurrent(id);
        }

        public static string Read(string id, bool backup = false)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string path = backup ? BackupFor(id) : PathFor(id);
            // One fallback level: a missing main file retries with the backup, and a missing
            // backup returns null.
            if (!File.Exists(path)) return backup ? null : Read(id, true);
            return File.ReadAllText(path);
        }

        public static void Delete(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            string dir = DirFor(id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (CurrentId == id)
            {
                // The newest remaining slot becomes current; with none left, SetCurrent deletes
                // the current file.
                CurrentId = MostRecentId();
                SetCurrent(CurrentId);
            }
        }

        /// <summary>Set a damaged save aside for inspection instead of deleting it.</summary>
        public static void Quarantine(string id)
        {
            string path = PathFor(id);
            if (!File.Exists(path)) return;
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            // The file moves to the persistent data root, outside saves, so Ids, Capture and
            // ClearAll no longer see it; only the backup stays in the slot.
            File.Move(path, Path.Combine(Root, "village.damaged-" + id + "-" + stamp + ".json"));
        }

        /// <summary>Every slot's files, for backing up the whole village.</summary>
        public static Dictionary<string, byte[]> Capture()
        {
            var files = new Dictionary<string, byte[]>();
            // Keys are absolute paths, temp and backup files included, so Restore writes them back
            // to the same places.
            void Add(string path) { if (File.Exists(path)) files[path] = File.ReadAllBytes(path); }
            Add(CurrentFile);
            if (Directory.Exists(SavesDir))
                foreach (string file in Directory.GetFiles(SavesDir, "*", SearchOption.AllDirectories)) Add(file);
            return files;
        }

        /// <summary>Replace all village data with the captured files.</summary>
        public static void Restore(Dictionary<string, byte[]> files)
        {
            ClearAll();
            if (files == null) return;
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Key));
                File.WriteAllBytes(file.Key, file.Value);
            }
            // Prepare re-reads the restored current file, or picks the newest slot if it names
            // none.
            Prepare();
        }

        public static void ClearAll()
        {
            // This also removes the current file, which lives inside saves; quarantined files in
            // the root stay.
            if (Directory.Exists(SavesDir)) Directory.Delete(SavesDir, true);
            CurrentId = null;
        }
    }
}
