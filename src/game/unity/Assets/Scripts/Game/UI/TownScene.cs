/*
 * Draws the village artwork to fill its element and turns pointer positions into building ids.
 * Cover computes the scaled, centred picture rectangle, and Fit stores it in shown and sizes the
 * picture to it. Pick and Hover read shown to map between pixels and the picture fractions in
 * Spots. A hover shows a name tip above the spot's region, and a click opens whichever spot was
 * last hovered. TownGuide reuses Spots and Cover so its plates line up with the same picture.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>
    /// The village, drawn full-screen: the scene artwork scaled to fill and centred. Every
    /// building is a tappable region of the picture, matched against the drawn rectangle.
    /// </summary>
    public sealed class TownScene : VisualElement
    {
        internal const string Art = "town/town_scene";

        // Fractions of the picture, left/top..right/bottom.
        internal static readonly (string Id, Rect Area)[] Spots =
        {
            ("place.gate", Area(0.755f, 0.230f, 0.820f, 0.410f)),
            ("place.heroes", Area(0.635f, 0.050f, 0.785f, 0.260f)),
            ("building.alchemy_lab", Area(0.577f, 0.280f, 0.665f, 0.620f)),
            ("building.lumber_mill", Area(0.757f, 0.400f, 0.850f, 0.580f)),
            ("place.storage", Area(0.868f, 0.358f, 0.976f, 0.530f)),
            ("building.herb_garden", Area(0.665f, 0.280f, 0.770f, 0.470f)),
            ("building.town_hall", Area(0.440f, 0.180f, 0.585f, 0.490f)),
            ("building.graveyard", Area(0.327f, 0.470f, 0.460f, 0.630f)),
            ("building.gem_quarry", Area(0.150f, 0.480f, 0.270f, 0.620f)),
            ("building.farmstead", Area(0.170f, 0.320f, 0.400f, 0.460f)),
            ("building.mine", Area(0.034f, 0.300f, 0.190f, 0.500f)),
            ("building.inn", Area(0.025f, 0.510f, 0.200f, 0.830f)),
            ("building.forge", Area(0.205f, 0.510f, 0.390f, 0.870f)),
            ("building.visitors_hall", Area(0.395f, 0.620f, 0.585f, 0.860f)),
            ("building.carpenter", Area(0.645f, 0.560f, 0.795f, 0.820f)),
            ("building.jewelers", Area(0.800f, 0.520f, 0.990f, 0.840f)),
        };

        private readonly VisualElement picture;
        private readonly Label tip;
        private readonly Func<string, string> nameOf;
        private readonly Action<string> open;
        /// <summary>
        /// The picture's on-screen rect from the last Fit; it has zero width until the art and the
        /// element size are known.
        /// </summary>
        private Rect shown;
        /// <summary>
        /// The spot id under the pointer, or null; a click opens this id.
        /// </summary>
        private string hovered;

        public TownScene(Func<string, string> nameOf, Func<string, bool> active, Action<string> open)
        {
            this.nameOf = nameOf;
            this.open = open;
            AddToClassList("town");

            picture = new VisualElement { pickingMode = PickingMode.Ignore };
            picture.style.position = Position.Absolute;
            picture.style.overflow = Overflow.Hidden;
            Add(picture);
            // TownFx is handed the picture element and the active predicate.
            new TownFx(picture, active);

            tip = Ui.Text("", "town-plate town-tip");
            tip.pickingMode = PickingMode.Ignore;
            tip.style.display = DisplayStyle.None;
            Add(tip);

            // Audio starts when the scene joins a panel and stops when it leaves one.
            RegisterCallback<AttachToPanelEvent>(_ => TownAudio.Enter(active, Pan));
            RegisterCallback<DetachFromPanelEvent>(_ => TownAudio.Leave());
            RegisterCallback<GeometryChangedEvent>(_ => Fit());
            // Only hits on this element itself count; a hit on any child that takes picking clears
            // the hover.
            RegisterCallback<PointerMoveEvent>(e => Hover(e.target == this ? Pick(e.localPosition) : null));
            // Setting the hover on pointer down lets a tap with no prior move still open the spot
            // on the ClickEvent that follows.
            RegisterCallback<PointerDownEvent>(e => Hover(e.target == this ? Pick(e.localPosition) : null));
            RegisterCallback<PointerLeaveEvent>(_ => Hover(null));
            RegisterCallback<ClickEvent>(e => { if (e.target == this && hovered != null) open(hovered); });
        }

        private static Rect Area(float left, float top, float right, float bottom) => Rect.MinMaxRect(left, top, right, bottom);

        // The stereo pan a building is heard at, read off its region's horizontal centre.
        private static float Pan(string id)
        {
            foreach (var spot in Spots)
                if (spot.Id == id)
                    return Mathf.Clamp((spot.Area.center.x - 0.5f) * 1.6f, -0.8f, 0.8f);
            return 0f;
        }

        internal static Rect Cover(float w, float h)
        {
            var tex = ArtLibrary.Load(Art);
            // A missing texture or a non-positive size yields Rect.zero, which callers detect by
            // its width.
            if (tex == null || w <= 0 || h <= 0) return Rect.zero;
            // Takes the larger scale so the art covers both axes and the overflow is cropped
            // evenly. For example, a 2000×1000 texture in 1000×600 gives k = max(0.5, 0.6) = 0.6,
            // a 1200×600 rect at x = -100.
            var k = Mathf.Max(w / tex.width, h / tex.height);
            return new Rect((w - tex.width * k) / 2f, (h - tex.height * k) / 2f, tex.width * k, tex.height * k);
        }

        private void Fit()
        {
            shown = Cover(contentRect.width, contentRect.height);
            if (shown.width <= 0) return;
            picture.style.left = shown.x; picture.style.top = shown.y;
            picture.style.width = shown.width; picture.style.height = shown.height;
            // Re-places an open tip at the new scale.
            if (hovered != null) Hover(hovered);
        }

        private string Pick(Vector2 local)
        {
            if (shown.width <= 0) return null;
            // Converts the pointer to picture fractions. Rect.Contains includes the min edges and
            // excludes the max, and at (0.76, 0.3) the gate wins over the herb garden because it
            // is listed first.
            var u = new Vector2((local.x - shown.x) / shown.width, (local.y - shown.y) / shown.height);
            foreach (var (id, area) in Spots)
                if (area.Contains(u)) return id;
            return null;
        }

        private void Hover(string id)
        {
            hovered = id;
            tip.style.display = id == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (id == null) return;
            // Ids reach here from Pick or from a previous hover, so they are in Spots.
            var a = System.Array.Find(Spots, s => s.Id == id).Area;
            tip.text = nameOf(id);
            tip.style.left = shown.x + a.center.x * shown.width;
            // Anchors the tip at the top centre of the region, but never less than 30 px from the
            // top.
            tip.style.top = Mathf.Max(shown.y + a.yMin * shown.height, 30f);
            // Shifts the label left by half its width and up by its full height, so its bottom
            // centre sits on the anchor.
            tip.style.translate = new Translate(Length.Percent(-50), Length.Percent(-100));
        }
    }
}
