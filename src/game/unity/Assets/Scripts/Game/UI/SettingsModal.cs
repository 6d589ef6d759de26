using System;
using UnityEngine;
using UnityEngine.UIElements;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Game.UI {

public sealed class SettingsModal : Modal {
  public SettingsModal(AppRoot app) : base(app) { }

  public override string Title => "Settings";

  protected override void Build(VisualElement root) {
    Section(root, "Sound");
    // Each switch writes the setting at once; Switch then rebuilds, so the solid button follows
    // the new value.
    root.Add(Switch("Music", TownAudio.MusicOn, (bool on) => {
      TownAudio.MusicOn = on;
    }));
    root.Add(Switch("Sounds", TownAudio.SoundOn, (bool on) => {
      TownAudio.SoundOn = on;
    }));

    // A phone has one fixed screen, so the window controls only apply to an
    // actual desktop window.
    if (!Application.isMobilePlatform) {
      Section(root, "Display");
      // Any mode other than Windowed counts as fullscreen here, so the Fullscreen button is drawn
      // as the selected one.
      bool full = Screen.fullScreenMode != FullScreenMode.Windowed;
      VisualElement window = Ui.Row(Ui.Text("Window", "grow"));
      window.AddToClassList("settings-row");
      window.Add(Ui.Btn("Fullscreen", () => SetFullscreen(true), full ? "small" : "secondary small"));
      window.Add(Ui.Btn("Windowed", () => SetFullscreen(false), full ? "secondary small" : "small"));
      root.Add(window);
    }

    // Prestige and The End belong to the village being played. On the title
    // screen (outside a village) they simply aren't there.
    if (V != null) {
      HeroesHaveJobs.Core.Town.PrestigeState pr = V.State.Prestige;
      // A village that has never prestiged or finished a run (level 0, no runs) gets no Prestige
      // section.
      if (pr.Level > 0 || pr.Runs > 0) {
        PrestigeBonuses per = D.Rules.Prestige.PerLevel;
        Section(root, "Prestige");
        root.Add(Ui.Text(
          $"Prestige level {pr.Level} after {pr.Runs} tale{(pr.Runs == 1 ? "" : "s")}: " +
          $"+{Ui.Percent(per.Gold * pr.Level)} gold, " +
          $"+{Ui.Percent(per.Production * pr.Level)} from the shops.",
          "small good"));
      }

      if (V.State.Finished) {
        root.Add(Ui.Btn("The End: begin a new tale", () => App.OpenModal(new EndModal(App)), "wide"));
      }
    }

    Section(root, "About");
    VisualElement about = Ui.El("settings-about");
    about.Add(Ui.Text("Heroes Have Jobs " + Application.version, "small"));
    about.Add(Ui.Text("© 2026 Tamsin Verro", "small muted"));

    Label mail = Ui.Text("contact@mail.example", "small settings-link");
    mail.tooltip = "Write to us";
    Ui.OnTap(mail, () => Application.OpenURL("mailto:contact@mail.example"));
    about.Add(mail);

    root.Add(about);
  }

  VisualElement Switch(string label, bool on, Action<bool> set) {
    VisualElement row = Ui.Row(Ui.Text(label, "grow"));
    row.AddToClassList("settings-row");
    row.Add(Ui.Btn("On", () => { set(true); Rebuild(); }, on ? "small" : "secondary small"));
    row.Add(Ui.Btn("Off", () => { set(false); Rebuild(); }, on ? "secondary small" : "small"));
    return row;
  }

  void SetFullscreen(bool full) {
    if (full) {
      Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
    } else {
      // Windowed takes three quarters of the display each way, e.g. 1920x1080 becomes 1440x810.
      Screen.SetResolution(Mathf.RoundToInt(Display.main.systemWidth * 0.75f),
        Mathf.RoundToInt(Display.main.systemHeight * 0.75f), FullScreenMode.Windowed);
    }
    // The resolution change is not immediate: re-layout once the window has
    // had time to change size.
    Root.schedule.Execute(Rebuild).StartingIn(100);
  }
}

}
