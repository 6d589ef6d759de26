// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public bool isReadable { get; protected set; } = true;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Apply only clears isReadable when asked; Unity's Apply also uploads the changed pixels
        /// to the GPU, which this stub never does.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        internal static Texture2D FromPng(byte[] bytes)
        {
            var img = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
            var t = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false);
            for (int y = 0; y < img.Height; y++)   // Unity keeps the bottom row first
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    t.pixels[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return t;
        }
    }

    public sealed class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public sealed class Font : Object { }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }

        internal static AudioClip FromWav(byte[] b)
        {
            int channels = 1, rate = 44100, bits = 16, data = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") data = size;
                p += 8 + size + (size & 1);
            }
            return new AudioClip { length = rate > 0 && channels > 0 && bits > 0 ? data / (float)(rate * channels * bits / 8) : 0 };
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<(Type, string), Object> Loaded = new();

        internal static void Reset() => Loaded.Clear();

        public static T Load<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (Loaded.TryGetValue((typeof(T), path), out var cached) && cached != null) return (T)cached;
            // Only these types load in this stub; any other Object type finds no extension and
            // gives null, where Unity can load it.
            var exts = typeof(T) == typeof(Texture2D) ? new[] { ".png" }
                : typeof(T) == typeof(TextAsset) ? new[] { ".txt" }
                : typeof(T) == typeof(UIElements.ThemeStyleSheet) ? new[] { ".tss" }
                : typeof(T) == typeof(UIElements.StyleSheet) ? new[] { ".uss" }
                : typeof(T) == typeof(Font) ? new[] { ".ttf", ".otf" }
                : typeof(T) == typeof(AudioClip) ? new[] { ".wav" } : new string[0];
            foreach (var ext in exts)
            {
                var file = Path.Combine(Application.dataPath, "Resources", path + ext);
                if (!File.Exists(file)) continue;
                // The style sheets and fonts come back empty, and their files are never read;
                // Unity loads their contents.
                Object asset = ext switch
                {
                    ".png" => Texture2D.FromPng(File.ReadAllBytes(file)),
                    ".txt" => new TextAsset(File.ReadAllText(file)),
                    ".tss" => new UIElements.ThemeStyleSheet(),
                    ".uss" => new UIElements.StyleSheet(),
                    ".wav" => AudioClip.FromWav(File.ReadAllBytes(file)),
                    _ => new Font(),
                };
                asset.name = Path.GetFileName(path);
                Loaded[(typeof(T), path)] = asset;
                return (T)asset;
            }
            return null;
        }
    }
}
