/*
 * Draws a building interior from the Rooms table, scaling its art to cover the element. For an
 * animated room with someone working, it also overlays a flickering glow plus spark and steam
 * particles. The constructor picks the art, using the idle variant when the room animates but
 * nobody works, hooks Fit to geometry changes and sets TownAudio focus on attach and detach. Only
 * the animated working case creates the glow and schedules Tick every 16 ms. Fit sets `shown`, the
 * rectangle the picture fills, and Tick and Spawn place everything as fractions of it, so nothing
 * moves until Fit has given it a width.
 */
using System.Collections.Generic;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace HeroesHaveJobs.Game.UI;

/// <summary>The inside of a workshop: its room art, and when someone's working there, heat and work — tiny sparks and steam from the anvil and a moving glow from a pit or stove.</summary>
public sealed class InteriorScene : VisualElement
{
    public sealed class Room
    {
        public string Art;
        public string Sound;
        public bool Animate;
        /// <summary>
        /// Fire, Sparks and Steam are positions given as fractions of the picture's width and
        /// height, and FireSize is a fraction of its width.
        /// </summary>
        public Vector2 Fire;
        public Vector2 Sparks;
        public Vector2 Steam;
        public float FireSize;
    }

    /// <summary>
    /// Keyed by building id. The constructor indexes this table directly, so an id missing from it
    /// throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, Room> Rooms = new()
    {
        ["building.forge"] = new Room { Art = "interiors/forge", Sound = "forge", Animate = true, Fire = new Vector2(0.19f, 0.50f), FireSize = 0.22f, Sparks = new Vector2(0.352f, 0.60f), Steam = new Vector2(0.469f, 0.57f) },
        ["building.mine"] = Static("interiors/mine", "mine"),
        ["building.herb_garden"] = Static("interiors/herb_garden", "herb_garden"),
        ["building.gem_quarry"] = Static("interiors/gem_quarry", "gem_quarry"),
        ["building.farmstead"] = Static("interiors/farmstead", "farmstead"),
        ["building.lumber_mill"] = Static("interiors/lumber_mill", "lumber_mill"),
        ["building.alchemy_lab"] = Static("interiors/alchemy_lab", "alchemy_lab"),
        ["building.jewelers"] = Static("interiors/jewelers", "jewelers"),
        ["building.town_hall"] = Static("interiors/town_hall", null),
        ["building.carpenter"] = Static("interiors/carpenter", "lumber_mill"),
        ["building.inn"] = Static("interiors/inn", null),
        ["building.visitors_hall"] = Static("interiors/visitors_hall", null),
        ["building.graveyard"] = Static("interiors/graveyard", null),
        ["building.storehouse"] = Static("interiors/storehouse", null),
    };

    /// <summary>
    /// A room with no animation. A null sound means no audio focus is set on attach.
    /// </summary>
    static Room Static(string art, string sound) => new() { Art = art, Sound = sound, Animate = false };

    readonly Room room;
    readonly VisualElement picture;
    readonly VisualElement glow;
    readonly List<Particle> particles = new();
    /// <summary>
    /// The scaled art's rectangle inside this element, set by Fit. Its width stays zero until the
    /// first fit, and Tick skips until then.
    /// </summary>
    Rect shown;
    /// <summary>
    /// Unscaled times for the next spark burst and steam puff. Both start at 0, so the first tick
    /// spawns both. `last` is the time of the previous tick.
    /// </summary>
    float nextStrike, nextPuff, last;
    /// <summary>
    /// Shared by every scene and built once, on first use.
    /// </summary>
    static Texture2D glowTexture;

    public InteriorScene(string buildingId, bool working = false)
    {
        room = Rooms[buildingId];
        style.overflow = Overflow.Hidden;
        picture = new VisualElement { pickingMode = PickingMode.Ignore };
        picture.style.position = Position.Absolute;
        var art = room.Animate && !working ? room.Art + "_idle" : room.Art;
        picture.style.backgroundImage = new StyleBackground(ArtLibrary.Load(art));
        Add(picture);
        RegisterCallback<GeometryChangedEvent>(_ => Fit());
        // Sound is focused only when someone is working and the room has a sound. Detaching clears
        // the focus.
        RegisterCallback<AttachToPanelEvent>(_ => TownAudio.Focus(working && !string.IsNullOrEmpty(room.Sound) ? room.Sound : null));
        RegisterCallback<DetachFromPanelEvent>(_ => TownAudio.Focus(null));
        // Otherwise glow stays null and Tick is never scheduled, so Tick never touches the missing
        // glow.
        if (!working || !room.Animate) return;
        glow = new VisualElement { pickingMode = PickingMode.Ignore };
        glow.style.position = Position.Absolute;
        glow.style.backgroundImage = new StyleBackground(GlowTexture());
        glow.style.unityBackgroundImageTintColor = new Color(1f, 0.55f, 0.15f);
        picture.Add(glow);
        // Setting this here keeps the first frame's dt small instead of measuring from zero.
        last = Time.unscaledTime;
        schedule.Execute(Tick).Every(16);
    }

