/*
 * Shows the end-of-run modal once the final dungeon is cleared. It builds a summary of the run
 * from V.State, then the prestige score lines and the level change from V.NextPrestige, then a
 * two-step choice to start over. The `confirm` flag switches Build between the first offer and the
 * confirmation, and every button that flips it calls Rebuild so the modal redraws. Starting over
 * goes through Session.StartOver. A failed result is passed to Act and the modal stays open; on
 * success all modals close and the app is invalidated.
 */
using System.Linq;
using HeroesHaveJobs.Core.Town;

namespace HeroesHaveJobs.Game.UI;

/// <summary>The dungeon's final boss is dead: tally the run's scoreboard, count the prestige levels it earned, and offer a new start.</summary>
public sealed class EndModal : Modal
{
    /// <summary>
    /// False shows the first offer and true shows the Stay / Begin anew row. Each button that
    /// changes it calls Rebuild right after, so Build runs again with the new value.
    /// </summary>
    bool confirm;

    public EndModal(AppRoot app) : base(app) { }

    public override string Title => "The End";
    protected override bool Large => true;

    protected override void Build(UnityEngine.UIElements.VisualElement root)
    {
        var state = V.State;
        var dungeon = D.Dungeons[V.FinalDungeon];
        root.Add(Ui.Text("The beast of " + dungeon.Name + " is slain, and " + state.Name + " can sleep without fear.", "title"));
        root.Add(Ui.Text("Songs will be sung of the heroes who stood here, and of those who lie in the graveyard.", "muted"));

        Section(root, "Your tale");
        // Play time is floored at 60 seconds before it is formatted, so a run of 42.7 seconds is
        // passed as 60.
        root.Add(Ui.Text($"{state.FinishedAfter} expeditions in {Ui.Duration(System.Math.Max(60L, (long)state.PlayedSeconds))} of play", "small"));
        root.Add(Ui.Text($"{state.Heroes.Count} heroes stand in the village, {state.Fallen.Count} rest in the graveyard", "small"));
        if (state.Heroes.Count > 0)
        {
            // Picks the living hero with the highest CombatPower. The count check above is needed
            // because First throws on an empty sequence. OrderByDescending is stable, so among
            // tied heroes the earliest in the list wins.
            var greatest = state.Heroes.OrderByDescending(h => Power.CombatPower(D, V.State, h)).First();
            root.Add(Ui.Row(Ui.Text("Greatest of them: " + greatest.Name + ", " + D.Classes[greatest.Class].Name + " · ", "small"), HeroDetail.PowerLabel(V, greatest)));
        }

        var score = V.PrestigeScore();
        var next = V.NextPrestige();
        Section(root, $"Prestige: +{V.PrestigeGain} points");
        foreach (var line in score)
            root.Add(Ui.Row(Ui.Text(line.Label, "small").AddTo("grow"), Ui.Text($"{line.Points}", "small gold-text")));
        // The level is read from the current state and compared with next.Level, so the arrow form
        // appears only when this run raises the level.
        var beforeLevel = state.Prestige.Level;
        root.Add(Ui.Text(next.Level > beforeLevel ? $"Prestige level {beforeLevel} -> {next.Level}" : $"Prestige level {beforeLevel}", "title gold-text"));
        var toNext = V.PrestigeToNext(next.Level);
        // A PrestigeToNext result of zero or less is treated as the top level, with nothing left
        // to reach.
        root.Add(Ui.Text(toNext > 0 ? $"{next.Xp}/{toNext} points to the next level" : "The highest prestige there is", "muted small"));
        var per = D.Rules.Prestige.PerLevel;
        // The bonus grows linearly with level. For example, a per.Gold of 0.02 at level 3 passes
        // 0.06 to Ui.Percent.
        root.Add(Ui.Text($"A new village at level {next.Level} gets +{Ui.Percent(per.Gold * next.Level)} gold and +{Ui.Percent(per.Production * next.Level)} from the shops.", "small good"));

        Section(root, "What now?");
        if (!confirm)
        {
            root.Add(Ui.Btn("Begin a new tale", () => { confirm = true; Rebuild(); }, "wide", true));
            root.Add(Ui.Btn("Stay in this village a while", Close, "secondary wide", true));
            root.Add(Ui.Text("You can begin the new tale later from the settings.", "muted small"));
        }
        else
        {
            root.Add(Ui.Text("This village stays in Load Game. A new slot begins; only prestige carries over.", "muted"));
            root.Add(Ui.Row(
                Ui.Btn("Stay", () => { confirm = false; Rebuild(); }, "secondary", true),
                Ui.Btn("Begin anew", () =>
                {
                    // The modal closes only after StartOver succeeds; otherwise the result goes to
                    // Act and this modal stays as it is.
                    var r = Session.StartOver();
                    if (!r.Ok) { Act(r); return; }
                    App.CloseAllModals();
                    App.Invalidate();
                    // The level is read only after StartOver has succeeded.
                    App.Toast($"A new village rises. Prestige level {V.State.Prestige.Level}.", false);
                }, null, true)));
        }
    }
}
