/*
 * Loads textures from Resources with point filtering into one cache, and builds recolored copies
 * of class sheets in a second cache keyed by sheet path plus the hero's palette choices. Hero gets
 * the source sheet through Load, maps base palette colors to the chosen variants, rewrites each
 * visible pixel through that map and uploads the result as a new texture. ClearCache empties both
 * caches, and it also runs on entering play mode.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HeroesHaveJobs.Game
{
    /// <summary>
    /// Loads art from Resources and recolors character sheets through the palettes
    /// a hero's appearance picks. Everything is cached.
    /// </summary>
    public static class ArtLibrary
    {
        private static readonly Dictionary<string, Texture2D> loaded = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by sheet path followed by one "|variant" part per palette section, so heroes with
        /// the same sheet and the same choices share one texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> recolored = new Dictionary<string, Texture2D>();

        public static void ClearCache() { loaded.Clear(); recolored.Clear(); }

        /// <summary>
        /// SubsystemRegistration runs on entering play mode even when domain reload is off, so
        /// textures from an earlier play session are not handed out again.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnPlay() { ClearCache(); }

        /// <summary>
        /// Matches on red, green and blue only, so a palette entry matches a pixel whatever its
        /// alpha; the hash packs the channels into 24 bits, e.g. (255,128,0) gives 0xFF8000.
        /// </summary>
        private sealed class Rgb : IEqualityComparer<Color32>
        {
            public bool Equals(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b;
            public int GetHashCode(Color32 c) => c.r << 16 | c.g << 8 | c.b;
        }

        public static Texture2D Load(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // A cached texture that Unity has destroyed compares equal to null; it is dropped and
            // loaded afresh.
            if (loaded.TryGetValue(path, out var cached))
            {
                if (cached != null) return cached;
                loaded.Remove(path);
            }
            var texture = Resources.Load<Texture2D>(path);
            if (texture == null) Debug.LogWarning("Missing art: " + path);
            else texture.filterMode = FilterMode.Point;
            if (texture != null) loaded[path] = texture;
            return texture;
        }

        /// <summary>An item's icon from the game data.</summary>
        public static Texture2D Item(HeroesHaveJobs.Core.Data.GameData data, string itemId)
        {
            if (!data.Items.TryGetValue(itemId, out var item)) return null;
            return Load(item.Icon);
        }

        /// <summary>An item's icon as the village knows it.</summary>
        public static Texture2D Item(HeroesHaveJobs.Core.Town.Village village, string itemId) =>
            Load(village.Item(itemId)?.Icon);

        /// <summary>The character's own sheet, rebuilt through its palette.</summary>
        public static Texture2D Hero(HeroesHaveJobs.Core.Data.GameData data, HeroesHaveJobs.Core.Town.Hero hero, bool portrait = false)
        {
            var art = data.Classes[hero.Class].Art;
            string sheet = portrait ? art.Portrait : art.Sprite;
            // Example: sheet "s", sections A then B in PaletteKeys order, and a hero choosing only
            // B="x" give the key "s||x".
            var key = sheet;
            foreach (string section in data.PaletteKeys.Keys)
                key += "|" + (hero.Appearance.TryGetValue(section, out string v) ? v : "");
            if (recolored.TryGetValue(key, out var cached)) return cached;

            var source = Load(sheet);
            if (source == null) return null;
            // A sheet whose pixels the CPU cannot read is not recolored; it is cached under the
            // hero's key as it is, so the check is not repeated.
            if (!source.isReadable) { recolored[key] = source; return source; }   // fallback only

            var map = new Dictionary<Color32, Color32>(new Rgb());
            // Each section maps its base palette (the PaletteKeys value) onto the chosen variant,
            // entry by entry at the same index; unset or unknown variants are skipped, and a color
            // listed by two sections takes the later mapping.
            foreach (var sect in data.PaletteKeys)
            {
                if (!hero.Appearance.TryGetValue(sect.Key, out string variant)
                    || !data.Palettes.ContainsKey(variant)) continue;
                var before = data.Palettes[sect.Value].Colors;
                var after = data.Palettes[variant].Colors;
                for (int i = 0; i < before.Count; i++) map[Parse(before[i])] = Parse(after[i]);
            }
            var pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a > 0 && map.TryGetValue(pixels[i], out Color32 n))
                    pixels[i] = new Color32(n.r, n.g, n.b, pixels[i].a);
            var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = key };
            texture.SetPixels32(pixels);
            // The second argument drops the CPU copy of the pixels, so the result lives on the GPU
            // only.
            texture.Apply(false, true);
            recolored[key] = texture;
            return texture;
        }

        public static Color32 Parse(string hex) { ColorUtility.TryParseHtmlString(hex, out Color c); return c; }
    }
}
