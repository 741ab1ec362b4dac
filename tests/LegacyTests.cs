/*
 * Drives the legacy arena through the `Game` host helpers: the menu's dust graphic, the layer
 * animation while a run plays, click and slider judgement, the defeat sequence and the HUD
 * controls that only these scenes use. Most runs first rewrite the chart through `Game.WithChart`
 * so that only chosen notes remain, at early times. Each run then steps the host with text
 * commands, reads state back from the scene dump, element positions and label texts, and several
 * tests finish by checking that `Engine.Errors` stayed empty.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TheHitOrDie;
using UnityEngine;
using Xunit;

// The older arena scenes (the host's --legacy: no concert graphics), and the scene components that no other
// scene holds. The legacy arena redraws its layers every frame, which is slow here, so the legacy runs play
// charts whose first notes are moved to the first seconds.
public class LegacyTests
{
    /// <summary>
    /// The judgement and combo are read back as label texts of the HUD.
    /// </summary>
    private static string Judgement => Game.Text("Object judgement - authoritative");
    private static string Combo => Game.Text("Combo - accuracy");
    /// <summary>
    /// `Game.At` gives an "x y" centre, so the second field is the element's y coordinate.
    /// </summary>
    private static int Y(string name) => int.Parse(Game.At(name).Split(' ')[1]);

    /// <summary>Runs with Break The Line's notes replaced by copies of the given notes at the given times.</summary>
    private static void WithNotes(Action run, params (int note, double time)[] picks)
        => Game.WithChart(chart =>
        {
            // The original array is read before it is replaced, because the picks index into it.
            JsonArray notes = chart["notes"].AsArray();
            // A node can have only one parent in System.Text.Json, so each pick is a deep copy
            // whose time is then overridden; the chart then holds only the picks, in the order
            // given.
            chart["notes"] = new JsonArray(picks.Select(p => { JsonNode copy = notes[p.note].DeepClone(); copy["time"] = p.time; return copy; }).ToArray());
        }, run);

    /// <summary>
    /// The chart is cut to note 0 at 0.5 s and note 6 at 1.5 s, which is played as a slider.
    /// </summary>
    [Fact]
    public void Legacy_MenuShowsItsDust_ARunAnimatesItsLayers_ASliderMovesTheRightHand_ClicksJudge()
        => WithNotes(() =>
        {
            Game.Boot(legacy: true);
            // The vertex count must start with a digit from 1 to 9, so an empty mesh fails.
            Assert.Matches(@"(?m)^graphic \S.*/ECHOES - main menu/Dust in the nave \(\d+, \d+\) vertices [1-9]", Game.Show());
            Game.Do("click " + Game.At("Begin the ritual"));
            Game.AwaitCountIn();
            foreach (string layer in new[] { "02 - Armored fallen mage", "03 - Suspended embers", "06 - First person gauntlets" })
                Assert.Matches(@"(?m)^graphic \S.*/Cathedral - battle/" + layer + @" \(\d+, \d+\) vertices [1-9]", Game.Show());
            string enemy = Game.At("02 - Armored fallen mage");
            var embers = Game.Component<ArcaneArenaGraphic>("03 - Suspended embers");
            float phase = embers.Phase; // the drift of its sparks, within bounds that stay put

            RhythmChartNote[] n = Game.Chart().notes;
            Game.WaitUntil(n[0].time);
            Game.Do("click " + Game.Cue(n[0]));
            Assert.Equal(("PERFECT", "1×"), (Judgement, Combo));
            Assert.NotEqual(enemy, Game.At("02 - Armored fallen mage"));
            Assert.True(embers.Phase > phase + 1f);

            int hands = Y("06 - First person gauntlets");
            // Progress 0 gives the slider's start point, where the press has to land.
            RhythmPatternMath.SliderPoint(n[1].path, 0f, n[1].repeats, out float x, out float y);
            // The wait stops one frame (1/60 s) before the slider's time, so the press is on time.
            Game.WaitUntil(n[1].time - 1f / 60f);
            Game.Do("move " + Game.Screen(x, y));
            Game.Do("press");
            Assert.Equal("2×", Combo);
            Assert.True(Math.Abs(Y("06 - First person gauntlets") - hands) >= 10); // idle sway moves it by 2 or 3
            Assert.Empty(Engine.Errors);
        }, (0, 0.5), (6, 1.5));

    /// <summary>
    /// The chart holds notes 0 to 5 twice, spaced 0.1 s apart from 0.5 s to 1.6 s, and none is
    /// played.
    /// </summary>
    [Fact]
    public void Legacy_Defeat_LungesAndShakesTheStage_ThenShowsTheResults()
        => WithNotes(() =>
        {
            Game.StartBattle(legacy: true);
            string nave = Game.At("01 - The ruined nave");
            Assert.True(Game.WaitFor(s => s.Contains("/05 - Spell impact "), 4f)); // twelve misses: the defeat begins
            // Distinct positions of the nave are collected; five or more mean the stage moved
            // repeatedly.
            var naves = new[] { nave }.ToHashSet();
            int enemy = Y("02 - Armored fallen mage"), hands = Y("06 - First person gauntlets"), lowestEnemy = enemy, lowestHands = hands;
            bool impact = false;
            // Each check records the lowest y of the enemy and the hands and whether the impact
            // layer had vertices, until the results text appears or 4 seconds pass.
            Assert.True(Game.WaitFor(s =>
            {
                naves.Add(Game.At("01 - The ruined nave"));
                lowestEnemy = Math.Min(lowestEnemy, Y("02 - Armored fallen mage"));
                lowestHands = Math.Min(lowestHands, Y("06 - First person gauntlets"));
                impact |= Regex.IsMatch(s, @"/05 - Spell impact \(\d+, \d+\) vertices [1-9]");
                return s.Contains("\"RUN COMPLETE\"");
            }, 4f));
            Assert.True(naves.Count >= 5, "the stage shakes");
            Assert.True(lowestEnemy < enemy - 20, "the enemy lunges");
            Assert.True(lowestHands < hands - 50, "the hands drop");
            Assert.True(impact, "the impact layer flashes");
            Assert.Empty(Engine.Errors);
        }, Enumerable.Range(0, 12).Select(i => (i % 6, 0.5 + 0.1 * i)).ToArray());

    [Fact]
    public void Legacy_ClickOnTheEnemy_IsJudgedAsAPressAtTheCookiePoint_AClickAwayFromItIsNot()
        => Game.WithChart(chart => { JsonNode first = chart["notes"][0]; first["time"] = 0.5; first["x"] = 0.5; first["y"] = 0.47; }, () =>
        {
            Game.StartBattle(legacy: true);
            RhythmChartNote cue = Game.Chart().notes[0];
            Assert.Equal((0.5f, 0.47f), (cue.x, cue.y)); // on the cookie point, over the enemy's chest
            // Clicking two frames early still falls within the perfect window.
            Game.WaitUntil(cue.time - 2f / 60f);
            Game.Do("click 300 540"); // beside the enemy
            // The click beside the enemy leaves the combo at zero.
            Assert.Equal("0×", Combo);
            Game.Do("click 960 280"); // its body, 290 px below the cue
            Assert.Equal(("PERFECT", "1×"), (Judgement, Combo));
        });

    [Fact]
    public void HudParts_ButtonsScaleOnHoverAndPress_TheTrackLatches_TheBadgeHidesItsPlates_SpritesDrawFallbacks()
    {
        Game.Boot();
        // `latched` is private, so reflection reads it.
        bool Latched(string track) => (bool)typeof(ArcaneHUDControlFeedback).GetField("latched", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(Game.Component<ArcaneHUDControlFeedback>(track));
        Transform scorcher = Game.Component<Transform>("Track - Scorcher");
        // At boot the first track is latched and the second is not.
        Assert.True(Latched("Track - Break the line") && !Latched("Track - Scorcher"));
        Game.Do("move " + Game.At("Track - Scorcher"));
        Game.Do("wait 0.3");
        Assert.InRange(scorcher.localScale.x, 1.01f, 1.02f); // hover: 1.015
        Game.Do("press");
        Game.Do("wait 0.3");
        Assert.InRange(scorcher.localScale.x, 0.98f, 0.99f); // press: 0.985
        Game.Do("release");
        // Release latches the hovered track and clears the other, so only one stays latched.
        Assert.True(Latched("Track - Scorcher") && !Latched("Track - Break the line"));

        Game.Do("click " + Game.At("Begin the ritual"));
        Game.AwaitCountIn();
        // Escape brings up the pause view, whose circle is checked below.
        Game.Do("key Escape");
        string show = Game.Show();
        Assert.Contains("/Object judgement - authoritative ", show);
        // The judgement badge is shown without its plate and frame children.
        Assert.DoesNotContain("/Object judgement - authoritative/Plate", show);
        Assert.DoesNotContain("/Object judgement - authoritative/Frame", show);
        Assert.Matches(@"(?m)/Pause circle \(\d+, \d+\) vertices 774$", show); // a ring: three bands of 129 vertex pairs
        // A null chart makes the run fail during setup.
        Game.WithChart(null, () =>
        {
            Game.Boot();
            Game.Do("click " + Game.At("Begin the ritual"));
            Assert.True(Game.WaitFor("RUN COMPLETE", 8f)); // the results of a setup failure
            Assert.Matches(@"(?m)/Heat - statistics well \(\d+, \d+\) vertices 646$", Game.Show()); // a disc in a rim
        });
    }
}
