/*
 * Tracks flight energy for the local player in forced bird form and draws it as a bar above the
 * game's stamina bar. Each entry point first calls Bind, which picks the cached FlightEnergy for
 * the player's ID or creates it from the player's custom save data. Tick drains or recharges each
 * physics step and forces a landing at zero. Save writes the value back into custom data.
 * UpdateHud builds the HUD objects once and tears them down when the Hud instance or the stamina
 * bar's parent changes.
 */
using System.Collections.Generic;
using AdminAnimals.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AdminAnimals;

internal sealed class ForcedEnergy
{
    /// <summary>
    /// Meters are kept per player ID, so switching characters in one session keeps each meter.
    /// After the first load, the cached value wins over saved data.
    /// </summary>
    private readonly Dictionary<long, FlightEnergy> characters = new();
    private FlightEnergy current;
    private long currentId;
    private Hud hud;
    private RectTransform root;
    private RectTransform fill;
    private Image fillImage;
    private TextMeshProUGUI label;
    private int displayedEnergy = -1;

    internal bool CanFly { get { Bind(Player.m_localPlayer); return current != null && current.Value > 0.0; } }

    private void Bind(Player player)
    {
        if (!player) return;
        var id = player.GetPlayerID();
        // ID 0 leaves nothing bound, so CanFly is false and Tick and Save do nothing.
        if (id == 0) { current = null; currentId = 0; return; }
        if (current != null && currentId == id) return;
        if (!characters.TryGetValue(id, out current))
            characters[id] = current = new FlightEnergy(FlightEnergy.ReadSave(player.m_customData));
        currentId = id;
    }

    internal void Save(Player player)
    {
        // Only the local player's custom data is written.
        if (player != Player.m_localPlayer) return;
        Bind(player);
        if (current != null) player.m_customData[FlightEnergy.SaveKey] = current.Save();
    }

    internal void Tick(Player player, float dt)
    {
        Bind(player);
        // The meter is frozen while dead, in intro, in a cutscene or teleporting.
        if (current == null || player.IsDead() || player.InIntro() || player.InCutscene() || player.IsTeleporting()) return;
        var bird = player.GetComponent<ForcedBird>();
        // Energy drains only during actual flight in an active forced form. Walking as a bird or
        // being unforced recharges it.
        var flying = ForcedBird.IsActive(player) && bird && bird.InFlight;
        current.Step(dt, flying, flying && bird.IsSprinting, Plugin.Instance.DrainMultiplier.Value);
        // Reaching zero in flight forces the bird down.
        if (flying && current.Value <= 0.0) bird.ForceLanding();
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        var center = new Vector2(0.5f, 0.5f);
        rect.anchorMax = center; rect.anchorMin = center;
        rect.anchoredPosition = position; rect.sizeDelta = size;
        return rect;
    }

    private static Image Panel(RectTransform rect, Color color, Sprite sprite = null)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color; image.raycastTarget = false;
        if (sprite) { image.sprite = sprite; image.type = Image.Type.Sliced; }
        return image;
    }

    internal void UpdateHud()
    {
        var player = Player.m_localPlayer;
        Bind(player);
        // Rebuild when the Hud instance changes or the stamina bar is gone or reparented, so the
        // bar never hangs off a stale parent.
        if (hud != Hud.instance || (root && (!hud || !hud.m_staminaBar2Root || root.parent != hud.m_staminaBar2Root.parent)))
            DestroyHud();
        if (!player || current == null || !Hud.instance || !Hud.instance.m_staminaBar2Root || !Hud.instance.m_staminaText)
        {
            if (root) root.gameObject.SetActive(false);
            return;
        }
        if (!root)
        {
            hud = Hud.instance;
            var stamina = hud.m_staminaBar2Root;
            root = Rect("Admin Animals Flight Energy", stamina.parent, Vector2.zero, new Vector2(208f, 24f));
            // Copying the stamina bar's anchors, pivot and scale lets positions be given in its
            // frame.
            root.anchorMin = stamina.anchorMin; root.anchorMax = stamina.anchorMax; root.pivot = stamina.pivot;
            root.localScale = stamina.localScale;
            Panel(root, new Color(0.05f, 0.07f, 0.09f, 0.9f));
            var track = Rect("Track", root, Vector2.zero, new Vector2(200f, 16f));
            Panel(track, new Color(0.13f, 0.2f, 0.24f, 0.95f));
            // The fill is pivoted on its left edge at -100, the left end of the 200-wide track, so
            // shrinking its width empties it toward the left.
            fill = Rect("Energy", track, new Vector2(-100f, 0f), new Vector2(200f, 16f));
            fill.pivot = new Vector2(0f, 0.5f);
            var original = hud.m_staminaBar2Fast.m_bar.GetComponent<Image>();
            // Reuses the stamina bar's sprite when one is found; otherwise the fill is a plain
            // colour.
            fillImage = Panel(fill, Color.cyan, original ? original.sprite : null);
            label = Rect("Label", root, Vector2.zero, new Vector2(204f, 24f)).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = hud.m_staminaText.font; label.fontSharedMaterial = hud.m_staminaText.fontSharedMaterial;
            label.fontSize = 16f; label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
            label.color = Color.white;
        }
        // Re-placed every frame 38 units above the stamina bar, following any HUD layout change.
        root.anchoredPosition = hud.m_staminaBar2Root.anchoredPosition + new Vector2(0f, 38f);
        root.localScale = hud.m_staminaBar2Root.localScale;
        // Shown only in active bird form while below full, alive, out of the intro, and with the
        // HUD visible and not hidden by the user.
        root.gameObject.SetActive(ForcedBird.IsActive(player) && current.Value < FlightEnergy.Maximum && !player.IsDead() && !player.InIntro() && hud.IsVisible() && !Hud.IsUserHidden());
        var amount = (float)(current.Value / FlightEnergy.Maximum);
        fill.sizeDelta = new Vector2(200f * amount, 16f);
        // Example: Value 35 gives amount 0.35 and width 70. At 20 or less the colour turns orange.
        fillImage.color = amount <= 0.2f ? new Color(0.94f, 0.48f, 0.22f) : new Color(0.35f, 0.8f, 0.88f);
        var value = Mathf.FloorToInt((float)current.Value);
        // The label is rebuilt only when the floored percent changes. The initial -1 forces the
        // first write.
        if (value != displayedEnergy) { displayedEnergy = value; label.text = value + "%"; }
    }

    internal void DestroyHud()
    {
        if (root) Object.Destroy(root.gameObject);
        // displayedEnergy is reset so a rebuilt label receives its text.
        root = fill = null; label = null; fillImage = null; hud = null; displayedEnergy = -1;
    }
}
