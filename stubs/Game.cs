// Stand-in for the host game's classes (global namespace): characters and the player with their
// movement and actions, input, HUD, console, effects and prefabs. Plain behaviour written from the
// mod's callers; no art, the world is flat ground.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Each Character moves and takes fall damage in its own fixed step, and PlayerController turns the
/// held ZInput buttons into a Player's controls each fixed step. The Player's frame update then
/// starts attacks, building actions or item use, and every action is logged as text in m_actions
/// rather than animated or applied to the world.
/// </summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> characters = new();
    public Transform m_eye;
    public float m_health = 100f;
    internal bool m_teleporting, m_cutscene, m_attached, m_swimming, m_debugFly;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected Vector3 m_moveDir;
    protected bool m_jump, m_run, m_groundContact;
    private float m_lastGroundTouch, m_jumpTimer, m_fallTimer, m_maxAirAltitude;

    public static List<Character> GetAllCharacters() => characters;
    private void Awake()
    {
        characters.Add(this);
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_maxAirAltitude = transform.position.y;
    }
    private void OnDestroy() => characters.Remove(this);
    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_cutscene;
    public bool IsAttached() => m_attached;
    public bool IsSwimming() => m_swimming;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsOnGround() => m_groundContact;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public ZDOID GetZDOID() => GetComponent<ZNetView>().GetZDO().m_uid;
    public CapsuleCollider GetCollider() => m_collider;

    public void CustomFixedUpdate(float dt)
    {
        UpdateGroundContact(dt);
        UpdateMotion(dt);
    }

    /// <summary>Touching the ground after a drop of more than 4 m from the highest point in the air costs health.</summary>
    private void UpdateGroundContact(float dt)
    {
        bool contact = m_body && m_body.Bottom <= 0.05f && m_body.linearVelocity.y <= 0.01f;
        if (contact)
        {
            float fall = m_maxAirAltitude - transform.position.y;
            if (!m_groundContact && fall > 4f) m_health -= (fall - 4f) * 10f;
            m_lastGroundTouch = 0f; m_fallTimer = 0f; m_maxAirAltitude = transform.position.y;
        }
        else
        {
            m_lastGroundTouch += dt; m_fallTimer += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
        }
        m_groundContact = contact;
    }

    /// <summary>Walks at 4 m/s (7 running) along the move direction and jumps at 8 m/s from the ground.</summary>
    private void UpdateMotion(float dt)
    {
        m_jumpTimer += dt;
        if (!m_body || IsDead()) return;
        Vector3 v = m_body.linearVelocity, walk = m_moveDir * (m_run ? 7f : 4f);
        v.x = walk.x; v.z = walk.z;
        if (m_jump && m_groundContact) { v.y = 8f; m_jumpTimer = 0f; }
        m_jump = false;
        m_body.linearVelocity = v;
    }
}

public class Attack
{
    internal float m_time;
    internal bool m_hit, m_stopped;
    public void Stop() => m_stopped = true;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Tool }
        public class SharedData { public string m_name; public ItemType m_itemType; }
        public SharedData m_shared = new();
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;
    }
}

public class Humanoid : Character
{
    public readonly List<ItemDrop.ItemData> m_inventory = new();
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    /// <summary>What this character's actions did, newest last.</summary>
    public readonly List<string> m_actions = new();
    private Attack m_currentAttack;

