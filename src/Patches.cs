/*
 * Harmony hooks into the game's player and character code. Restricted characters, as judged by
 * Plugin.Network, cannot attack, block, build, remove, repair or interact; they can use only
 * consumables, and cannot equip weapons, tools or shields. For the local player in bird form,
 * movement input and motion are handed to ForcedBird. Locked characters lose nameplates and hover
 * text, and the map player list passes through Network.HideMap. Hooks reach the plugin via
 * null-conditional access, so the game's own behaviour runs when the plugin or network is absent.
 */
using AdminAnimals.Core;
using HarmonyLib;
using UnityEngine;

namespace AdminAnimals;

[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// No plugin or network means unrestricted.
    /// </summary>
    private static bool Restricted(Character c) => Plugin.Instance?.Network?.Restricted(c) ?? false;

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    [HarmonyPrefix]
    private static void Controls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (__instance != Player.m_localPlayer) return;
        // Attack and block flags are cleared for any restricted local player, bird or not.
        if (Restricted(__instance)) attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        if (!(Plugin.Instance?.Network?.IsBird(__instance) ?? false)) return;
        var bird = ForcedBird.For(__instance);
        // The bird receives the raw jump and crouch before they are cleared. Jump is then always
        // swallowed so the game performs no jump of its own.
        bird.Controls(ref movedir, jump, crouch);
        jump = false;
        // Crouch, run, auto-run and dodge are removed while flying, or when the form record does
        // not grant tools (including when there is no record).
        if (bird.InFlight || Plugin.Instance.Network.Get(__instance)?.Tools != true)
            crouch = run = autoRun = dodge = false;
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    [HarmonyPrefix]
    private static bool Motion(Character __instance, float dt)
    {
        if (__instance != Player.m_localPlayer || !(Plugin.Instance?.Network?.IsBird(__instance) ?? false)) return true;
        // Returning false skips the game's UpdateMotion, so ForcedBird.Motion decides whether the
        // original runs.
        return ForcedBird.For((Player)__instance).Motion(dt);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    [HarmonyPrefix]
    private static void Prepare(Character __instance)
    {
        // Runs for any locked player, not only the local one.
        if (__instance is Player player && (Plugin.Instance?.Network?.Locked(player) ?? false))
            Plugin.Instance.Network.Prepare(player);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
    [HarmonyPostfix]
    private static void Energy(Character __instance, float dt)
    {
        // Ticks energy after the physics step with the same dt, for the local player only.
        if (__instance == Player.m_localPlayer) Plugin.Instance?.Energy?.Tick((Player)__instance, dt);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    [HarmonyPrefix]
    private static void Save(Player __instance) => Plugin.Instance?.Energy?.Save(__instance);

    [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
    [HarmonyPrefix]
    private static void Landing(Character __instance, ref float ___m_maxAirAltitude)
    {
        // Resetting the peak air altitude to the current height at each ground check means a bird
        // never registers a drop from a higher point.
        if (Plugin.Instance?.Network?.IsBird(__instance) ?? false)
            ___m_maxAirAltitude = __instance.transform.position.y;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    [HarmonyPrefix]
    private static bool Attack(Humanoid __instance, ref bool __result)
    {
        if (!Restricted(__instance)) return true;
        // Skips the original and reports that no attack started.
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    [HarmonyPrefix]
    private static bool AttackInput(Player __instance) => !Restricted(__instance);

    [HarmonyPatch(typeof(Humanoid), "UpdateAttack")]
    [HarmonyPrefix]
    private static void CancelAttack(Humanoid __instance, ref Attack ___m_currentAttack)
    {
        // An attack already under way when the restriction applies is stopped and cleared.
        if (Restricted(__instance) && ___m_currentAttack != null) { ___m_currentAttack.Stop(); ___m_currentAttack = null; }
    }

    [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
    [HarmonyPrefix]
    private static bool AttackTrigger(Humanoid __instance) => !Restricted(__instance);

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    [HarmonyPrefix]
    private static bool TryPlace(Player __instance, ref bool __result)
    {
        if (!Restricted(__instance)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    [HarmonyPrefix]
    private static bool Place(Player __instance) => !Restricted(__instance);

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    [HarmonyPrefix]
    private static bool Remove(Player __instance, ref bool __result)
    {
        if (!Restricted(__instance)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    [HarmonyPrefix]
    private static bool Repair(Player __instance) => !Restricted(__instance);

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    [HarmonyPrefix]
    private static void Placement(Player __instance, ref bool takeInput)
    {
        // Placement still updates but ignores input.
        if (Restricted(__instance)) takeInput = false;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    [HarmonyPrefix]
    private static bool Use(Humanoid __instance, ItemDrop.ItemData item, ref bool fromInventoryGui)
    {
        if (!Restricted(__instance)) return true;
        // A restricted character can use only consumables. A null or other item is refused, and a
        // consumable is treated as used from the inventory screen.
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        fromInventoryGui = true;
        return true;
    }

    [HarmonyPatch(typeof(Humanoid), "TryUseItemOnInteractable")]
    [HarmonyPrefix]
    private static bool UseOn(Humanoid __instance) => !Restricted(__instance);

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    [HarmonyPrefix]
    private static bool Equip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Only weapons, tools and shields are blocked. Armour and other items equip normally.
        if (!Restricted(__instance) || item == null ||
            (!item.IsWeapon() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield))
            return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    [HarmonyPrefix]
    private static bool Interact(Player __instance) => !Restricted(__instance);

    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    [HarmonyPrefix]
    private static bool Nameplate(Character c, ref bool __result)
    {
        // A null or locked character gets no nameplate.
        if (c && !(Plugin.Instance?.Network?.Locked(c) ?? false)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    [HarmonyPostfix]
    private static void HoverName(Player __instance, ref string __result)
    {
        // An empty name hides the locked player on hover.
        if (Plugin.Instance?.Network?.Locked(__instance) ?? false) __result = "";
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
    [HarmonyPostfix]
    private static void HoverText(Player __instance, ref string __result)
    {
        if (Plugin.Instance?.Network?.Locked(__instance) ?? false) __result = "";
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetOtherPublicPlayers))]
    [HarmonyPostfix]
    private static void Map(System.Collections.Generic.List<ZNet.PlayerInfo> playerList) => Plugin.Instance?.Network?.HideMap(playerList);
}
