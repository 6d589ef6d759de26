using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI;

/// <summary>
/// The world map, alive. These run as overlay elements keyed to the background painting's pixels:
/// frames that cycle on a clock, drifting clouds, and a little star-twinkle over the whole scene.
/// One tick loop drives all of it.
///
/// Everything is positioned as a percentage of the scene so the UI scales to any resolution; the
/// positions in the world_fx data are in 1280×720 scene pixels and converted once.
/// </summary>
public sealed class WorldFx
{
    /// <summary>
    /// Scene size of the world_fx data; every position is divided by it into a percentage.
    /// </summary>
    private const float SceneWidth = 1280, SceneHeight = 720;
    private const string Dir = "world/";

    private readonly VisualElement map;
    private readonly List<Sprite> sprites = [];
    private readonly List<Cloud> clouds = [];
    private readonly System.Random rng = new();
    private float cloudClock;

    public WorldFx(VisualElement map)
    {
        this.map = map;
        Load();
        map.generateVisualContent += DrawGlints;
        // The interval is in milliseconds, so this is roughly 60 ticks per second.
        map.schedule.Execute(Tick).Every(16);
    }

    private VisualElement Add(Rect box)
    {
        // Overlays ignore the pointer so they never block taps on map nodes underneath.
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.style.position = Position.Absolute;
        e.style.left = Length.Percent(box.x / SceneWidth * 100f);
        e.style.top = Length.Percent(box.y / SceneHeight * 100f);
        e.style.width = Length.Percent(box.width / SceneWidth * 100f);
        e.style.height = Length.Percent(box.height / SceneHeight * 100f);
        map.Add(e);
        return e;
    }

