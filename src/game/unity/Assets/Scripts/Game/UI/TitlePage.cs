/*
 * Builds the title screen and its pop-up menus. TitleFx lays looping sprites, listed in a text
 * resource, over the painted title background; it sizes a fixed 1280x720 stage to cover the
 * background and swaps frames on a 16 ms schedule. TitlePage shows Continue and Load Game first
 * when Session has a last-played slot, and New Game first otherwise. LoadGameModal lists saves
 * with a two-step delete held in pendingDelete. NewGameModal collects a village name, and
 * GameMenuModal resumes, opens settings, or closes the session and returns to the title.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using HeroesHaveJobs.Core.Town;

namespace HeroesHaveJobs.Game.UI {

/// <summary>Small life on the title art: looping sprites placed on the
/// illustration (town/title_fx.txt).
///
/// Everything is positioned as a fraction of a 1280x720 scene, so the same
/// sprites land in place however the artwork is scaled or cropped -
/// the background is "cover"d.</summary>
public sealed class TitleFx {
  /// <summary>
  /// Sprite boxes in title_fx are given in these scene pixels; Add turns them into percentages of
  /// the stage.
  /// </summary>
  const float SceneWidth = 1280f;
  const float SceneHeight = 720f;
  const string Dir = "town/";

  sealed class Sprite {
    public VisualElement El;
    public Texture2D[] Frames;
    public float Fps;
    public float Phase;
    /// <summary>
    /// -1 means no frame has been assigned yet, so Tick's first computed index always differs from
    /// it.
    /// </summary>
    public int Shown = -1;
  }

  readonly VisualElement bg;
  readonly VisualElement stage;
  readonly List<Sprite> sprites = new List<Sprite>();
  readonly System.Random rng = new System.Random();

  public TitleFx(VisualElement bg) {
    this.bg = bg;
    // The stage goes into bg before Load runs, because Add parents every sprite to it.
    stage = new VisualElement { pickingMode = PickingMode.Ignore };
    stage.style.position = Position.Absolute;
    stage.style.overflow = Overflow.Visible;
    bg.Add(stage);
    Load();
    bg.RegisterCallback<GeometryChangedEvent>(_ => Fit());
    // Step the looping frames roughly 60 times a second.
    bg.schedule.Execute(Tick).Every(16);
    Fit();
  }

  /// <summary>Size the scene like CSS background-size: cover, and place it at
  /// the centre of the crop - so a wide (phone) window cuts off the art's
  /// top and bottom instead of shifting the sprites across the screen.</summary>
  void Fit() {
    Rect r = bg.contentRect;
    // Before layout the rect can be zero-sized; Fit then waits for the GeometryChangedEvent
    // registered in the constructor.
    if (r.width <= 1f || r.height <= 1f) return;
    // For an 800x720 window, k = max(0.625, 1) = 1, so the stage is 1280x720 with left = -240,
    // trimming 240 px from each side.
    float k = Mathf.Max(r.width / SceneWidth, r.height / SceneHeight);
    float w = SceneWidth * k;
    float h = SceneHeight * k;
    stage.style.left = (r.width - w) * 0.5f;
    stage.style.top = (r.height - h) * 0.5f;
    stage.style.width = w;
    stage.style.height = h;
  }

  VisualElement Add(Rect box) {
    VisualElement el = new VisualElement { pickingMode = PickingMode.Ignore };
    el.style.position = Position.Absolute;
    // A box at x = 640 becomes left 50%, so it follows the stage whatever scale Fit chose.
    el.style.left = Length.Percent(box.x / SceneWidth * 100f);
    el.style.top = Length.Percent(box.y / SceneHeight * 100f);
    el.style.width = Length.Percent(box.width / SceneWidth * 100f);
    el.style.height = Length.Percent(box.height / SceneHeight * 100f);
    stage.Add(el);
    return el;
  }

  void Load() {
    TextAsset text = Resources.Load<TextAsset>(Dir + "title_fx");
    if (text == null) return;
    foreach (string raw in text.text.Split('\n')) {
      string[] f = raw.Trim().Split(',');
      // Expected line shape: loop,name,x,y,w,h,frameCount,fps; other lines are skipped, but a bad
      // number in a loop line throws out of Load and the constructor.
      if (f.Length != 8 || f[0] != "loop") continue;
      Sprite s = new Sprite {
        Frames = new Texture2D[int.Parse(f[6])],
        Fps = float.Parse(f[7], CultureInfo.InvariantCulture),
        // Flames must not flicker together.
        Phase = (float)rng.NextDouble() * 3f
      };
      for (int i = 0; i < s.Frames.Length; i++) {
        // Frames may end up holding nulls; Load and Tick both check before using a frame.
        s.Frames[i] = ArtLibrary.Load(Dir + "title_fx_" + f[1] + "_" + i);
      }
      s.El = Add(new Rect(
        float.Parse(f[2], CultureInfo.InvariantCulture),
        float.Parse(f[3], CultureInfo.InvariantCulture),
        float.Parse(f[4], CultureInfo.InvariantCulture),
        float.Parse(f[5], CultureInfo.InvariantCulture)));
      // A sprite whose first frame is missing stays blank, and Tick skips it for good.
      if (s.Frames.Length > 0 && s.Frames[0] != null) {
        s.Shown = 0;
        s.El.style.backgroundImage = new StyleBackground(s.Frames[0]);
      }
      sprites.Add(s);
    }
  }

  void Tick() {
    float t = Time.realtimeSinceStartup;
    foreach (Sprite s in sprites) {
      if (s.Frames.Length == 0 || s.Frames[0] == null) continue;
      // Realtime keeps the loop running regardless of Time.timeScale. With t = 10, Phase = 0.5,
      // Fps = 8 and 4 frames: (int)(10.5 * 8) = 84, and 84 % 4 = 0.
      int i = (int)((t + s.Phase) * s.Fps) % s.Frames.Length;
      // Writing the style only on a change avoids a background update every 16 ms; a null frame
      // leaves the previous one showing.
      if (i == s.Shown || s.Frames[i] == null) continue;
      s.Shown = i;
      s.El.style.backgroundImage = new StyleBackground(s.Frames[i]);
    }
  }
}

public sealed class LoadGameModal : Modal {
  public LoadGameModal(AppRoot app) : base(app) { }

  public override string Title => "Load Game";
  protected override bool Large => true;

  /// <summary>
  /// Id of the one slot currently asking for delete confirmation; null means none, and each change
  /// is followed by Rebuild.
  /// </summary>
  string pendingDelete;

  protected override void Build(VisualElement root) {
    root.Add(Ui.Text("Pick a village to carry on. The others stay saved.", "muted small load-intro"));
    List<SaveSlot> slots = Session.Slots();
    if (slots.Count == 0) {
      root.Add(Ui.Text("No villages yet.", "muted"));
      return;
    }
    VisualElement grid = Ui.El("save-grid");
    foreach (SaveSlot s in slots) grid.Add(SlotCard(s));
    root.Add(grid);
  }

  VisualElement SlotCard(SaveSlot s) {
    VisualElement card = Ui.El(s.IsLast ? "card save-slot last" : "card save-slot");
    card.Add(Ui.Text(s.Name, "title save-slot-name"));
    // The confirming card replaces its stats and Play button with the warning and the Delete and
    // Keep choices.
    if (pendingDelete == s.Id) {
      card.Add(Ui.Text("Delete this village for good? The others stay.", "small bad save-slot-warn"));
      card.Add(Ui.Row(
        Ui.Btn("Delete", () => {
          Result r = Session.DeleteSlot(s.Id);
          pendingDelete = null;
          // pendingDelete is already cleared, so on failure Act gets the result and the card falls
          // back to normal once it is rebuilt.
          if (!r.Ok) { Act(r); } else { Rebuild(); }
        }, "danger small"),
        Ui.Btn("Keep", () => { pendingDelete = null; Rebuild(); }, "secondary small")
      ).AddTo("save-slot-actions"));
      return card;
    }

    card.Add(Ui.Text(s.IsLast ? "Last played" : Played(s), s.IsLast ? "small good" : "muted small"));
    // Playtime is floored at 60, so a brand-new save never shows less than that.
    card.Add(Ui.Text($"{Ui.Duration(Math.Max(60, s.Played))} played", "small"));
    card.Add(Ui.Text($"{s.Heroes} heroes  ·  {s.Gold:N0} gold", "small"));
    card.Add(Ui.Row(
      Ui.Btn("Play", () => Play(s.Id), "small save-slot-play"),
      Ui.Btn("Delete", () => { pendingDelete = s.Id; Rebuild(); }, "secondary small")
    ).AddTo("save-slot-actions"));
    return card;
  }

  void Play(string id) {
    Result r = Session.LoadSlot(id);
    // On failure the modal stays open and rebuilds its list from Session.
    if (!r.Ok) { Act(r); Rebuild(); return; }
    App.CloseAllModals();
    App.EnterVillage();
  }

  static string Played(SaveSlot slot) {
    // Negative ages, such as a LastWrite ahead of the clock, are clamped to 0; TitlePage has its
    // own wording for recent saves.
    long ago = (long)(DateTime.UtcNow - slot.LastWrite).TotalSeconds;
    return "played " + Ui.Duration(Math.Max(0, ago)) + " ago";
  }
}

public sealed class NewGameModal : Modal {
  public NewGameModal(AppRoot app) : base(app) { }

  public override string Title => "New village";
  protected override bool Compact => true;

  /// <summary>
  /// Pre-filled name; the field writes every edit back here, so Begin reads the latest text.
  /// </summary>
  string name = "Hearthvale";

  protected override void Build(VisualElement root) {
    root.Add(Ui.Text("Every dragon story starts with a village nobody has heard of.", "small new-game-quip"));
    root.Add(Ui.Text("Village name", "muted small"));
    TextField field = new TextField { value = name, maxLength = 24, label = "" };
    field.AddToClassList("title-name");
    field.RegisterValueChangedCallback(e => name = e.newValue);
    root.Add(field);
    root.Add(Ui.Btn("Begin", Begin, "wide"));
    root.Add(Ui.Btn("Cancel", Close, "secondary wide"));
  }

  void Begin() {
    Result r = Session.NewGame(name);
    // On failure the modal stays open with the typed name intact.
    if (!r.Ok) { Act(r); return; }
    App.ShowIntro();
  }
}

/// <summary>Escape from inside the village: keep playing, save, or go home.</summary>
public sealed class GameMenuModal : Modal {
  public GameMenuModal(AppRoot app) : base(app) { }

  public override string Title => "Menu";
  protected override bool Compact => true;

  protected override void Build(VisualElement root) {
    // With no loaded village only the name-and-playtime line is left out.
    if (V != null) {
      root.Add(Ui.Text(V.State.Name + "  ·  " + Ui.Duration(Math.Max(60, (long)V.State.PlayedSeconds)) + " played", "muted small"));
    }
    root.Add(Ui.Btn("Resume", Close, "wide"));
    root.Add(Ui.Btn("Settings", () => { Close(); App.OpenModal(new SettingsModal(App)); }, "secondary wide"));
    // Modals are closed before the session closes and the title page is shown.
    root.Add(Ui.Btn("Return to title", () => {
      App.CloseAllModals();
      Session.Close();
      App.Show("title");
    }, "secondary wide"));
  }
}

public sealed class TitlePage : Page {
  public TitlePage(AppRoot app) : base(app) {
    // Title music follows the page: it starts on attach, and Piece(null) runs on detach.
    Root.RegisterCallback<AttachToPanelEvent>(_ => TownAudio.Piece(TownAudio.TitleMusic));
    Root.RegisterCallback<DetachFromPanelEvent>(_ => TownAudio.Piece(null));
  }

  protected override bool Scrolls => false;

  protected override void Build(VisualElement root) {
    root.AddToClassList("title-screen");

    // The painted scene carries the whole look.
    VisualElement bg = Ui.El("title-bg");
    Texture2D scene = ArtLibrary.Load("town/title_screen");
    if (scene != null) bg.style.backgroundImage = new StyleBackground(scene);
    root.Add(bg);

    // The instance is not stored; its frame schedule and geometry callback are both registered on
    // bg.
    new TitleFx(bg);

    VisualElement col = Ui.El("title-col");
    col.Add(Ui.Text("HEROES", "title-word"));
    col.Add(Ui.Text("HAVE JOBS", "title-word"));
    col.Add(Ui.El("title-rule"));
    col.Add(Ui.Text("A village of working heroes", "title-tag"));

    SaveSlot last = Session.LastPlayed;
    if (last != null) {
      col.Add(Ui.Btn("Continue", Continue, "title-btn"));
      col.Add(Ui.Text($"{last.Name}  ·  {Ui.Duration(Math.Max(60, last.Played))} played  ·  {Played(last)}",
        "muted small title-meta"));
      col.Add(Ui.Btn("Load Game", () => App.OpenModal(new LoadGameModal(App)), "secondary title-btn"));
      col.Add(Ui.Btn("New Game", () => App.OpenModal(new NewGameModal(App)), "secondary title-btn"));
    } else {
      col.Add(Ui.Btn("New Game", () => App.OpenModal(new NewGameModal(App)), "title-btn"));
      // With no last-played slot, Load Game gets an empty action and a false flag.
      col.Add(Ui.Btn("Load Game", () => { }, "secondary title-btn", false));
    }

    col.Add(Ui.Btn("Settings", () => App.OpenModal(new SettingsModal(App)), "secondary title-btn"));
    // On a phone there is nothing to quit to; Android's back button does the
    // job. The desktop build gets a door out.
    if (!Application.isMobilePlatform && Application.platform != RuntimePlatform.WebGLPlayer) {
      col.Add(Ui.Btn("Exit Game", Application.Quit, "secondary title-btn"));
    }

    root.Add(col);
    root.Add(Ui.Text("v" + Application.version, "title-version"));
  }

  void Continue() {
    // Already playing something - just get back to it.
    if (Session.Village != null) { App.EnterVillage(); return; }
    Result r = Session.Continue();
    // The rebuild rereads Session.LastPlayed, so the buttons match whatever state the failed
    // Continue left behind.
    if (!r.Ok) { App.Toast(r.Error, true); Rebuild(); return; }
    App.EnterVillage();
  }

  static string Played(SaveSlot slot) {
    long ago = (long)(DateTime.UtcNow - slot.LastWrite).TotalSeconds;
    // 86400 seconds is a rolling 24 hours, not the calendar day, so a save from late yesterday
    // still reads "today".
    if (ago < 86400) return "last played today";
    return "played " + Ui.Duration(ago) + " ago";
  }
}

}
