// The host's part: boots the game on the Unity stand-in as Unity would, runs its frames,
// prints the screen as text and passes on the player's commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HeroesHaveJobs.Game.UI;
using UnityEngine;
using UnityEngine.UIElements;

static class Program
{
    const string Usage = "commands: N (click) | tap N X Y | type N TEXT | pick N CHOICE | hover N [X Y] | wait S | size W H | quit";
    /// <summary>
    /// The clickable elements from the last Print, in printed order; command number N means
    /// Numbered[N - 1], so numbers are valid only for the screen last shown.
    /// </summary>
    static readonly List<VisualElement> Numbered = new();
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time of the previous frame; it starts at 0, so the first frame's delta is the time
    /// since the program started.
    /// </summary>
    static double lastFrame;

    static int Main(string[] args)
    {
        int w = 960, h = 540;
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeroesHaveJobs");
        for (int i = 0; i < args.Length; i++)
        {
            // Any argument other than these two, or a "--data" with nothing after it, prints the
            // usage and exits with 1.
            if (args[i] == "--portrait") (w, h) = (450, 800);
            else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else { Console.WriteLine("usage: dotnet run --project examples/Player [-- [--portrait] [--data DIR]]"); return 1; }
        }
        // Both are set before Boot, so they are already in place when the game starts.
        Application.persistentDataPath = data;
        Screen.SetResolution(w, h, FullScreenMode.Windowed);
        EngineHost.Boot(typeof(AppRoot).Assembly);
        // One second of frames runs before each print, here and after every accepted command.
        Run(1);
        Print();

        string line;
        while (EngineHost.Running && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            // Piped input is echoed, so a transcript shows each command above its output.
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            // At most three parts: command, number and the rest, so "type 3 Old Mill" keeps "Old
            // Mill" whole in p[2].
            var p = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (p[0] == "quit") break;
            // A rejected command prints the usage and runs no frames, so the screen is not printed
            // again.
            if (!Command(p)) { Console.WriteLine(Usage); continue; }
            // The command may have stopped the engine; the loop then ends without running further
            // frames.
            if (!EngineHost.Running) break;
            Run(1);
            Print();
        }
        // Reached after "quit" or the end of input while the game still runs.
        if (EngineHost.Running) Application.Quit();
        return 0;
    }

    static bool Command(string[] p)
    {
        float x = 0, y = 0;
        bool Num(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        // "wait" and "size" need no element, so they are handled before the number lookup; after
        // "wait 5", Main still runs one more second.
        if (p[0] == "wait" && p.Length == 2 && Num(p[1], out var s)) { Run(s); return true; }
        if (p[0] == "size" && p.Length == 3 && int.TryParse(p[1], out int w) && int.TryParse(p[2], out int h))
        {
            Screen.SetResolution(w, h, FullScreenMode.Windowed);
            return true;
        }
        // A bare number is a click: "4" becomes "click 4".
        if (p.Length == 1 && int.TryParse(p[0], out _)) p = new[] { "click", p[0] };
        // A missing or non-numeric number rejects the command, but a number outside the list is
        // reported and counts as handled.
        if (p.Length < 2 || !int.TryParse(p[1], out int n)) return false;
        if (n < 1 || n > Numbered.Count) { Console.WriteLine($"no element [{n}]"); return true; }
        var e = Numbered[n - 1];
        var rest = p.Length > 2 ? p[2] : "";
        var xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // True only when the rest is exactly two numbers: "tap 2 10 20" gives (10, 20), while "tap
        // 2 10" matches no case and shows the usage.
        bool at = xy.Length == 2 && Num(xy[0], out x) && Num(xy[1], out y);
        switch (p[0])
        {
            case "click": EngineHost.Click(e); return true;
            case "tap" when at: EngineHost.Click(e, new Vector2(x, y)); return true;
            case "type" when e is TextField f: f.value = rest; return true;
            case "pick" when e is DropdownField d:
                // An exact match, ignoring case, wins over a prefix; among "Sword | Swift", "sw"
                // picks Sword, the first that starts with it.
                var choice = d.choices.FirstOrDefault(c => string.Equals(c, rest, StringComparison.OrdinalIgnoreCase))
                    ?? d.choices.FirstOrDefault(c => c.StartsWith(rest, StringComparison.OrdinalIgnoreCase));
                if (choice == null) Console.WriteLine("choices: " + string.Join(" | ", d.choices));
                else d.value = choice;
                return true;
            // Hover takes no coordinates or exactly two; anything else falls through to the usage.
            case "hover" when rest.Length == 0 || at: Hover(e, at ? new Vector2(x, y) : (Vector2?)null); return true;
        }
        // Also reached when a guard fails, such as "type" on an element that is not a TextField.
        return false;
    }

    // Runs frames for this many seconds of the wall clock, each given the real time since the last one.
    static void Run(double seconds)
    {
        // A do-while, so even "wait 0" runs one frame; frames are about 16 ms of sleep apart.
        var end = Clock.Elapsed.TotalSeconds + seconds;
        do
        {
            var now = Clock.Elapsed.TotalSeconds;
            EngineHost.Frame((float)(now - lastFrame));
            lastFrame = now;
            Thread.Sleep(16);
        } while (EngineHost.Running && Clock.Elapsed.TotalSeconds < end);
    }

    static void Hover(VisualElement e, Vector2? at)
    {
        // The snapshot taken before entering lets only elements that appear during the hover be
        // reported.
        var before = new HashSet<VisualElement>(Visible());
        EngineHost.PointerEnter(e);
        if (at.HasValue) EngineHost.PointerMove(e, at.Value);
        Run(0.5);
        if (!string.IsNullOrEmpty(e.tooltip)) Console.WriteLine("tooltip: " + e.tooltip);
        var shown = Visible().Where(v => !before.Contains(v)).ToHashSet();
        foreach (var v in shown)
            if (!shown.Contains(v.parent)) Console.WriteLine("hover: " + Text(v));
        if (shown.Count == 0 && string.IsNullOrEmpty(e.tooltip)) Console.WriteLine("hover: nothing appears");
        // The pointer leaves at once; no frames run after this until Main's next Run.
        EngineHost.PointerLeave(e);
    }

    static bool Shown(VisualElement e) => e.resolvedStyle.display != DisplayStyle.None;

    static IEnumerable<VisualElement> Visible()
    {
        // Roots and children are pushed reversed so they pop in document order; a hidden element's
        // whole subtree is skipped.
        var stack = new Stack<VisualElement>(EngineHost.Roots.Reverse());
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            if (!Shown(e)) continue;
            yield return e;
            foreach (var k in e.Children().Reverse()) stack.Push(k);
        }
    }

