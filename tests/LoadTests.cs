/*
 * Checks that loading the plugin into a fresh world applies every Harmony hook declared on
 * Patches, registers three console commands and clamps a config value read from disk, and that
 * unloading undoes the forms, the HUD bar and the patches. Hooks finds the targets by reflection
 * and Patched asks Harmony whether the plugin's Guid owns a patch on each one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AdminAnimals.Tests;

public class LoadTests : HostTest
{
    /// <summary>
    /// Each static non-public method of Patches that carries a HarmonyPatch attribute yields its
    /// target, resolved from the attribute's declaring type and method name; methods without the
    /// attribute are dropped.
    /// </summary>
    internal static IEnumerable<MethodBase> Hooks() => typeof(Patches).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
        .Select(m => m.GetCustomAttribute<HarmonyPatch>()).Where(a => a != null).Select(a => AccessTools.Method(a.info.declaringType, a.info.methodName));

    /// <summary>
    /// GetPatchInfo gives null for a method nobody patched, so the null-conditional plus "== true"
    /// turns that case into false.
    /// </summary>
    internal static bool Patched(MethodBase m) => Harmony.GetPatchInfo(m)?.Owners.Contains(Plugin.Guid) == true;

    [Fact]
    public void LoadAppliesEveryHookRegistersTheCommandsAndClampsTheConfig()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        // The config is written before Start so the plugin reads DrainMultiplier = 5; the
        // assertion below expects 1, so the loaded value is clamped down.
        File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"), "[Bird]\nDrainMultiplier = 5\n");
        Start();
        // Adding or removing a patch method on Patches changes this expected count of 23.
        Assert.Equal(23, Hooks().Count());
        Assert.All(Hooks(), m => Assert.True(Patched(m), m.Name));
        Assert.Equal(1f, Plugin.Instance.DrainMultiplier.Value);
        Assert.All(new[] { "animalform", "animalplay", "animalsound" }, c => Assert.True(Terminal.commands.ContainsKey(c)));
        Assert.Contains("Admin Animals 0.1.1 loaded. Commands: animalform, animalplay, animalsound.", Printed);
    }

    [Fact]
    public void UnloadEndsEveryFormRemovesTheBarAndEveryPatch()
    {
        Player player = Start();
        // With no config file the value is the default, 0.2.
        Assert.Equal(0.2f, Plugin.Instance.DrainMultiplier.Value);
        Type("animalform Admin crow", 5);
        Assert.Equal(0.22f, player.GetCollider().radius);
        Assert.Contains(Hud.instance.GetComponentsInChildren<RectTransform>(true), t => t.name == "Admin Animals Flight Energy");

        // Destroying the component recorded by the chainloader triggers the plugin's unload; one
        // frame then lets its teardown run.
        Object.DestroyImmediate(Chainloader().Instance);
        World.Frame();
        Assert.All(Hooks(), m => Assert.False(Patched(m), m.Name));
        Assert.Equal(0.4f, player.GetCollider().radius);
        Assert.All(player.GetComponentsInChildren<Renderer>(), r => Assert.False(r.forceRenderingOff));
        Assert.DoesNotContain(Hud.instance.GetComponentsInChildren<RectTransform>(true), t => t.name == "Admin Animals Flight Energy");
    }

    private static BepInEx.PluginInfo Chainloader() => BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.Guid];
}
