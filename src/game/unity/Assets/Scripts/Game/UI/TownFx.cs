/*
 * Animates the town picture by stacking absolutely positioned, pointer-ignoring elements on it,
 * each placed by converting a box in the 1280x720 scene into percentages of the picture. The
 * constructor builds the layers in drawing order: the scrolling sky strips, then the fixed town
 * art over them, then the sprites listed in town_fx, then four birds on top. It then schedules
 * Tick every 16 ms. Each tick shifts the sky, moves the birds and picks sprite frames from real
 * time, asking the caller's active callback whether each sprite's owner is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    // Tiny animation for the town picture: the sky scrolls under the fixed
    // foreground, a flock of birds crosses now and then, and the sprites listed
    // in town_fx play their frames while their owner is active. Every sprite is
    // an ordinary VisualElement that ignores the pointer, and its position is
    // its in-scene box scaled onto the picture.
    public sealed class TownFx
    {
        private const float SceneWidth = 1280f;
        private const float SceneHeight = 720f;
        private const float SkySpeed = 5f;     // scene pixels per second
        private const string Dir = "town/";

        private readonly VisualElement picture;
        private readonly Func<string, bool> active;
        private readonly List<Sprite> sprites = new List<Sprite>();
        private readonly List<VisualElement> skies = new List<VisualElement>();
        private readonly List<(VisualElement el, float phase)> birds = new List<(VisualElement, float)>();
        private readonly System.Random rng = new System.Random();
        private float skyWidth;
        private float nextFlock = 4f;
        private float flockAt = 0f, flockY = 0f;

        public TownFx(VisualElement picture, Func<string, bool> active)
        {
            this.picture = picture;
            this.active = active;
            var source = ArtLibrary.Load("town/town_sky");
            if (source != null)
            {
                skyWidth = source.width;

                // Enough copies of the strip, shifted together, always cover.
                var loop = LoopSky(source, 2);
                // One extra copy covers the gap left as the strips slide; for a 1000 pixel sky,
                // ceil(1.28) + 1 gives 3 strips.
                int copies = Mathf.CeilToInt(SceneWidth / skyWidth) + 1;
                // The width adds 4 scene pixels for the 2 padding columns on each side of the
                // looped texture.
                for (int i = 0; i < copies; i++) skies.Add(Add(loop, new Rect(0, 0, skyWidth + 4, SceneHeight)));
            }
            Add(ArtLibrary.Load(TownScene.Art), new Rect(0, 0, SceneWidth, SceneHeight));
            Load();
            for (int i = 0; i < 4; i++) birds.Add((Bird(), i * 0.9f));
            picture.schedule.Execute(Tick).Every(16);
        }

        /// <summary>
        /// Converts scene pixels to the picture's laid-out pixels, for translations and pivots that
        /// Percent lengths cannot express.
        /// </summary>
        private float PixelScale { get { return picture.resolvedStyle.width / SceneWidth; } }

        private VisualElement Add(Texture2D art, Rect box, string classes = null)
        {
            var el = new VisualElement { pickingMode = PickingMode.Ignore };
            el.style.position = Position.Absolute;
            // For example, a box at x = 640 starts at 50% of the picture's width.
            el.style.left = Length.Percent(box.x / SceneWidth * 100f);
            el.style.top = Length.Percent(box.y / SceneHeight * 100f);
            el.style.width = Length.Percent(box.width / SceneWidth * 100f);
            el.style.height = Length.Percent(box.height / SceneHeight * 100f);
            if (art != null) el.style.backgroundImage = new StyleBackground(art);
            if (classes != null) el.AddToClassList(classes);
            picture.Add(el);
            return el;
        }

        // Two wing bars, styled by the town-bird-wing class.
        private VisualElement Bird()
        {
            var el = Add(null, new Rect(0, 0, 10, 5));
            foreach (var (left, rotate) in new[] { (0f, 25f), (50f, -25f) })
            {
                var wing = new VisualElement { pickingMode = PickingMode.Ignore };
                wing.AddToClassList("town-bird-wing");
                wing.style.left = Length.Percent(left);
                wing.style.rotate = new Rotate(rotate);
                el.Add(wing);
            }
            return el;
        }

        private void Load()
        {
            var asset = Resources.Load<TextAsset>("town/town_fx");
            if (asset == null) return; // no effect data: the picture stays still
            foreach (var line in asset.text.Split('\n'))
            {
                // A line needs exactly 11 fields: kind, owner, art name, box x, y, width and
                // height, pivot x and y, frame count and frames per second; any other line is
                // skipped.
                var f = line.Trim().Split(',');
                if (f.Length != 11) continue;
                var s = new Sprite
                {
                    Kind = f[0], Owner = f[1],
                    Box = new Rect(float.Parse(f[3], CultureInfo.InvariantCulture), float.Parse(f[4], CultureInfo.InvariantCulture),
                        float.Parse(f[5], CultureInfo.InvariantCulture), float.Parse(f[6], CultureInfo.InvariantCulture)),
                    Pivot = new Vector2(float.Parse(f[7], CultureInfo.InvariantCulture), float.Parse(f[8], CultureInfo.InvariantCulture)),
                    Frames = new Texture2D[int.Parse(f[9])],
                    Fps = float.Parse(f[10], CultureInfo.InvariantCulture),
                    Phase = (float)rng.NextDouble() * 10f
                };
                for (int j = 0; j < s.Frames.Length; j++)
                    s.Frames[j] = ArtLibrary.Load(string.Format("{0}town_fx_{1}_{2}", Dir, f[2], j));
                s.El = Add(null, s.Box);
                sprites.Add(s);
            }
        }

        private void Tick()
        {
            float t = Time.realtimeSinceStartup;
            float k = PixelScale;
            // Before the picture has a width, nothing is moved.
            if (k <= 0f) return;

            // The sky strips share one scroll, staggered across their width.
            float scroll = (t * SkySpeed) % skyWidth;
            for (int i = 0; i < skies.Count; i++)
                skies[i].style.translate = new Translate(((i * skyWidth) - scroll) * k, 0);

            MoveBirds(t);

            foreach (var s in sprites)
            {
                // Sway sprites always animate; any other kind animates only while its owner is
                // active.
                bool show = s.Kind == "sway" || active(s.Owner);
                // A loop sprite stays visible when its owner is inactive, frozen on frame 0; any
                // other inactive sprite is hidden.
                s.El.style.display = show || s.Kind == "loop" ? DisplayStyle.Flex : DisplayStyle.None;
                // For example, t = 2.2, Phase 1 and 8 fps over 4 frames give (int)25.6 = 25, and
                // 25 % 4 is frame 1.
                int frame = show ? (int)((t + s.Phase) * s.Fps) % s.Frames.Length : 0;
                // Shown starts at -1, so the first tick always sets an image; after that the
                // background is replaced only when the frame changes.
                if (frame != s.Shown)
                {
                    s.Shown = frame;
                    s.El.style.backgroundImage = new StyleBackground(s.Frames[frame]);
                }
                if (s.Kind == "sway")
                {
                    // The pivot is given in scene coordinates, so it is made relative to the box
                    // and scaled to pixels; the two sine terms sway the sprite by at most 0.47
                    // degrees.
                    s.El.style.transformOrigin = new TransformOrigin((s.Pivot.x - s.Box.x) * k, (s.Pivot.y - s.Box.y) * k);
                    s.El.style.rotate = new Rotate(0.35f * Mathf.Sin(t * 0.9f + s.Phase) + 0.12f * Mathf.Sin(t * 2.3f + s.Phase));
                }
            }
        }

        private void MoveBirds(float t)
        {
            if (t > nextFlock)
            {
                flockAt = t;
                // Each flock crosses between 60 and 150 scene pixels down, and the next one starts
                // 18 to 38 seconds later.
                flockY = 60f + (float)rng.NextDouble() * 90f;
                nextFlock = t + 18f + (float)rng.NextDouble() * 20f;
            }
            float span = (t - flockAt) / 14f; // a flock takes 14 seconds to cross
            for (int i = 0; i < birds.Count; i++)
            {
                var (el, phase) = birds[i];
                // Birds stay shown until span reaches 1.1, about 15.4 seconds, so the trailing
                // birds can clear the right edge.
                bool inFlight = span >= 0f && span <= 1.1f;
                el.style.display = inFlight ? DisplayStyle.Flex : DisplayStyle.None;
                if (!inFlight) continue;
                // Each bird trails the one before it by 18 pixels: at span 0 the first is at -30
                // and the fourth at -84, and at span 1 the first is at 1310, past the 1280 edge.
                float x = -30f + span * 1340f - i * 18;
                float y = flockY + (i % 2) * 8 + Mathf.Sin(t * 1.3f + phase) * 4f;
                el.style.left = Length.Percent(x / SceneWidth * 100f);
                el.style.top = Length.Percent(y / SceneHeight * 100f);
                // Flipping the height between 1 and -0.6 about 1.4 times a second makes the wings
                // beat.
                el.style.scale = new Scale(new Vector3(1f, Mathf.Sin(t * 9f + phase) > 0f ? 1f : -0.6f, 1f));
            }
        }

        // A copy of the sky with pad wrapped columns on each side, so the
        // bilinear filter blends across the seam where the strips join.
        private static Texture2D LoopSky(Texture2D src, int pad)
        {
            int w = src.width, h = src.height;
            var tiled = new Texture2D(w + pad * 2, h, TextureFormat.RGBA32, false);
            var px = src.GetPixels32();
            var outPx = new Color32[(w + pad * 2) * h];
            int stride = w + pad * 2;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < stride; x++)
                {
                    // With pad 2 and a 100 pixel source, output column 0 reads source column 98,
                    // since -2 % 100 is -2, plus 100.
                    int sx = (x - pad) % w;
                    if (sx < 0) sx += w;
                    outPx[y * stride + x] = px[y * w + sx];
                }
            tiled.SetPixels32(outPx);
            tiled.filterMode = FilterMode.Bilinear;
            tiled.wrapMode = TextureWrapMode.Clamp;
            // Applying with the second argument true uploads the texture and frees its CPU pixel
            // copy, so the texture can no longer be read back.
            tiled.Apply(false, true);
            return tiled;
        }

        private sealed class Sprite
        {
            public string Kind, Owner;
            public Rect Box;
            public Vector2 Pivot;
            public VisualElement El;
            public Texture2D[] Frames;
            public float Fps, Phase;
            public int Shown = -1;
        }
    }
}
