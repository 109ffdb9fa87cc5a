/*
 * Entry point that sets the single Plugin.Instance other classes use to reach the network, energy
 * and compatibility services and the admin-only drain setting. Awake creates the services, applies
 * and checks every patch, and registers the commands. Any failure there unpatches and sets
 * stopped, so Update and LateUpdate then do nothing. Per-frame errors are logged as warnings. A
 * HUD error also destroys the bar so the next frame rebuilds it. OnDestroy ends bird and animal
 * forms on every character and removes the patches.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;

namespace AdminAnimals;

[BepInPlugin(Guid, "Admin Animals", Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("lormelor.hearthbird", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("lormelor.hearthsort", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "lormelor.adminanimals";
    public const string Version = "0.1.1";
    internal static Plugin Instance;
    internal AnimalNetwork Network;
    internal ForcedEnergy Energy;
    internal BirdCompatibility Birds;
    internal ConfigEntry<float> DrainMultiplier;
    private Harmony harmony;
    private bool stopped;

    private void Awake()
    {
        Instance = this;
        // The config range is 0.01 to 1. FlightEnergy.Step separately falls back to 0.2 for
        // anything outside (0, 1].
        DrainMultiplier = Config.Bind("Bird", "DrainMultiplier", 0.2f, new ConfigDescription("Forced bird flight energy drain relative to HearthBird. Recharge remains 60 seconds.", new AcceptableValueRange<float>(0.01f, 1f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        Network = new AnimalNetwork();
        Energy = new ForcedEnergy();
        Birds = new BirdCompatibility();
        try
        {
            harmony = new Harmony(Guid);
            // Patching comes before VerifyPatches, so verification sees the applied hooks.
            harmony.PatchAll(typeof(Patches).Assembly);
            Birds.Install(harmony);
            VerifyPatches();
            Commands.Register();
            Logger.LogInfo("Admin Animals " + Version + " loaded. Commands: animalform, animalplay, animalsound.");
        }
        catch (Exception e)
        {
            // Services stay created, but stopped keeps the frame methods from using them.
            stopped = true;
            harmony?.UnpatchAll(Guid);
            Logger.LogError("Admin Animals disabled before use: " + e);
        }
    }

    private static void VerifyPatches()
    {
        foreach (var method in typeof(Patches).GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
        {
            if (Attribute.GetCustomAttribute(method, typeof(HarmonyPatch)) is not HarmonyPatch attribute) continue;
            // The target is resolved from each attribute's type and method name. The check
            // requires this plugin's Guid among the method's patch owners; otherwise it throws,
            // and Awake disables the plugin.
            var target = Harmony.GetPatchInfo(AccessTools.Method(attribute.info.declaringType, attribute.info.methodName));
            if (target == null || !target.Owners.Contains(Guid)) throw new MissingMethodException("Missing required hook: " + method.Name);
        }
    }

    private void Update()
    {
        if (stopped) return;
        try { Network.Update(); } catch (Exception e) { Error("Animal networking error", e); }
    }

    private void LateUpdate()
    {
        if (stopped) return;
        try { Energy.UpdateHud(); }
        catch (Exception e) { Energy.DestroyHud(); Error("Animal energy HUD error", e); }
    }

    private void OnDestroy()
    {
        Network?.Stop();
        Energy?.DestroyHud();
        foreach (var character in Character.GetAllCharacters())
            if (character)
            {
                // Forms are ended on every character still alive before the patches go.
                character.GetComponent<ForcedBird>()?.End(false, true);
                character.GetComponent<AnimalForm>()?.End(false);
            }
        harmony?.UnpatchAll(Guid);
        Instance = null;
    }

    /// <summary>
    /// Only the exception message is logged, not its stack trace.
    /// </summary>
    internal void Error(string message, Exception e) => Logger.LogWarning(message + ": " + e.Message);
    internal void Warn(string message) => Logger.LogWarning(message);
    /// <summary>
    /// Skipped when there is no local player.
    /// </summary>
    internal void Message(string message) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message); }
    internal void Audit(string message) => Logger.LogInfo(message);
}