    void Fit()
    {
        var source = ArtLibrary.Load(room.Art);
        var width = contentRect.width;
        var height = contentRect.height;
        if (source == null || width <= 0 || height <= 0) return;
        // Cover, centered — same composition the idle frame uses, so drawn particles line up with painted embers.
        var scale = Mathf.Max(width / source.width, height / source.height);
        shown = new Rect((width - source.width * scale) / 2, (height - source.height * scale) / 2, source.width * scale, source.height * scale);
        picture.style.left = shown.x;
        picture.style.top = shown.y;
        picture.style.width = shown.width;
        picture.style.height = shown.height;
    }

    class Particle
    {
        public VisualElement El;
        public Vector2 Pos, Vel;
        public float Age, Life, Size;
        public bool Steam;
    }

    static Texture2D GlowTexture()
    {
        if (glowTexture != null) return glowTexture;
        glowTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                // d is the distance from the centre divided by 32, clamped to 1. Alpha is (1-d)^2,
                // so it is about 1 at the centre and 0 at the edge and in the corners.
                var d = Mathf.Clamp01(Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32, 32)) / 32);
                glowTexture.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(1 - d, 2)));
            }
        glowTexture.Apply();
        return glowTexture;
    }

    void Tick()
    {
        var now = Time.unscaledTime;
        // Capping dt at 0.05 s stops particles from jumping a long way after a stall.
        var dt = Mathf.Min(0.05f, now - last);
        last = now;
        if (shown.width <= 0) return;
        // Pixel speeds and sizes are written for a picture 1280 wide; a picture 640 wide halves
        // them.
        var s = shown.width / 1280f;
        // The glow: a moving flicker of light over the embers, so the fire seems separate from the painting.
        var flicker = Mathf.PerlinNoise(now * 3, 0.3f);
        // The glow's size moves about 5% either side of FireSize times the width, and its opacity
        // moves between roughly 0.25 and 0.5, both following the same noise value.
        var px = room.FireSize * shown.width * (0.95f + 0.1f * flicker);
        glow.style.width = glow.style.height = px;
        glow.style.left = room.Fire.x * shown.width - px / 2;
        glow.style.top = room.Fire.y * shown.height - px / 2;
        glow.style.opacity = 0.25f + 0.25f * flicker;
        if (now >= nextStrike)
        {
            nextStrike = now + Random.Range(1f, 1.6f);
            // The integer Random.Range excludes its upper bound, so a burst is 10 to 17 sparks,
            // thrown upward (negative y) and spread sideways.
            var count = Random.Range(10, 18);
            for (var i = 0; i < count; i++)
                Spawn(false, new Vector2(Random.Range(-90f, 90f), Random.Range(-260f, -120f)) * s, Random.Range(0.4f, 0.8f), Random.Range(2f, 3.5f) * s);
        }
        if (now >= nextPuff)
        {
            // A single slow-rising puff every 0.3 to 0.5 s, lasting 2.5 to 3.5 s.
            nextPuff = now + Random.Range(0.3f, 0.5f);
            Spawn(true, new Vector2(Random.Range(-6f, 6f), Random.Range(-30f, -20f)) * s, Random.Range(2.5f, 3.5f), Random.Range(14f, 22f) * s);
        }
        // Walking backwards lets RemoveAt drop expired particles without skipping the next one.
        for (var i = particles.Count - 1; i >= 0; i--)
        {
            var p = particles[i];
            p.Age += dt;
            var a = p.Age / p.Life;
            if (a >= 1f) { p.El.RemoveFromHierarchy(); particles.RemoveAt(i); continue; }
            // Steam sways sideways on a sine wave that is offset by index. Sparks fall under a
            // gravity of 420*s px/s².
            if (p.Steam) p.Vel.x += Mathf.Sin(now * 1.3f + i) * 4 * s * dt; else p.Vel.y += 420 * s * dt;
            p.Pos += p.Vel * dt;
            // Steam grows to 2.5 times its size by the end of its life, and its opacity rises and
            // falls to a peak of 0.28 at mid-life. Sparks keep their size and fade as 1 - a².
            var sz = p.Steam ? p.Size * (1 + 1.5f * a) : p.Size;
            p.El.style.left = p.Pos.x - sz / 2;
            p.El.style.top = p.Pos.y - sz / 2;
            p.El.style.width = p.El.style.height = sz;
            p.El.style.opacity = p.Steam ? 0.28f * Mathf.Sin(Mathf.PI * a) : 1 - a * a;
        }
    }

    void Spawn(bool steam, Vector2 vel, float life, float size)
    {
        var source = steam ? room.Steam : room.Sparks;
        var el = new VisualElement { pickingMode = PickingMode.Ignore };
        el.style.position = Position.Absolute;
        if (steam)
        {
            el.style.backgroundImage = new StyleBackground(GlowTexture());
            el.style.unityBackgroundImageTintColor = new Color(0.85f, 0.8f, 0.75f);
        }
        else el.style.backgroundColor = Random.value < 0.5f ? new Color(1f, 0.85f, 0.4f) : new Color(1f, 0.55f, 0.15f);
        picture.Add(el);
        // The start point is a fraction of `shown`, in the picture's own coordinates, because
        // particles are children of the picture.
        particles.Add(new Particle { El = el, Vel = vel, Life = life, Size = size, Steam = steam, Pos = new Vector2(source.x * shown.width, source.y * shown.height) });
    }
}
