/*
 * Exercises the bird form on the test host by typing console lines and running frames, then
 * reading back player state and the scene report. The pure flight rules are also checked directly:
 * pitch clamp, landing, speed targets and steps, obstacle sweep, sprint and jump input, and flight
 * energy. TakeOff gives the flying tests a common start: a forced crow that has jumped and had 50
 * frames to climb. It can first write a DrainMultiplier into the plugin's config file, which
 * happens before Start so the plugin reads it.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AdminAnimals.Core;
using UnityEngine;
using Xunit;

namespace AdminAnimals.Tests;

public class BirdTests : HostTest
{
    private Player TakeOff(string drainMultiplier = null)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        if (drainMultiplier != null) File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Bird]\nDrainMultiplier = " + drainMultiplier + "\n");
        Player player = Start();
        Type("animalform Admin crow", 2);
        Type("press Jump");
        Type("release Jump", 50);
        return player;
    }

    [Fact]
    public void ForcedBirdTakesOffSteersSprintsAndLandsWithoutFallDamage()
    {
        Player player = TakeOff();
        // The bird collider shrinks to 0.22 by 0.55; the human 0.4 by 1.8 capsule comes back on
        // release.
        Assert.Equal((0.22f, 0.55f), (player.GetCollider().radius, player.GetCollider().height));
        Assert.False(player.IsOnGround());
        Type("look 0 1 0", 75);
        Assert.Contains("visible: Admin/AdminAnimals Bird Visual/flying/Body\n", Type("scene"));
        Assert.Contains("animator Admin/AdminAnimals Bird Visual/flying: flying=True flapping=", Type("scene"));
        // Looking straight up still gives a velocity only about 0.64 upward, the sine of the
        // roughly 40 degree pitch clamp tested below.
        Assert.InRange(player.GetVelocity().normalized.y, 0.63f, 0.65f);
        Type("look 0 0 1", 100);
        Assert.InRange(player.GetVelocity().magnitude, 11.9f, 12.1f);
        Type("press Run", 100);
        Assert.InRange(player.GetVelocity().magnitude, 17.9f, 18.1f);
        Assert.True(player.transform.position.y > 10f);
        Type("release Run");
        // Crouch asks to land. The later look down and forward shows the other way to land, a low
        // heading with ground contact.
        Type("press Crouch");
        Type("release Crouch", 400);
        Assert.True(player.IsOnGround());
        Assert.Equal(100f, player.m_health);
        Assert.Contains("visible: Admin/AdminAnimals Bird Visual/landed/Body\n", Type("scene"));
        Type("press Jump");
        Type("release Jump", 100);
        Assert.False(player.IsOnGround());
        Type("look 0 -1 1", 150);
        Assert.True(player.IsOnGround());
        Type("animalform Admin human", 2);
        Assert.Equal((0.4f, 1.8f, 0.9f), (player.GetCollider().radius, player.GetCollider().height, player.GetCollider().center.y));
        Assert.Contains("visible: Admin/Body, Admin/Hair, Admin/Beard\n", Type("scene"));
    }

    [Fact]
    public void AJumpConfirmationHeldWhenTheBirdBeginsDoesNotLaunchIt()
    {
        Player player = Start();
        // Program.Line holds JoyJump before the form starts, so the bird begins with the
        // confirmation already down; only a fresh press after release launches it.
        Program.Line("press JoyJump");
        Type("animalform Admin crow", 50);
        Assert.True(player.IsOnGround());
        Type("release JoyJump");
        Type("press JoyJump", 50);
        Assert.False(player.IsOnGround());
    }

    [Fact]
    public void FlightEnergyDrainsForcesALandingAtEmptyRefillsAndIsSavedWithTheCharacter()
    {
        Player player = TakeOff("1");
        Assert.Matches("hud Admin Animals Flight Energy shown: text \"93%\" .* Energy 186.7 wide", Type("scene"));
        World.Frame(800);
        Assert.True(player.IsOnGround());
        Assert.Matches("text \"[0-3]%\" .* Energy [0-9.]+ wide RGBA\\(0.94, 0.48, 0.22, 1.00\\)", Type("scene"));
        World.Frame(1500);
        string label = Regex.Match(Type("scene"), "text \"(\\d+)%\"").Value;
        // Substring(6, 2) skips the six characters of text and the quote and reads two digits,
        // which holds for the expected range of 49 to 55.
        Assert.InRange(int.Parse(label.Substring(6, 2)), 49, 55);
        Program.Quit();
        Start();
        Type("animalform Admin crow", 2);
        Assert.Contains(label, Type("scene"));
    }

    [Fact]
    public void ToolsAreRefusedInAnimalformButConsumablesWorkAndAnimalplayKeepsEverything()
    {
        Player player = Start();
        Type("animalform Admin wolf");
        foreach (string button in new[] { "Attack", "SecondaryAttack", "Block" }) { Type("press " + button); Type("release " + button, 40); }
        Type("press Block");
        Assert.Contains("; not blocking;", Type("scene"));
        Type("release Block");
        // In animalform every equip and tool use is refused and interact does nothing, yet eating
        // works, so eating is the only recorded action.
        Assert.Equal("Not equipped.\nNot equipped.\nNot equipped.\nNot used.\nNothing happened.\nUsed.\n",
            string.Concat(new[] { "equip Club", "equip Hammer", "equip Shield", "use Hammer", "interact", "use Raspberries" }.Select(l => Type(l))));
        Assert.Equal(new[] { "ate Raspberries" }, player.m_actions);

        player.m_actions.Clear();
        Type("animalplay Admin wolf");
        Type("press Attack");
        Type("release Attack", 40);
        Type("press Block");
        Assert.Contains("; blocking;", Type("scene"));
        Type("release Block");
        Type("equip Hammer");
        foreach (string button in new[] { "Attack", "SecondaryAttack", "Block" }) { Type("press " + button); Type("release " + button); }
        Type("interact");
        Type("use Club");
        // Under animalplay the wolf attacks with fists. With the Hammer equipped, its three
        // buttons place, remove and repair a piece, and interact reaches the Door that World puts
        // at (0, 0, 2).
        Assert.Equal(new[] { "attack with fists", "attack hit", "equipped Hammer", "placed piece", "removed piece", "repaired piece", "opened Door", "used Club on Door" }, player.m_actions);
    }
}

public class FlightRulesTests
{
    [Fact]
    public void PitchIsClampedToAboutFortyDegrees()
    {
        // The input is clamped to ±0.64 before the arcsine, so 1 and -3 give ±asin(0.64), about
        // 39.8 degrees, while 0.3 passes through unchanged.
        Assert.Equal(System.Math.Asin(0.64), BirdFlight.Pitch(1f), 5);
        Assert.Equal(-System.Math.Asin(0.64), BirdFlight.Pitch(-3f), 5);
        Assert.Equal(System.Math.Asin(0.3), BirdFlight.Pitch(0.3f), 5);
    }

    /// <summary>
    /// Row by row: 0.4 s airborne is too short even with contact and a request, and without contact
    /// nothing lands. At 0.5 s with contact, a heading of 0.1 lands by itself, while 0.5 needs the
    /// landing request.
    /// </summary>
    [Theory]
    [InlineData(0.4f, true, -1f, true, false)]
    [InlineData(0.5f, false, -1f, true, false)]
    [InlineData(0.5f, true, 0.5f, false, false)]
    [InlineData(0.5f, true, 0.1f, false, true)]
    [InlineData(0.5f, true, 0.5f, true, true)]
    public void LandingNeedsTimeInTheAirContactAndARequestOrALowHeading(float airborne, bool contact, float heading, bool landing, bool lands) =>
        Assert.Equal(lands, BirdFlight.CanLand(airborne, contact, heading, landing));

    [Fact]
    public void SpeedFollowsPitchAndSprintWithinItsRatesAndStopsShortOfObstacles()
    {
        // Target speed is 12 when level and shifts by 3 per 0.64 of pitch: 9 climbing and 15
        // diving, with -2 clamped like pitch. Sprint gives 18, and NaN counts as level.
        Assert.Equal(9f, BirdFlight.TargetSpeed(0.64f, false), 4);
        Assert.Equal(15f, BirdFlight.TargetSpeed(-2f, false), 4);
        Assert.Equal(18f, BirdFlight.TargetSpeed(0f, true), 4);
        Assert.Equal(12f, BirdFlight.TargetSpeed(float.NaN, false), 4);
        // StepSpeed eases toward the target. From 0, speed gains 1 in 0.1 s toward 12, and 12
        // loses 0.4 toward 9. An overspeed of 100 is brought to 21.6 in one step, and a negative
        // step changes nothing.
        Assert.Equal(1f, BirdFlight.StepSpeed(0f, 0f, false, 0.1f), 4);
        Assert.Equal(11.6f, BirdFlight.StepSpeed(12f, 0.64f, false, 0.1f), 4);
        Assert.Equal(21.6f, BirdFlight.StepSpeed(100f, 0f, false, 0.1f), 4);
        Assert.Equal(5f, BirdFlight.StepSpeed(5f, 0f, false, -1f), 4);
        // SweptSpeed stops 0.04 short of a hit. At 2.04 the 2.0 of travel in 0.1 s fits; at 1.04
        // only 1.0 fits, giving 10. A hit inside the margin, a NaN distance or a zero step gives
        // 0, and no hit keeps full speed.
        Assert.Equal(20f, BirdFlight.SweptSpeed(20f, 0.1f, 2.04f), 4);
        Assert.Equal(10f, BirdFlight.SweptSpeed(20f, 0.1f, 1.04f), 4);
        Assert.Equal(0f, BirdFlight.SweptSpeed(20f, 0.1f, 0.01f));
        Assert.Equal(0f, BirdFlight.SweptSpeed(20f, 0.1f, float.NaN));
        Assert.Equal(0f, BirdFlight.SweptSpeed(20f, 0f, null));
        Assert.Equal(20f, BirdFlight.SweptSpeed(20f, 0.1f, null));
    }

    [Fact]
    public void SprintHoldsOrTogglesAndIsClearedByBlockedInputOrAModeChange()
    {
        var sprint = new BirdSprint();
        // A false third argument clears sprint, and the second argument chooses toggling over
        // holding. Without toggling, sprint lasts while the first argument is true. With toggling,
        // each new press flips it, and a press held through a clear does not count as new.
        Assert.True(sprint.Update(true, false, true));
        Assert.False(sprint.Update(false, false, true));
        Assert.True(sprint.Update(true, true, true));
        Assert.True(sprint.Update(false, true, true));
        Assert.False(sprint.Update(true, true, true));
        Assert.False(sprint.Update(true, true, false));
        Assert.False(sprint.Update(true, true, true));
        Assert.False(sprint.Update(false, false, true));
        Assert.False(sprint.Update(true, true, true) && sprint.Update(true, false, true) == false);
    }

    [Fact]
    public void JumpCountsNewKeyPressesAndIgnoresAConfirmationHeldAtTheStart()
    {
        var jump = new BirdJump();
        // Arm(true) marks the confirmation as already held, so it is ignored until released. After
        // that a new press counts once, a held key does not repeat, and a false last argument
        // refuses even a new press.
        jump.Arm(true);
        Assert.False(jump.Update(false, true, true, true));
        Assert.False(jump.Update(false, false, false, true));
        Assert.True(jump.Update(false, true, true, true));
        Assert.True(jump.Update(true, false, false, true));
        Assert.False(jump.Update(true, false, false, true));
        Assert.False(jump.Update(false, false, false, true) || jump.Update(true, false, false, false));
    }

    [Fact]
    public void EnergyStepsDrainsFasterSprintingRefillsInSixtySecondsAndSavesExactly()
    {
        Assert.Equal(100.0, new FlightEnergy(null).Value);
        Assert.Equal(100.0, new FlightEnergy("NaN").Value);
        Assert.Equal(100.0, new FlightEnergy("150").Value);
        Assert.Equal(0.0, new FlightEnergy("-5").Value);
        var energy = new FlightEnergy("50");
        // The base drain is 100/15 per second, so 3 s from 50 gives 30. Sprinting multiplies the
        // drain by 1.15, and the last argument scales it, here by 0.5.
        energy.Step(3, true, false, 1);
        Assert.Equal(30.0, energy.Value, 6);
        energy.Step(1, true, true, 0.5);
        Assert.Equal(30.0 - 100.0 / 15 * 0.5 * 1.15, energy.Value, 6);
        // A multiplier of 5 is expected to drain at only 0.2 of the base rate, 100/15 × 0.2 ≈ 1.33
        // over the second.
        energy.Step(1, true, false, 5);
        Assert.Equal(30.0 - 100.0 / 15 * (0.575 + 0.2), energy.Value, 6);
        energy.Step(-1, false, false);
        energy.Step(60, false, false);
        Assert.Equal(100.0, energy.Value);
        // With no multiplier, a full store must read exactly 0 just short of 75 s, the time that
        // 0.2 of the base rate takes to empty it.
        energy.Step(75 - 0.000001, true, false);
        Assert.Equal(0.0, energy.Value);
        var odd = new FlightEnergy("33.333333333333336");
        Assert.Equal(odd.Value, new FlightEnergy(FlightEnergy.ReadSave(new System.Collections.Generic.Dictionary<string, string> { [FlightEnergy.SaveKey] = odd.Save() })).Value);
    }
}
