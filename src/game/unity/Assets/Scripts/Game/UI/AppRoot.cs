/*
 * Builds and runs the game's whole UI in one Unity UI Toolkit document that is created by code
 * once a scene has loaded, then kept across scene loads. One page is shown at a time in a content
 * area under optional top and sub bars, with modal overlays and toasts on layers above. Session
 * change and village events bump a version counter, and OnChanged decides whether to rebuild the
 * current page and open modals or just tick them. Update drives per-frame page work, a
 * quarter-second refresh, deferred expedition reports and endings, and changes to orientation and
 * safe area.
 */
using System;
using System.Collections.Generic;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>
    /// The whole game's UI shell: one screen at a time under the same top bar and
    /// sub bar, with modals and toasts layered above. Switching screens is instant -
    /// one Clear(), one Add().
    /// </summary>
    public sealed class AppRoot : MonoBehaviour
    {
        /// <summary>
        /// Every page is built once in OnEnable and reused, keyed by the ids that Show and
        /// ShowBuilding take.
        /// </summary>
        private readonly Dictionary<string, Page> pages = new Dictionary<string, Page>();
        /// <summary>
        /// Open modals in opening order, so they are rebuilt or ticked in that order.
        /// </summary>
        private readonly List<Modal> modals = new List<Modal>();

        private UIDocument document;
        private VisualElement root, content, modalLayer, toastLayer, topBar, subBar, menuButton;
        private Label goldLabel, populationLabel, foodLabel, subTitle;
        private Page current;
        private string currentId;
        /// <summary>
        /// version counts changes and builtVersion records the last one that was rebuilt. They
        /// start unequal, so the first refresh with a village always rebuilds.
        /// </summary>
        private int version = 1, builtVersion;
        private Rect lastSafeArea;
        private float nextUiTick;
        /// <summary>
        /// Set by Invalidate and Act and cleared by the next OnChanged, so a page's HoldRebuild
        /// never blocks a rebuild the player caused.
        /// </summary>
        private bool playerActed;
        private VillageEvent pendingExpeditionReport;
        /// <summary>
        /// The frame in which an expedition return arrived: toasts in that frame are dropped, and
        /// the report opens on a later frame.
        /// </summary>
        private int quietFrame = -1;
        private bool pendingEnding;

        public static AppRoot Instance { get; private set; }
        public GameSession Session { get; private set; }
        /// <summary>True when the screen is wider than tall - laid out against the
        /// landscape reference board.</summary>
        public bool Wide { get; private set; }

        /// <summary>
        /// Only pages listed here get the sub bar, and its title comes from this table.
        /// </summary>
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>
        {
            ["heroes"] = "Castle", ["work"] = "Notice board",
        };

        // Portrait 450x800, landscape 960x540.
        private static readonly Vector2Int PortraitReference = new Vector2Int(450, 800);
        private static readonly Vector2Int LandscapeReference = new Vector2Int(960, 540);

        // ---------------- boot ----------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Boot()
        {
            // A second boot, for example after another scene load, keeps the existing shell.
            if (Instance != null) return;
            var go = new GameObject("App");
            go.SetActive(false);                 // fully configure before OnEnable runs
            DontDestroyOnLoad(go);

            // The UIDocument is added before AppRoot, because AppRoot's Awake looks it up, and
            // Awake only runs at SetActive(true).
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = CreatePanelSettings();
            go.AddComponent<AppRoot>();
            go.SetActive(true);
        }

        private static PanelSettings CreatePanelSettings()
        {
            var ps = ScriptableObject.CreateInstance<PanelSettings>();
            ps.themeStyleSheet = Resources.Load<ThemeStyleSheet>("HHJ/Theme");
            ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            ps.referenceResolution = PortraitReference;
            ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            // Match 0 scales by width in portrait; ApplyOrientation switches to 1, height, in
            // landscape. A 1080-pixel-wide portrait screen gives a scale of 1080/450 = 2.4.
            ps.match = 0f;
            ps.clearColor = true;
            ps.colorClearValue = new Color32(0x24, 0x1D, 0x2C, 0xFF);
            return ps;
        }

        private void Awake()
        {
            Instance = this;
            // Settings for the whole application are applied each time the component awakes.
            Application.targetFrameRate = 60;
            // Adopt a GameSession that already exists instead of creating a second one.
            Session = GameSession.Instance != null ? GameSession.Instance : GameSession.Create();
            document = GetComponent<UIDocument>();
        }

        private void OnEnable()
        {
            root = document.rootVisualElement;
            // Clearing first means that enabling again rebuilds the tree instead of stacking a
            // second copy.
            root.Clear();

            var sheet = Resources.Load<StyleSheet>("HHJ/Main");
            if (sheet != null) root.styleSheets.Add(sheet);
            // The pixel font is set here from a Font asset loaded from Resources.
            var pixel = Resources.Load<Font>("HHJ/Fonts/Silkscreen");
            if (pixel != null)
                root.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(pixel));

            var app = Ui.El("app");
            app.style.flexGrow = 1;
            root.Add(app);

            topBar = BuildTopBar();
            app.Add(topBar);
            subBar = BuildSubBar();
            app.Add(subBar);
            content = Ui.El("grow");
            app.Add(content);

            menuButton = Ui.Btn("...", () => OpenModal(new GameMenuModal(this)), "secondary small menu-button");
            app.Add(menuButton);

            // The modal and toast layers ignore picking, so while they are empty, clicks reach the
            // page beneath.
            modalLayer = Ui.El();
            modalLayer.pickingMode = PickingMode.Ignore;
            modalLayer.StretchToParentSize();
            root.Add(modalLayer);
            toastLayer = Ui.El("toasts");
            toastLayer.pickingMode = PickingMode.Ignore;
            root.Add(toastLayer);

            // Runs after the top bar exists, so PlaceTopBar inside it has a bar to place.
            ApplyOrientation(Screen.width > Screen.height);

            pages["title"] = new TitlePage(this);
            pages["ending"] = new EndingPage(this);
            pages["intro"] = new IntroPage(this);
            pages["village"] = new VillagePage(this);
            pages["heroes"] = new HeroesPage(this);
            pages["work"] = new WorkPage(this);
            pages["map"] = new MapPage(this);
            pages["storage"] = new StoragePage(this);
            pages["building"] = new BuildingPage(this);

            // The title page is shown before the handlers are attached; OnChanged then fills the
            // counters, or keeps the title page if no village is loaded.
            Show("title");
            Session.Changed += OnChanged;
            Session.EventRaised += OnVillageEvent;
            OnChanged();
        }

        private void Update()
        {
            current?.Frame();
            // The report waits until a later frame than the one its event came in on, so
            // same-frame events are handled first.
            if (pendingExpeditionReport != null && quietFrame != Time.frameCount) OpenExpeditionReport();
            if (pendingEnding) ShowEnding();
            if (Session.Village != null && Time.unscaledTime >= nextUiTick)
            {
                // Unscaled time keeps the quarter-second refresh running even when the game's time
                // scale is zero.
                nextUiTick = Time.unscaledTime + 0.25f;
                Refresh();
            }
            var wide = Screen.width > Screen.height;
            // A rotation swaps the reference board, so the page is rebuilt for the new layout.
            if (wide != Wide) { ApplyOrientation(wide); Invalidate(); }
            var safe = Screen.safeArea;
            if (safe == lastSafeArea) return;
            lastSafeArea = safe;
            // Screen.safeArea is in screen pixels; the padding is in panel units.
            var topLeft = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(safe.xMin, Screen.height - safe.yMax));
            var bottomRight = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(Screen.width - safe.xMax, safe.yMin));
            root.style.paddingLeft = topLeft.x;
            root.style.paddingRight = bottomRight.x;
            root.style.paddingTop = topLeft.y;
            root.style.paddingBottom = bottomRight.y;
        }

        private void OnDisable()
        {
            // Without a session, OnEnable never attached the handlers, so there is nothing to
            // detach.
            if (Session == null) return;
            Session.Changed -= OnChanged;
            Session.EventRaised -= OnVillageEvent;
        }

        /// <summary>Switch the panel between the portrait and landscape reference
        /// boards and mark the tree with the "wide" class.</summary>
        private void ApplyOrientation(bool wide)
        {
            Wide = wide;
            var ps = document.panelSettings;
            ps.referenceResolution = wide ? LandscapeReference : PortraitReference;
            // Landscape matches height: a 1080-pixel-high screen scales by 1080/540 = 2.
            ps.match = wide ? 1f : 0f;
            root.EnableInClassList("wide", wide);
            // The app, layer and overlay elements under root also get the class, so their styles
            // can differ by orientation.
            foreach (var child in root.Children()) child.EnableInClassList("wide", wide);
            // The scale has changed, so resetting the stored safe area makes the next Update
            // recompute the padding.
            lastSafeArea = default(Rect);
            if (topBar != null) PlaceTopBar();
        }

        // ---------------- chrome ----------------

        private VisualElement BuildTopBar()
        {
            // Lookups through null data or missing entries yield null instead of throwing, so the
            // bar still builds with missing art.
            var data = Session?.Data;
            Texture2D Icon(string id)
            {
                var currency = data?.Economy?.Currencies?.Find(c => c.Id == id);
                return ArtLibrary.Load(currency?.Icon);
            }
            // Population is shown with the knight class's art.
            string Population()
            {
                if (data?.Classes == null || !data.Classes.TryGetValue("class.knight", out var knight)) return null;
                // Falls back from portrait to icon to sprite.
                return knight.Art?.Portrait ?? knight.Art?.Icon ?? knight.Art?.Sprite;
            }
            string Food()
            {
                var id = data?.Rules?.Food?.Item;
                return !string.IsNullOrEmpty(id) && data.Items != null && data.Items.TryGetValue(id, out var item)
                    ? item.Icon : null;
            }
            var bar = Ui.El("topbar");
            bar.Add(Counter(Icon("currency.gold"), out goldLabel));
            bar.Add(Counter(ArtLibrary.Load(Population()), out populationLabel));
            bar.Add(Counter(ArtLibrary.Load(Food()), out foodLabel));
            return bar;
        }

        /// <summary>On the village, building and storage screens in landscape the top
        /// bar lies over the page instead of taking its own row.</summary>
        private void PlaceTopBar()
        {
            var over = (currentId == "village" || currentId == "building" || currentId == "storage") && Wide;
            topBar.EnableInClassList("over", over);
            // Panel UI draws in hierarchy order, so the bar is moved to the front explicitly.
            if (over) topBar.BringToFront(); else topBar.SendToBack();
            // The menu button stays on top in either case.
            menuButton.BringToFront();
        }

        private VisualElement BuildSubBar()
        {
            subTitle = Ui.Text("", "section-title");
            subTitle.style.marginTop = 0; subTitle.style.marginBottom = 0; subTitle.style.marginLeft = 10;
            return Ui.El("topbar", Ui.Btn("< Town", () => Show("village"), "secondary small"), subTitle);
        }

        // ---------------- navigation ----------------

        public void ShowBuilding(string buildingId)
        {
            // The storehouse has its own screen.
            if (buildingId == "building.storehouse") { Show("storage"); return; }
            ((BuildingPage)pages["building"]).BuildingId = buildingId;
            Show("building");
        }

        /// <summary>Fades to black, runs <paramref name="middle"/> while dark, then
        /// fades back.</summary>
        public void FadeThroughBlack(Action middle, int fadeMs = 800)
        {
            var veil = Ui.El("fade-veil");
            root.Add(veil);
            // The short delay lets the veil be drawn once without the dark class, so the change to
            // dark can be seen as a fade.
            veil.schedule.Execute(() => veil.AddToClassList("dark")).StartingIn(20);
            veil.schedule.Execute(() =>
            {
                middle?.Invoke();
                // Elements added during the middle step would otherwise draw above the veil. With
                // the default 800 ms, the veil darkens at 20 ms, the middle step runs at 920 ms,
                // and the veil is removed at 1820 ms.
                veil.BringToFront();
                veil.RemoveFromClassList("dark");
                veil.schedule.Execute(veil.RemoveFromHierarchy).StartingIn(fadeMs + 100);
            }).StartingIn(fadeMs + 120);
        }

        public void EnterVillageWithGuide()
        {
            EnterVillage();
            if (!Wide) return;   // the guide is only shown in landscape
            var page = (VillagePage)pages["village"];
            // Added straight to root, so the guide sits above the pages and the bars.
            root.Add(new TownGuide(page.PlaceName, null, 2.8f));
        }

        public void ShowIntro()
        {
            CloseAllModals();
            ((IntroPage)pages["intro"]).Begin();
            Show("intro");
        }

        public void ShowEnding()
        {
            // Cleared first so that Update does not show the ending again on the next frame.
            pendingEnding = false;
            CloseAllModals();
            Session.Save();
            Show("ending");
        }

        public void Show(string id)
        {
            currentId = id;
            current = pages[id];
            content.Clear();
            content.Add(current.Root);
            var fullGame = id is not ("title" or "ending" or "intro");
            // The `or` patterns group into one pattern, so this is fullGame and one of the four
            // ids.
            var castleTopBar = fullGame && id is "village" or "building" or "storage" or "heroes";
            topBar.style.display = castleTopBar ? DisplayStyle.Flex : DisplayStyle.None;
            menuButton.style.display = fullGame ? DisplayStyle.Flex : DisplayStyle.None;
            PlaceTopBar();
            string title = null;
            var hasSubBar = fullGame && Titles.TryGetValue(id, out title);
            subBar.style.display = hasSubBar ? DisplayStyle.Flex : DisplayStyle.None;
            subTitle.text = title ?? "";
            // Show does not change the version, so the page is rebuilt here directly.
            current.Rebuild();
        }

        /// <summary>Closes every modal and returns to the village screen.</summary>
        public void EnterVillage()
        {
            CloseAllModals();
            Show("village");
            Invalidate();
        }

        // ---------------- refresh ----------------

        private void OnChanged()
        {
            var village = Session.Village;
            if (village == null)
            {
                // Losing the village sends every screen back to the title.
                if (currentId != "title") { Show("title"); return; }
                current?.Rebuild();
                return;
            }
            goldLabel.text = village.State.Gold.ToString("N0");
            populationLabel.text = $"{village.State.Heroes.Count}/{village.PopulationCap}";
            // The counters are updated on every call, whether or not the page is rebuilt.
            foodLabel.text = village.Count(village.Data.Rules.Food.Item).ToString("N0");

            // A page may hold back a rebuild it did not ask for; the player's own
            // action always rebuilds.
            var hold = !playerActed && modals.Count == 0 && current != null && current.HoldRebuild;
            playerActed = false;
            if (builtVersion != version && !hold)
            {
                builtVersion = version;
                current?.Rebuild();
                // Copied to an array so that a modal which closes itself during Rebuild does not
                // break the loop.
                foreach (var m in modals.ToArray()) m.Rebuild();
            }
            else
            {
                current?.Tick();   // meters and labels still move without a rebuild
                foreach (var m in modals.ToArray()) m.Tick();
            }
        }

        /// <summary>
        /// Called by the quarter-second tick; it rebuilds only if the version moved and no hold
        /// applies.
        /// </summary>
        public void Refresh() => OnChanged();

        public void Invalidate()
        {
            playerActed = true;
            // The version is raised together with playerActed, so the next OnChanged always
            // rebuilds.
            version++;
            OnChanged();
        }

        public void Act(Result result, string success = null)
        {
            if (!result.Ok)
            {
                // A failed command is explained instead of silently doing nothing.
                Toast(result.Error, error: true);
                return;
            }
            if (success != null) Toast(success);
            playerActed = true;
            // Success marks a change for the next OnChanged, which Session.Touch may trigger.
            version++;
            Session.Touch();
        }

        private void OnVillageEvent(VillageEvent e)
        {
            // Raised without playerActed, so a page that holds rebuilds may defer this one and
            // keep ticking meanwhile.
            version++;
            // A completed quest gets its own report; toasts raised in the same frame
            // are dropped.
            if (e.Kind == VillageEventKind.Return)
            {
                pendingExpeditionReport = e;
                quietFrame = Time.frameCount;
            }
            else if (e.Kind == VillageEventKind.GameOver) pendingEnding = true;
            else if (e.Kind != VillageEventKind.News && quietFrame != Time.frameCount)
                Toast(e.Text, e.Kind == VillageEventKind.Warning);
        }

        // ---------------- modals ----------------

        public void OpenModal(Modal modal)
        {
            // Each overlay is added after the earlier ones, so the newest modal draws on top.
            modals.Add(modal);
            modalLayer.Add(modal.CreateOverlay());
            modal.Rebuild();
        }

        public void CloseModal(Modal modal)
        {
            modals.Remove(modal);
            modal.Overlay?.RemoveFromHierarchy();
            // The page lives behind the modal: anything the modal changed has to show
            // the moment it closes.
            Invalidate();
        }

        public void CloseAllModals()
        {
            // Each close calls Invalidate, so closing n modals rebuilds up to n times.
            foreach (var modal in modals.ToArray()) CloseModal(modal);
        }

        public void Toast(string text, bool error = false)
        {
            var toast = Ui.Text(text, error ? "toast error" : "toast");
            toastLayer.Add(toast);
            while (toastLayer.childCount > 4) toastLayer.RemoveAt(0);
            toast.schedule.Execute(() => toast.AddToClassList("fade")).StartingIn(2600);
            // Removal comes 500 ms after the fade class is added, giving the fade time to play.
            toast.schedule.Execute(() => toast.RemoveFromHierarchy()).StartingIn(3100);
        }

        private void OpenExpeditionReport()
        {
            if (pendingExpeditionReport == null) return;
            var report = pendingExpeditionReport;
            // Cleared before opening so the same report cannot open twice.
            pendingExpeditionReport = null;
            OpenModal(new ExpeditionReportModal(this, report));
        }

        // ---------------- shared builders ----------------

        internal static VisualElement Counter(Texture2D icon, out Label label)
        {
            // The label shows "0" until OnChanged writes the real value.
            label = Ui.Text("0");
            return Ui.El("currency", Ui.Icon(icon, 20), label);
        }
    }
}