    // The visible text under an element, on one line.
    static string Text(VisualElement e)
    {
        var parts = new List<string>();
        void Walk(VisualElement v)
        {
            if (!Shown(v)) return;
            // A text element adds its text with line breaks flattened; a string field adds its
            // value in quotes.
            if (v is TextElement t && !string.IsNullOrWhiteSpace(t.text)) parts.Add(t.text.Replace('\n', ' '));
            else if (v is BaseField<string> f) parts.Add($"\"{f.value}\"");
            foreach (var k in v.Children()) Walk(k);
        }
        Walk(e);
        return string.Join(" · ", parts);
    }

    static bool Clickable(VisualElement e) => e is Button || e is BaseField<string> || (e.HasBubbleUpHandlers() && e.pickingMode == PickingMode.Position);

    static void Print()
    {
        Numbered.Clear();
        var sb = new StringBuilder();
        sb.AppendLine($"---- screen {Screen.width}x{Screen.height} ----");
        void Walk(VisualElement e, int depth)
        {
            if (!Shown(e)) return;
            string line = null;
            if (Clickable(e))
            {
                // Disabled elements are numbered too and only marked.
                Numbered.Add(e);
                line = $"[{Numbered.Count}] " + e switch
                {
                    Button => $"({Text(e)})",
                    TextField f => $"text field \"{f.value}\"",
                    DropdownField d => $"dropdown \"{d.value}\" of {string.Join(" | ", d.choices)}",
                    TextElement t when !string.IsNullOrWhiteSpace(t.text) => $"tap {e.layout.width:0}x{e.layout.height:0}: {t.text.Replace('\n', ' ')}",
                    _ => $"tap {e.layout.width:0}x{e.layout.height:0}",
                };
                if (!e.enabledInHierarchy) line += " (disabled)";
            }
            else if (e is TextElement t && !string.IsNullOrWhiteSpace(t.text)) line = t.text.Replace("\n", "\n" + new string(' ', depth * 2));
            if (line != null) sb.Append(' ', depth * 2).AppendLine(line);
            // Buttons and fields end the walk: their inner elements appear only inside their own
            // line.
            if (e is Button || e is BaseField<string>) return;
            // Depth grows only below an element that printed a line, so silent containers add no
            // indentation.
            foreach (var k in e.Children()) Walk(k, depth + (line != null ? 1 : 0));
        }
        foreach (var r in EngineHost.Roots) Walk(r, 0);
        Console.Write(sb.ToString());
    }
}