    /// Frame counts come from the data, not the code, so retouching a frame count is an edit not a build.
    private void Load()
    {
        var text = Resources.Load<TextAsset>("world/world_fx");
        if (text == null) return;
        foreach (var line in text.text.Split('\n'))
        {
            var p = line.Trim().Split(',');
            // Drift line: drift,name,width,height,top,speed. Its left is left at 0 here and set
            // from X on each tick.
            if (p.Length == 6 && p[0] == "drift")
            {
                var h = float.Parse(p[3], CultureInfo.InvariantCulture);
                var width = float.Parse(p[2], CultureInfo.InvariantCulture);
                var top = float.Parse(p[4], CultureInfo.InvariantCulture);
                var e = Add(new Rect(0, top, width, h));
                e.style.opacity = 0.42f;
                e.style.backgroundImage = new StyleBackground(ArtLibrary.Load("world/world_fx_" + p[1]));
                // Started spread across the sky, so the first thing you see isn't them lined up like a train.
                clouds.Add(new Cloud { El = e, X = 160 + clouds.Count * 420, Width = width,
                    Speed = float.Parse(p[5], CultureInfo.InvariantCulture) });
                continue;
            }
            // Sprite line: kind,name,x,y,width,height,frames,fps. Blank lines and lines with any
            // other field count are skipped.
            if (p.Length != 8) continue;
            var s = new Sprite
            {
                Frames = new Texture2D[int.Parse(p[6])],
                Fps = float.Parse(p[7], CultureInfo.InvariantCulture),
                // Randomised once, here, so the sprites do not flicker in unison.
                Phase = (float)rng.NextDouble() * 4f,
            };
            for (var i = 0; i < s.Frames.Length; i++)
                s.Frames[i] = ArtLibrary.Load($"{Dir}world_fx_{p[1]}_{i}");
            s.El = Add(new Rect(float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture),
                float.Parse(p[4], CultureInfo.InvariantCulture), float.Parse(p[5], CultureInfo.InvariantCulture)));
            // Shown moves off -1 only when the first frame loaded; otherwise Tick never animates
            // this sprite.
            if (s.Frames.Length > 0 && s.Frames[0] != null) { s.Shown = 0; s.El.style.backgroundImage = new StyleBackground(s.Frames[0]); }
            sprites.Add(s);
        }
    }

    private void Tick()
    {
        var now = Time.realtimeSinceStartup;
        foreach (var s in sprites)
        {
            if (s.Frames.Length == 0 || s.Frames[0] == null) continue;
            // With now 10.3, Phase 1.2 and Fps 4: (11.5 × 4) = 46, and 46 % 6 frames gives frame
            // 4.
            var frame = (int)((now + s.Phase) * s.Fps) % s.Frames.Length;
            // The style is rewritten only on a frame change, and a missing frame keeps the
            // previous one up.
            if (frame == s.Shown || s.Frames[frame] == null) continue;
            s.Shown = frame;
            s.El.style.backgroundImage = new StyleBackground(s.Frames[frame]);
        }

        // The first tick has no previous time, so clouds do not jump by the whole time since
        // startup.
        var dt = cloudClock == 0 ? 0f : now - cloudClock;
        cloudClock = now;
        foreach (var c in clouds)
        {
            c.X += c.Speed * dt;
            // Resetting to -Width makes a cloud enter fully from off the left edge instead of
            // popping in.
            if (c.X > SceneWidth) c.X = -c.Width;
            c.El.style.left = Length.Percent(c.X / SceneWidth * 100f);
        }
    }

    /// The star twinkle: a hair-cross of light at fixed points, each flaring on its own timer. The points
    /// are placed to sit on the painting's own specks, so it reads as them catching, not as overlaid stars.
    private void DrawGlints(MeshGenerationContext ctx)
    {
        var r = map.contentRect;
        // Before the first layout the rect is empty, and a unit scale of zero would draw nothing
        // useful.
        if (r.width <= 1) return;
        var now = Time.realtimeSinceStartup;
        var unit = r.width / SceneWidth;
        var line = ctx.painter2D;
        line.lineCap = LineCap.Round;
        // At least one pixel wide even when the map is scaled below the 1280 scene.
        line.lineWidth = Mathf.Max(1f, unit);
        // Glints are (x, y) as a percentage of the map.
        for (var i = 0; i < Glints.Length; i++)
        {
            var phase = (now + i * 0.73f) % 3.2f;            // each has its own rhythm, and being brief
            if (phase > 0.4f) continue;                      // most of the time there is nothing to see
            // Half a sine over the 0.4 s window: it fades in, peaks at 0.2 s, then fades out.
            var glow = Mathf.Sin(phase / 0.4f * Mathf.PI);
            var c = new Vector2(Glints[i].x / 100f * r.width, Glints[i].y / 100f * r.height);
            // Near the peak the arms jump to the longer length, so the flare reads as a pulse.
            var big = unit * (glow > 0.7f ? 2.2f : 1.3f);
            line.strokeColor = new Color(0.82f, 0.94f, 1f, glow * 0.75f);
            line.BeginPath(); line.MoveTo(new Vector2(c.x - big, c.y)); line.LineTo(new Vector2(c.x + big, c.y)); line.Stroke();
            line.BeginPath(); line.MoveTo(new Vector2(c.x, c.y - big)); line.LineTo(new Vector2(c.x, c.y + big)); line.Stroke();
        }
    }

    private static readonly Vector2[] Glints =
    {
        new(7.2f, 6.5f), new(20.7f, 3.8f), new(69.7f, 5.8f), new(94.8f, 7.8f),
        new(2.7f, 28.7f), new(4.7f, 43.6f), new(96.1f, 27.8f), new(98.2f, 39.7f),
        new(78.8f, 75.8f), new(94.7f, 81.7f), new(50f, 94.3f), new(29.5f, 93.9f),
    };

    private sealed class Sprite
    {
        public VisualElement El;
        public Texture2D[] Frames;
        public float Fps, Phase;
        /// <summary>
        /// -1 means no frame shown yet, so any real frame counts as a change.
        /// </summary>
        public int Shown = -1;
    }

    private sealed class Cloud
    {
        public VisualElement El;
        public float X, Width, Speed;
    }
}
