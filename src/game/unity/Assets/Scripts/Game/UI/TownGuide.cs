/*
 * Lays a one-time guide over the village picture. It puts a plate with a name and a blurb above
 * each scene spot that has a blurb, plus a foot line whose button closes the guide. Plates are
 * created once, in the order of TownScene.Spots. Each one keeps an anchor given as a fraction of
 * the picture. Whenever the guide or any plate changes size, Fit maps every anchor through the
 * same cover rectangle the scene uses, clamps it to the screen, then pushes plates down until none
 * of them overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>
    /// First-run guidance over the full-screen village: a plate with the name and a short blurb
    /// over each building, and a foot line with a "Let's begin" button. The plates show after a
    /// short lock and are pushed down where they would overlap.
    /// </summary>
    public sealed class TownGuide : VisualElement
    {
        /// <summary>
        /// Only spots listed here get a plate; a spot id missing from this table is skipped in the
        /// constructor.
        /// </summary>
        private static readonly Dictionary<string, string> Blurbs = new()
        {
            ["place.gate"] = "Send heroes on expeditions",
            ["place.heroes"] = "Your heroes",
            ["building.alchemy_lab"] = "Brews potions from herbs",
            ["building.lumber_mill"] = "Gathers wood",
            ["place.storage"] = "Sell loot and goods",
            ["building.herb_garden"] = "Gathers herbs",
            ["building.town_hall"] = "Run the village",
            ["building.graveyard"] = "Where the fallen rest",
            ["building.gem_quarry"] = "Gathers gems",
            ["building.farmstead"] = "Grows the village's food",
            ["building.mine"] = "Gathers ore",
            ["building.inn"] = "Heals the wounded",
            ["building.forge"] = "Forges weapons from ore",
            ["building.visitors_hall"] = "Hire travelling heroes",
            ["building.carpenter"] = "Makes tools from wood",
            ["building.jewelers"] = "Rings and amulets from gems",
        };

        // The two boundary places are taller than they are busy; aim their blurb at what the
        // eye goes to.
        private static readonly Dictionary<string, Vector2> Anchors = new()
        {
            ["place.gate"] = new(0.86f, 0.27f),
            ["place.storage"] = new(0.93f, 0.37f),
        };

        private readonly VisualElement layer;
        /// <summary>
        /// Each plate paired with its anchor, in picture fractions (0..1 on both axes), not in
        /// pixels.
        /// </summary>
        private readonly List<(VisualElement El, Vector2 At)> plates = new();

        public TownGuide(Func<string, string> nameOf, Action onClose, float lockSeconds = 2f)
        {
            AddToClassList("town-guide");
            // The guide itself takes pointer hits, while the layer and plates below are ignored by
            // picking.
            pickingMode = PickingMode.Position;

            layer = new VisualElement { pickingMode = PickingMode.Ignore };
            layer.style.position = Position.Absolute;
            layer.style.top = layer.style.left = layer.style.right = layer.style.bottom = 0;
            layer.AddToClassList("town-guide-layer");
            Add(layer);

            foreach (var (id, area) in TownScene.Spots)
            {
                if (!Blurbs.TryGetValue(id, out var blurb)) continue;
                var plate = Ui.El("town-guide-plate", Ui.Text(nameOf(id), "town-guide-name"), Ui.Text(blurb, "town-guide-blurb"));
                plate.pickingMode = PickingMode.Ignore;
                // A plate's size is only known after layout, so each plate re-runs Fit once its
                // own geometry settles.
                plate.RegisterCallback<GeometryChangedEvent>(_ => Fit());
                layer.Add(plate);
                plates.Add((plate, Anchors.TryGetValue(id, out var anchor) ? anchor : area.center));
            }

            var foot = Ui.El("town-guide-foot");
            foot.Add(Ui.Text("Your village. Tap a building to step inside.", "town-guide-title"));
            // Detaches the guide first, then calls onClose if one was given.
            foot.Add(Ui.Btn("Let's begin", () => { RemoveFromHierarchy(); onClose?.Invoke(); }, "town-guide-btn"));
            Add(foot);

            RegisterCallback<GeometryChangedEvent>(_ => Fit());
            // The "shown" class is added only after the lock; the default 2 s becomes a 2000 ms
            // delay.
            schedule.Execute(() => AddToClassList("shown")).StartingIn((long)(lockSeconds * 1000f));
        }

        private void Fit()
        {
            var w = contentRect.width; var h = contentRect.height;
            var shown = TownScene.Cover(w, h);
            if (shown.width <= 0) return;
            var placed = new List<(VisualElement El, Rect R)>();
            foreach (var (plate, at) in plates)
            {
                var size = plate.layout.size;
                // Skips plates that have no measured width yet; their own geometry callback fits
                // them later.
                if (float.IsNaN(size.x) || size.x <= 0) continue;
                // Centres the plate on its anchor, keeping 8 px from each side. For example, on a
                // 1200×600 shown rect at x = -100 in a 1000 px wide guide, a 160 px gate plate
                // gives -100 + 0.86·1200 - 80 = 852, which is clamped to 1000 - 160 - 8 = 832.
                var x = Mathf.Clamp(shown.x + at.x * shown.width - size.x / 2f, 8f, w - size.x - 8f);
                // Keeps 38 px clear at the top and 90 px at the bottom, above the foot line.
                var y = Mathf.Clamp(shown.y + at.y * shown.height - size.y / 2f, 38f, h - size.y - 90f);
                placed.Add((plate, new Rect(x, y, size.x, size.y)));
            }
            // Plates are settled top to bottom, so each one is only compared with plates above it.
            placed.Sort((a, b) => a.R.y.CompareTo(b.R.y));
            for (var i = 0; i < placed.Count; i++)
            {
                var r = placed[i].R;
                for (var j = 0; j < i; j++)
                {
                    var o = placed[j].R;
                    // Rects expanded by 4 px, so plates closer than a 4 px gap count as
                    // overlapping.
                    if (r.xMin < o.xMax + 4 && o.xMin < r.xMax + 4 && r.yMin < o.yMax + 4 && o.yMin < r.yMax + 4)
                    {
                        r.y = o.yMax + 4;
                        // After a push the plate may now hit a plate already checked, so the scan
                        // restarts from the first one.
                        j = -1;
                    }
                }
                placed[i] = (placed[i].El, r);
            }
            foreach (var (plate, r) in placed)
            {
                // Writes only on a change above half a pixel, so a settled layout stops the style
                // writes that would trigger another Fit.
                if (Mathf.Abs(plate.resolvedStyle.left - r.x) > 0.5f) plate.style.left = r.x;
                if (Mathf.Abs(plate.resolvedStyle.top - r.y) > 0.5f) plate.style.top = r.y;
            }
        }
    }
}