    protected void Did(string action) => m_actions.Add(action);

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_currentAttack != null || IsDead()) return false;
        m_currentAttack = new Attack();
        Did((secondaryAttack ? "secondary attack" : "attack") + " with " + (m_rightItem?.m_shared.m_name ?? "fists"));
        return true;
    }

    /// <summary>An attack hits 0.3 s after it starts and ends at 0.6 s.</summary>
    protected void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        m_currentAttack.m_time += dt;
        if (!m_currentAttack.m_hit && m_currentAttack.m_time >= 0.3f) { m_currentAttack.m_hit = true; OnAttackTrigger(); }
        if (m_currentAttack != null && m_currentAttack.m_time >= 0.6f) m_currentAttack = null;
    }

    private void OnAttackTrigger() => Did("attack hit");

    /// <summary>A consumable is eaten; another item is used on what is in reach, else equipped.</summary>
    public bool UseItem(List<ItemDrop.ItemData> inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return false;
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return TryUseItemOnInteractable(item) || EquipItem(item);
        inventory.Remove(item);
        m_health = Mathf.Min(100f, m_health + 10f);
        Did("ate " + item.m_shared.m_name);
        return true;
    }

    private bool TryUseItemOnInteractable(ItemDrop.ItemData item)
    {
        Door door = Door.InReach(this);
        if (!door) return false;
        Did("used " + item.m_shared.m_name + " on " + door.name);
        return true;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item; else m_rightItem = item;
        Did("equipped " + item.m_shared.m_name);
        return true;
    }
}

public class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new();
    public bool m_autoRun;
    internal string m_name = "";
    internal long m_playerID;
    internal bool m_intro, m_blocking;
    internal Vector3 m_lookDir = Vector3.forward;
    private bool m_crouchToggled, m_attack, m_secondaryAttack, m_block;

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    public bool InIntro() => m_intro;
    public Vector3 GetLookDir() => m_lookDir;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name + " (" + Mathf.FloorToInt(m_health) + " hp)";
    /// <summary>
    /// Prints to the console, and only for the local player, where the game shows the text on its
    /// message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) { if (this == m_localPlayer) Console.WriteLine("[" + type + "] " + msg); }
    private bool InPlaceMode() => m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_attack = attack; m_secondaryAttack = secondaryAttack; m_block = block;
        m_blocking = blockHold && !InPlaceMode();
        m_jump |= jump; m_run = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (autoRun) m_autoRun = !m_autoRun;
    }

    private void Update()
    {
        UpdatePlacement(this == m_localPlayer, Time.deltaTime);
        if (!InPlaceMode()) PlayerAttackInput(Time.deltaTime);
        UpdateAttack(Time.deltaTime);
        m_attack = m_secondaryAttack = m_block = false;
    }

    private void PlayerAttackInput(float dt)
    {
        if (m_attack) StartAttack(null, false);
        else if (m_secondaryAttack) StartAttack(null, true);
    }

    /// <summary>With a building tool equipped: attack places a piece, secondary attack removes one, block repairs.</summary>
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!takeInput || !InPlaceMode()) return;
        if (m_attack) TryPlacePiece();
        if (m_secondaryAttack) RemovePiece();
        if (m_block) Repair();
    }
    private bool TryPlacePiece() { PlacePiece(); return true; }
    private void PlacePiece() => Did("placed piece");
    private bool RemovePiece() { Did("removed piece"); return true; }
    private void Repair() => Did("repaired piece");

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Door door = go ? go.GetComponent<Door>() : null;
        if (!door) return false;
        door.m_open = !door.m_open;
        Did((door.m_open ? "opened " : "closed ") + go.name);
        return true;
    }

    /// <summary>Writes the character's custom data; ReadSave reads it back.</summary>
    public void Save(ZPackage pkg)
    {
        // Writes only the custom data, while the game's Save writes the player's whole state as
        // well, so the package layouts of the two differ.
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }
    public void ReadSave(ZPackage pkg)
    {
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}

/// <summary>The one door of the world, opened by interacting within 3 m of it.</summary>
public class Door : MonoBehaviour
{
    public bool m_open;
    internal static Door InReach(Component user) =>
        GameObject.all.Select(g => g.GetComponent<Door>()).FirstOrDefault(d => d && d.gameObject.activeInHierarchy && (d.transform.position - user.transform.position).magnitude <= 3f);
}

public static class ZInput
{
    internal static readonly HashSet<string> held = new(StringComparer.OrdinalIgnoreCase);
    internal static Vector3 move, look = Vector3.forward;
    public static bool ToggleRun;
    public static bool GetButton(string name) => held.Contains(name);
}

public class PlayerController : MonoBehaviour
{
    private static float inputAllowedAt;
    private Player m_character;
    private readonly HashSet<string> previous = new();

