using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeroesHaveJobs.Game.UI
{
    // One calm track and one bed of ambience for the town hub. The persistent
    // host keeps playing across scenes, so walking in and opening a shop only
    // changes the voices. Every source is an ordinary AudioSource on this host.
    public sealed class TownAudio : MonoBehaviour
    {
        private const string Dir = "audio/town_";
        private const string Home = "valley";
        private const float MusicVolume = 0.35f;
        private const float AmbienceVolume = 0.3f;
        private const float ShopVolume = 0.4f;
        private const float FadeSeconds = 1.5f;

        private static TownAudio instance;
        private readonly AudioSource[] music = new AudioSource[2];
        private readonly AudioSource[] ambience = new AudioSource[2];
        private readonly List<AudioSource> voices = new List<AudioSource>();
        private int current;
        private string region;
        private float nextFocus = float.PositiveInfinity;
        private bool onMap;
        private string focus;
        private string pendingFocus;
        private bool inTown;
        private bool ready;

        public static bool MusicOn
        {
            // With no stored setting, the default is on.
            get { return PlayerPrefs.GetInt("hhj.music", 1) == 1; }
            set { PlayerPrefs.SetInt("hhj.music", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static bool SoundOn
        {
            get { return PlayerPrefs.GetInt("hhj.sound", 1) == 1; }
            set { PlayerPrefs.SetInt("hhj.sound", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static void Enter(Func<string, bool> active, Func<string, float> pan)
        {
            Region(Home);
            // This runs after Region, which creates the instance, so the null check always passes
            // here.
            if (instance != null) instance.inTown = true;
        }

        // Switches to a region's music and ambience; the previous region fades
        // out over the same 1.5 second crossfade.
        public static void Region(string id)
        {
            EnsureInstance();
            // A null or empty id means the town itself.
            id = string.IsNullOrEmpty(id) ? Home : id;
            // Asking for the region already playing does nothing, so the track is not restarted.
            if (instance.region == id) return;
            instance.region = id;
            instance.EnsureSources();
            // Flipping between 0 and 1 puts the new region on the idle pair. Update then fades the
            // old pair out because it is no longer current, and that is the crossfade.
            instance.current = 1 - instance.current;
            Play(instance.music[instance.current],
                id == Home ? "audio/town_music" : "audio/region_" + id + "_music");
            Play(instance.ambience[instance.current],
                id == Home ? "audio/town_ambience" : "audio/region_" + id + "_ambience");
        }

        // The shop under the pointer. The change is applied in LateUpdate.
        public static void Focus(string shop)
        {
            EnsureInstance();
            instance.pendingFocus = shop;
        }

        // The map is up: the ambience keeps playing for however long it stays.
        public static void Map(bool shown)
        {
            if (instance != null) instance.onMap = shown;
        }

        // Leaving town lets the ambience fade out.
        public static void Leave()
        {
            if (instance != null) instance.inTown = false;
        }

        public const string TitleMusic = "audio/title_epic";
        public const string EndingMusic = "audio/ending_music";

        // The piece that plays in place of the region's music.
        private const float PieceVolume = 0.45f;
        private const float DuckedShare = 0.3f;
        private const float PieceFadeOutSeconds = 5f;
        private const float PieceGapSeconds = 25f;

        private AudioSource piece;
        private string pieceClip;
        private bool ducked;

        // When the piece may start again after it ended.
        private float pieceRestartAt;

        // A different clip starts without waiting out the gap.
        public static void Piece(string clip)
        {
            EnsureInstance();
            // A null clip keeps the current restart time. Only a new clip skips the gap.
            if (clip != null && clip != instance.pieceClip) instance.pieceRestartAt = 0f;
            instance.pieceClip = clip;
        }

        // While ducked, the piece plays at 30% of its volume.
        public static void Duck(bool on)
        {
            EnsureInstance();
            instance.ducked = on;
        }

        private static void EnsureInstance()
        {
            if (instance != null) return;
            var host = new GameObject("TownAudio");
            // The host survives scene loads, so the music is not cut when the scene changes.
            DontDestroyOnLoad(host);

            // A listener is added only when the scene has none.
            if (FindAnyObjectByType<AudioListener>() == null) host.AddComponent<AudioListener>();
            instance = host.AddComponent<TownAudio>();
        }

        private static void Play(AudioSource s, string clip)
        {
            if (s == null) return;
            s.clip = Resources.Load<AudioClip>(clip);
            // New clips start silent, and Update fades them up to their target.
            s.volume = 0f;
            if (s.clip != null) s.Play();
        }

        private void Awake()
        {
            EnsureSources();
        }

        private void OnDestroy()
        {
            // Clearing the instance lets the next static call build a fresh host.
            if (instance == this) instance = null;
        }

        // Two music and two ambience sources to crossfade between, plus two voices.
        private void EnsureSources()
        {
            if (ready && music[0] != null) return;
            for (int i = 0; i < 2; i++)
            {
                if (music[i] == null) music[i] = Source(null, true);
                if (ambience[i] == null) ambience[i] = Source(null, true);
            }
            while (voices.Count < 2) voices.Add(Source(null, false));

            ready = music[0] != null;
        }

        private AudioSource Source(string clip, bool loop)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = loop;
            s.volume = 0f;
            if (clip == null) return s;
            s.clip = Resources.Load<AudioClip>(Dir + clip);
            if (s.clip != null) s.Play();
            return s;
        }

        private void Update()
        {
            EnsureSources();
            if (!ready) return;
            // This is the fraction of a full fade per frame. Each volume multiplies it by its own
            // target, so every fade takes 1.5 seconds. At 60 fps music moves 1/60/1.5*0.35 ≈
            // 0.0039 per frame. Unscaled time keeps fades running while timeScale is zero.
            float rate = Time.unscaledDeltaTime / FadeSeconds;
            bool on = MusicOn, sound = SoundOn;
            for (int i = 0; i < 2; i++)
            {
                if (music[i] == null || ambience[i] == null) continue;
                bool wanted = i == current;

                // The piece and the music take the same space: while a piece is
                // set, the music fades out under it instead of layering.
                music[i].volume = Mathf.MoveTowards(
                    music[i].volume, wanted && on && pieceClip == null ? MusicVolume : 0f,
                    rate * MusicVolume);
                // Ambience plays while in town or while the map is shown.
                ambience[i].volume = Mathf.MoveTowards(
                    ambience[i].volume, wanted && sound && (inTown || onMap) ? AmbienceVolume : 0f,
                    rate * AmbienceVolume);

                // The outgoing region keeps playing under the fade and stops once
                // its own volume has run out.
                if (!wanted && music[i].isPlaying && music[i].volume <= 0f)
                {
                    music[i].Stop();
                    ambience[i].Stop();
                }
            }
            UpdatePiece(on, rate);
            foreach (var v in voices)
            {
                if (v == null) continue;
                // While a shop stays in focus, a voice keeps its starting volume. It fades only
                // when the focus clears or sound is turned off.
                if (focus == null || !sound)
                {
                    if (v.isPlaying) v.volume = Mathf.MoveTowards(v.volume, 0f, rate * ShopVolume);
                }

                // A voice faded to silence stops here.
                if (v.volume <= 0f && v.isPlaying) v.Stop();
            }
        }

        private void UpdatePiece(bool musicOn, float step)
        {
            if (pieceClip == null || !musicOn)
            {
                if (piece != null && piece.isPlaying)
                {
                    piece.volume = Mathf.MoveTowards(piece.volume, 0f, step * PieceVolume);
                    if (piece.volume <= 0f) piece.Stop();
                }
                return;
            }
            if (ReferenceEquals(piece, null)) piece = Source(null, false);
            // A clip's name is its file name without folders, so "audio/title_epic" matches
            // "title_epic". The clip is reloaded only when the piece changes.
            if (piece.clip == null || piece.clip.name != System.IO.Path.GetFileName(pieceClip))
            {
                piece.Stop();
                piece.clip = Resources.Load<AudioClip>(pieceClip);
            }
            if (piece.clip == null) return;
            if (!piece.isPlaying)
            {
                // Infinity means no restart is scheduled. The field starts at 0, so the first
                // piece plays at once. A piece stopped any other way waits the 25 second gap,
                // counted from the frame its stop is noticed.
                if (float.IsPositiveInfinity(pieceRestartAt)) pieceRestartAt = Time.unscaledTime + PieceGapSeconds;
                if (Time.unscaledTime < pieceRestartAt) return;
                piece.time = 0f;
                piece.volume = 0f;
                piece.Play();
                pieceRestartAt = float.PositiveInfinity;
            }

            // The last five seconds of the clip fade out.
            float target = PieceVolume * (ducked ? DuckedShare : 1f);
            float left = piece.clip.length - piece.time;
            // Min means the fade can only lower the volume. With 2.5 s left and no duck, the cap
            // is 0.45*0.5 = 0.225. When ducked the target is 0.45*0.3 = 0.135.
            if (left < PieceFadeOutSeconds) piece.volume = Mathf.Min(piece.volume, target * Mathf.Clamp01(left / PieceFadeOutSeconds));
            else piece.volume = Mathf.MoveTowards(piece.volume, target, step * PieceVolume);
            // Stopping here, 0.05 s before the end, times the gap from this frame.
            if (left <= 0.05f)
            {
                // At its end the piece waits out the gap before it plays again.
                piece.Stop();
                pieceRestartAt = Time.unscaledTime + PieceGapSeconds;
            }
        }

        private void LateUpdate()
        {
            ApplyFocus();

            // A new voice waits until no other voice is playing.
            if (focus == null || !SoundOn) return;
            foreach (var other in voices) if (other != null && other.isPlaying) return;
            if (Time.unscaledTime < nextFocus) return;

            // The first free voice, panned centre.
            var v = voices.Find(s => s != null && !s.isPlaying);
            if (v == null) return;
            v.clip = Resources.Load<AudioClip>(Dir + focus);
            // 0.4 * 1.6 gives 0.64, well under the cap of 1.
            v.volume = Mathf.Min(1f, ShopVolume * 1.6f);
            v.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
            v.panStereo = 0f;
            if (v.clip != null) v.Play();
            // The next repeat comes 18 to 36 s after this start, and only once the voice has
            // finished.
            nextFocus = Time.unscaledTime + UnityEngine.Random.Range(18f, 36f);
        }

        private void ApplyFocus()
        {
            if (focus == pendingFocus) return;
            bool starting = pendingFocus != null;
            focus = pendingFocus;

            // A new shop's first voice is immediate; only its repeats are
            // spaced out. Without a shop the clock does not run.
            nextFocus = starting ? Time.unscaledTime : float.PositiveInfinity;
        }
    }
}
