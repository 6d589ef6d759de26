// A plain stand-in for Unity (not rebuilt here): it draws nothing and plays no sound.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17 }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; set; }
    }

    public static class Application
    {
        private static string persistent;

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Assets");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath
        {
            get => persistent ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeroesHaveJobs");
            set => persistent = value;
        }
        /// <summary>
        /// A fixed string in this stub; Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Only prints the address; Unity opens it in the browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("Open " + url);

        public static void Quit()
        {
            foreach (var b in GameObject.Live()) (b as MonoBehaviour)?.Send("OnApplicationQuit");
            EngineHost.Running = false;
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => unscaledTime;
        internal static double clock;
        public static float unscaledTime => (float)clock;
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 960;
        public static int height { get; private set; } = 540;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.Windowed;
        public static Rect safeArea => new Rect(0, 0, width, height);

        /// <summary>
        /// Only records the numbers; Unity also resizes the window or display.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// A fixed 1920 by 1080 here, whatever the monitor; Unity reports the real display size.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, int> ints;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, int> Ints()
        {
            if (ints != null && loadedFrom == FilePath) return ints;
            ints = new Dictionary<string, int>();
            loadedFrom = FilePath;
            if (File.Exists(FilePath))
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var kv = line.Split('\t');
                    if (kv.Length == 2 && int.TryParse(kv[1], out int v)) ints[kv[0]] = v;
                }
            return ints;
        }

        internal static void Reset() => ints = null;

        public static int GetInt(string key, int defaultValue) => Ints().TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Ints()[key] = value;

        /// <summary>
        /// Nothing else in this stub writes the file; Unity also writes preferences to disk when
        /// the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            var lines = new List<string>();
            foreach (var kv in Ints()) lines.Add(kv.Key + "\t" + kv.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        // Not Unity's gradient noise, but smooth, repeatable and in 0..1 like it.
        public static float PerlinNoise(float x, float y) =>
            Clamp01(0.5f + 0.25f * (float)(Math.Sin(x * 1.7 + y * 0.3) + Math.Sin(y * 1.3 - x * 0.7 + 1.1)));
    }

    public static class Random
    {
        private static readonly System.Random Rng = new();
        /// <summary>
        /// NextDouble never gives 1, so value lies in [0, 1) here, unlike Unity, whose Random.value
        /// can be 1.
        /// </summary>
        public static float value => (float)Rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : Rng.Next(minInclusive, maxExclusive);
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            var s = htmlString?.Trim();
            // Only # forms parse here; Unity also accepts color names such as red.
            if (string.IsNullOrEmpty(s) || s[0] != '#') return false;
            s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                var t = "";
                foreach (char ch in s) t += new string(ch, 2);
                s = t;
            }
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
