/*
 * Keeps one village in memory and ties it to SaveStore. LoadSlot, NewGame and Continue switch
 * villages, saving the open one first and writing the new one at once, while Slots reads each
 * stored save for a menu summary. Attach and Detach move the subscription to village events, which
 * mark the session dirty and are forwarded through EventRaised. Update adds played time, passes
 * the current Unix time to the village every frame and autosaves dirty state every 20 seconds.
 * Awake loads the game data and prepares the save folder before any of this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Town;
using UnityEngine;

namespace HeroesHaveJobs.Game
{
    /// <summary>
    /// Summary of one save for a menu; IsLast marks the slot SaveStore holds as current.
    /// </summary>
    public sealed class SaveSlot
    {
        public string Id;
        public string Name;
        public int Heroes;
        public int Gold;
        public long Played;
        public DateTime LastWrite;
        public bool IsLast;
    }

    /// <summary>
    /// Owns the live village, saves and loads it (atomically, on a back up), autosaves on
    /// a timer and when the app pauses, and survives scene changes.
    /// </summary>
    public sealed class GameSession : MonoBehaviour
    {
        private const float AutosaveSeconds = 20f;

        public static GameSession Instance { get; private set; }
        public HeroesHaveJobs.Core.Data.GameData Data { get; private set; }
        public Village Village { get; private set; }

        public event Action Changed;
        public event Action<VillageEvent> EventRaised;

        /// <summary>
        /// Seconds since the last Save call, counted whether or not anything changed.
        /// </summary>
        private float saveTimer;
        private bool dirty;
        /// <summary>
        /// Set by OnVillageEvent; Update clears it before SyncTime to learn whether that frame's
        /// sync raised any event.
        /// </summary>
        private bool syncRaised;

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>One session per app, however many scenes are loaded.</summary>
        public static GameSession Create()
        {
            var host = new GameObject("Game Session");
            // DontDestroyOnLoad keeps the host, and so Instance, alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(host);
            return host.AddComponent<GameSession>();
        }

        private void Awake()
        {
            Instance = this;
            // The first read of Data loads the game data, and throws if rules.json is missing from
            // StreamingAssets.
            Data = GameDataLoader.Data;
            SaveStore.Prepare();
        }

        public List<SaveSlot> Slots()
        {
            var list = new List<SaveSlot>();
            foreach (var id in SaveStore.Ids())
            {
                // A save that fails to read or peek is logged and left out of the list; the
                // listing goes on.
                try
                {
                    string text = SaveStore.Read(id);
                    if (text == null) continue;
                    var peek = SaveGame.Peek(text);
                    list.Add(new SaveSlot
                    {
                        Id = id, Name = peek.Name, Played = (long)peek.PlayedSeconds,
                        Heroes = peek.Heroes?.Count ?? 0, Gold = peek.Gold,
                        LastWrite = SaveStore.WriteTime(id), IsLast = id == SaveStore.CurrentId,
                    });
                }
                catch (Exception e) { Debug.LogWarning($"Save {id} could not be listed: {e.Message}"); }
            }
            // The current slot comes first, then the rest with the newest write first.
            return list.OrderByDescending(s => s.IsLast).ThenByDescending(s => s.LastWrite).ToList();
        }

        /// <summary>
        /// Reads and parses every save on each access.
        /// </summary>
        public SaveSlot LastPlayed => Slots().FirstOrDefault();

        public Result Continue()
        {
            string id = SaveStore.CurrentId ?? SaveStore.MostRecentId();
            if (id == null) return Result.Fail("No village to continue.");
            return LoadSlot(id);
        }

        public Result LoadSlot(string id)
        {
            if (string.IsNullOrEmpty(id)) return Result.Fail("That save is gone.");
            // Loading the slot that is already open does nothing, so unsaved play is not replaced
            // by the file.
            if (Village != null && SaveStore.CurrentId == id) return Result.Success;
            if (Village != null) Save();
            try
            {
                string text = SaveStore.Read(id);
                if (text == null) return Result.Fail("That save is gone.");
                Attach(SaveGame.Read(Data, text));
                SaveStore.SetCurrent(id);
                // Saving straight away rewrites the file and moves the copy that was loaded into
                // the backup.
                Save();
                return Result.Success;
            }
            catch (Exception e)
            {
                Debug.LogError($"Could not load save {id}: {e}");
                // Quarantine moves the main file away; Read then falls back to the backup, so a
                // later try can load the last good copy.
                SaveStore.Quarantine(id);
                return Result.Fail("That save could not be read.");
            }
        }

        public Result NewGame(string name = null, PrestigeState prestige = null)
        {
            if (SaveStore.Ids().Count >= SaveStore.MaxSlots) return Result.Fail("Too many villages. Delete one first.");
            if (Village != null) Save();
            // The new id is made current before Attach so the Save below writes the new village
            // into its own folder.
            SaveStore.SetCurrent(SaveStore.AllocId());
            ulong seed = unchecked((ulong)DateTime.UtcNow.Ticks);
            Attach(Village.NewGame(Data, seed, Now, prestige, name));
            Save();
            return Result.Success;
        }

        /// <summary>Leave the village open without deleting it: back to the menu.</summary>
        public void Close()
        {
            if (Village == null) return;
            Save();
            Detach();
        }

        /// <summary>Start again with inherited traits; the rest of the village is deleted.</summary>
        public Result StartOver()
        {
            if (Village == null) return Result.Fail("No village.");
            var can = Village.CanStartOver();
            if (!can.Ok) return can;
            // Goes through NewGame, so the slot limit applies and the new village gets a new slot
            // id.
            return NewGame(Village.State.Name, Village.NextPrestige());
        }

        public Result DeleteSlot(string id)
        {
            if (string.IsNullOrEmpty(id)) return Result.Fail("That save is gone.");
            // Detaching first keeps a later Save from writing this village into whichever slot
            // SaveStore.Delete makes current.
            if (id == SaveStore.CurrentId) Detach();
            SaveStore.Delete(id);
            Changed?.Invoke();
            return Result.Success;
        }

        private void Attach(Village village)
        {
            if (Village != null) Village.EventRaised -= OnVillageEvent;
            Village = village;
            Village.EventRaised += OnVillageEvent;
            // Events raised while catching up reach OnVillageEvent and mark the session dirty.
            Village.SyncTime(Now);
            Changed?.Invoke();
        }

        private void Detach()
        {
            if (Village != null) Village.EventRaised -= OnVillageEvent;
            Village = null;
            Changed?.Invoke();
        }

        private void OnVillageEvent(VillageEvent e)
        {
            dirty = true;
            syncRaised = true;
            EventRaised?.Invoke(e);
        }

        private void Update()
        {
            if (Village != null)
            {
                // Unscaled time keeps counting while Time.timeScale is zero.
                Village.State.PlayedSeconds += Time.unscaledDeltaTime;
                syncRaised = false;
                Village.SyncTime(Now);
                if (syncRaised) Touch();
            }
            saveTimer += Time.unscaledDeltaTime;
            // Example: with the timer at 35 s and nothing dirty, the first event saves on the next
            // frame; after any save the next autosave waits at least 20 s.
            if (saveTimer >= AutosaveSeconds && dirty) Save();
        }

        /// <summary>Something changed the village that the player can see.</summary>
        public void Touch() { dirty = true; Changed?.Invoke(); }

        public void Save()
        {
            saveTimer = 0f;
            // Timer and flag reset even when there is nothing to write; a failed write sets dirty
            // again, so autosave retries 20 seconds later.
            dirty = false;
            if (Village == null || string.IsNullOrEmpty(SaveStore.CurrentId)) return;
            try { SaveStore.Write(SaveStore.CurrentId, SaveGame.Write(Village)); }
            catch (Exception e) { dirty = true; Debug.LogError("Save failed: " + e.Message); }
        }

        private void OnApplicationPause(bool paused)
        {
            // Writes the village when the app goes to the background.
            if (paused && Village != null) Save();
        }

        private void OnApplicationQuit()
        {
            if (Village != null) Save();
        }
    }
}