    private void Awake() => m_character = GetComponent<Player>();
    public static void SetTakeInputDelay(float delay) => inputAllowedAt = Time.time + delay;
    private bool TakeInput(bool look) => Time.time >= inputAllowedAt && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() && !Hud.InRadial();

    /// <summary>Each fixed step the buttons held in ZInput become the player's controls; a press counts once.</summary>
    private void FixedUpdate()
    {
        if (m_character != Player.m_localPlayer) return;
        bool input = TakeInput(false);
        bool Held(string button) => input && ZInput.GetButton(button);
        bool Pressed(string button) => Held(button) && !previous.Contains(button);
        if (input) { m_character.m_lookDir = ZInput.look.normalized; if (new Vector3(ZInput.look.x, 0, ZInput.look.z).sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(new Vector3(ZInput.look.x, 0, ZInput.look.z), Vector3.up); }
        m_character.SetControls(input ? ZInput.move : Vector3.zero, Pressed("Attack"), Held("Attack"), Pressed("SecondaryAttack"), Held("SecondaryAttack"),
            Pressed("Block"), Held("Block"), Pressed("Jump") || Pressed("JoyJump"), Pressed("Crouch"), Held("Run") || Held("JoyRun"), Pressed("AutoRun"), Pressed("Dodge"));
        previous.Clear();
        foreach (string button in ZInput.held) if (input) previous.Add(button);
    }
}

public static class InventoryGui { internal static bool visible; public static bool IsVisible() => visible; }
public static class StoreGui { internal static bool visible; public static bool IsVisible() => visible; }
public static class Minimap { internal static bool open; public static bool IsOpen() => open; }

public class GuiBar : MonoBehaviour { public RectTransform m_bar; }

public class Hud : MonoBehaviour
{
    public static Hud instance;
    internal static bool radial, userHidden;
    public RectTransform m_staminaBar2Root;
    public TextMeshProUGUI m_staminaText;
    public GuiBar m_staminaBar2Fast;
    private void Awake() => instance = this;
    public bool IsVisible() => gameObject.activeInHierarchy;
    public static bool InRadial() => radial;
    public static bool IsUserHidden() => userHidden;
}

public class EnemyHud : MonoBehaviour
{
    /// <summary>Whether a nameplate is shown over the character: any living character but the local player.</summary>
    public static bool TestShow(Character c) => c && c != Player.m_localPlayer && !c.IsDead();
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> m_chatBuffer = new();

    public void AddString(string text) { m_chatBuffer.Add(text); Console.WriteLine(text); }

    /// <summary>Runs the command named by the line's first word.</summary>
    public void TryRunCommand(string line)
    {
        string name = line.Trim().Split(' ')[0];
        if (commands.TryGetValue(name, out ConsoleCommand command)) command.action(new ConsoleEventArgs { FullLine = line, Context = this });
        else AddString("Unknown command: " + name);
    }

    public class ConsoleEventArgs { public string FullLine; public Terminal Context; }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        internal readonly Action<ConsoleEventArgs> action;
        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action)
        {
            Command = command; Description = description; this.action = action;
            commands[command] = this;
        }
    }
}

public class UserInfo
{
    internal static string localUserId = "";
    public string UserId;
    public static UserInfo GetLocalUser() => new() { UserId = localUserId };
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>Places a live copy of each effect at the position; each lasts 2 s.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        return m_effectPrefabs.Select(prefab =>
        {
            GameObject effect = UnityEngine.Object.Instantiate(prefab, null, false);
            effect.transform.position = basePos; effect.transform.rotation = baseRot;
            effect.SetActive(true);
            UnityEngine.Object.Destroy(effect, 2f);
            return effect;
        }).ToArray();
    }
}

public class BaseAI : MonoBehaviour { public EffectList m_idleSound = new(); }

public class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_flyingModel, m_landedModel;
    public bool m_singleModel;
    public EffectList m_randomNoise = new();
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process, so that keys agree across the network.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            // A single multiply-and-xor pass, so these values differ from those the game's own
            // GetStableHashCode gives for the same string and agree only with other copies of this
            // method.
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }
}
