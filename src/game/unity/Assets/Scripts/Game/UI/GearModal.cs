/*
 * Offers every stored piece of equipment the hero could take as a weapon or a tool, sorted so the
 * best fit comes first, and equips the tapped one before closing the modal. Equip and Score both
 * branch on IsTool, so how an item is equipped and how it is ranked rest on the same tool test.
 */
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;

namespace HeroesHaveJobs.Game.UI
{
    /// <summary>Pick a weapon or tool for a hero out of storage. Equipping moves it off the shelf and onto them.</summary>
    public sealed class GearModal : Modal
    {
        private readonly int heroId;
        public GearModal(AppRoot app, int heroId) : base(app) { this.heroId = heroId; }
        public override string Title { get { return "Gear"; } }

        protected override void Build(UnityEngine.UIElements.VisualElement root)
        {
            var h = V.FindHero(heroId);
            if (h == null) return;
            // Sorting descending on preferTool == IsTool puts the kind that matches the hero's
            // activity first; since that key splits tools from weapons, Score never ranks a work
            // bonus against a combat power.
            bool preferTool = h.Activity == HeroActivity.Working;
            // Only what the hero could pick up is offered; the kind their work wants comes first,
            // then the strongest.
            var items = V.State.Inventory.Where(kv => kv.Value > 0).Select(kv => V.Item(kv.Key)).Where(i => i != null
                && i.Category == ItemCategory.Equipment && (V.CanEquipWeapon(h, i.Id).Ok || V.CanEquipTool(h, i.Id).Ok))
                .OrderByDescending(i => preferTool == IsTool(i.Id)).ThenByDescending(Score).ThenByDescending(i => i.ItemLevel).ThenBy(i => i.Name).ToList();
            if (items.Count == 0) { root.Add(Ui.Text(preferTool ? "No fitting tool in storage. Craft one for this profession." : "No fitting weapon in storage. Forge one that matches this class.", "muted")); return; }
            // If nothing of the preferred kind fits, best falls back to the strongest item of the
            // other kind.
            var best = items[0];
            root.Add(Ui.Btn("Equip best · " + best.Name, () => { Act(Equip(h.Id, best.Id)); Close(); }, "wide"));
            foreach (var item in items)
            {
                string id = item.Id;
                root.Add(ItemUi.GearCard(App, id, () => { Act(Equip(h.Id, id)); Close(); }));
            }
        }

        /// <summary>
        /// An item whose type cannot be found counts as a weapon here, and Equip sends it to
        /// EquipWeapon.
        /// </summary>
        private bool IsTool(string itemId) { return V.TypeOf(itemId)?.Category == "tool"; }

        private Result Equip(int id, string itemId)
        {
            return IsTool(itemId) ? V.EquipTool(id, itemId) : V.EquipWeapon(id, itemId);
        }

        private double Score(ItemDef item)
        {
            return IsTool(item.Id) ? Power.ToolWorkBonus(D, V.State, item.Id) : Power.ItemCombatPower(D, V.State, item.Id);
        }
    }
}
