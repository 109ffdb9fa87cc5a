// The stand-in host's driver: builds a world on flat ground (server host or client) with its local
// player, the placeholder prefabs (blank art), the HUD and the console; runs frames and typed lines.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class World
{
    public static string Folder { get; private set; }
    public static Terminal Terminal { get; private set; }
    private static readonly string[] GroundAnimals = { "Boar", "Deer", "Neck", "Wolf", "Lox", "Hen", "Chicken", "Hare", "Asksvin" };

    /// <summary>Ends any world there was and creates a new one: a server listening on the port, or a client of host:port.</summary>
    public static Player Create(string folder, string playerName, string account, long worldUID = 1, int listenPort = 0, string connect = null)
    {
        Destroy();
        // Unity's Time.time and Time.unscaledTime are read-only, but this stub lets them be set,
        // so each world starts its clock at zero.
        Time.time = Time.unscaledTime = 0f;
        Terminal.commands.Clear(); Chainloader.PluginInfos.Clear();
        ZInput.held.Clear(); ZInput.move = Vector3.zero; ZInput.look = Vector3.forward; ZInput.ToggleRun = false;
        PlayerController.SetTakeInputDelay(0f);
        Folder = folder;
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        ZNet.m_uid = new System.Random().Next(1, int.MaxValue);
        UserInfo.localUserId = account;

        Physics.ground = new GameObject("Ground", typeof(Collider)).GetComponent<Collider>();
        var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        foreach (string name in GroundAnimals)
        {
            GameObject prefab = Prefab(scene, name, typeof(Character), typeof(BaseAI), typeof(ZNetView));
            prefab.GetComponent<BaseAI>().m_idleSound.m_effectPrefabs = new[] { Prefab(scene, "sfx_" + name.ToLowerInvariant() + "_idle", typeof(AudioSource)) };
            GameObject visual = Child(prefab, "Visual", typeof(Animator));
            visual.GetComponent<Animator>().controller = Parameters(AnimatorControllerParameterType.Float, "forward_speed", "sideway_speed", "speed")
                .Concat(Parameters(AnimatorControllerParameterType.Bool, "onGround", "inWater", "flying", "dead", "alert", "sleeping")).ToArray();
            Child(visual, "Body", typeof(Renderer));
        }
        foreach (string name in new[] { "Crow", "Seagal" })
        {
            var bird = Prefab(scene, name, typeof(RandomFlyingBird)).GetComponent<RandomFlyingBird>();
            bird.m_randomNoise.m_effectPrefabs = new[] { Prefab(scene, "sfx_" + name.ToLowerInvariant(), typeof(AudioSource)) };
            bird.m_flyingModel = Child(bird.gameObject, "flying", typeof(Animator));
            bird.m_flyingModel.GetComponent<Animator>().controller = Parameters(AnimatorControllerParameterType.Bool, "flying", "flapping");
            Child(bird.m_flyingModel, "Body", typeof(Renderer));
            bird.m_singleModel = name == "Seagal";
            if (!bird.m_singleModel) Child(bird.m_landedModel = Child(bird.gameObject, "landed"), "Body", typeof(Renderer));
        }
        // Unity's Material has no parameterless constructor (it needs a shader or another
        // material), but this stub allows a bare named one.
        Prefab(scene, "vfx_raven_despawn", typeof(ParticleSystem)).GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material { name = "raven_feathers" };

        var hud = new GameObject("Hud", typeof(RectTransform), typeof(Hud)).GetComponent<Hud>();
        hud.m_staminaBar2Root = Child(hud.gameObject, "StaminaBar2", typeof(RectTransform)).GetComponent<RectTransform>();
        hud.m_staminaBar2Root.anchoredPosition = new Vector2(0f, -300f);
        hud.m_staminaText = Child(hud.m_staminaBar2Root.gameObject, "StaminaText", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        // In TextMeshPro the font property takes a TMP_FontAsset, not a Material as it does here.
        hud.m_staminaText.font = new Material { name = "hud_font" };
        hud.m_staminaBar2Fast = Child(hud.m_staminaBar2Root.gameObject, "FastBar", typeof(RectTransform), typeof(GuiBar)).GetComponent<GuiBar>();
        hud.m_staminaBar2Fast.m_bar = Child(hud.m_staminaBar2Fast.gameObject, "bar", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        // Unity's Sprite cannot be made with new (Sprite.Create makes one), but this stub allows
        // it.
        hud.m_staminaBar2Fast.m_bar.GetComponent<Image>().sprite = new Sprite { name = "bar_sprite" };
        Terminal = new GameObject("Console", typeof(Terminal)).GetComponent<Terminal>();
        new GameObject("Door", typeof(Door)).transform.position = new Vector3(0f, 0f, 2f);

        var net = new GameObject("ZNet", typeof(ZNet)).GetComponent<ZNet>();
        net.m_isServer = connect == null;
        net.m_worldUID = worldUID;
        if (listenPort > 0) net.Listen(listenPort);
        Player.m_localPlayer = SpawnBody(playerName, new ZDOID(ZNet.m_uid, 1), true);
        if (connect != null) net.Connect(connect.Split(':')[0], int.Parse(connect.Split(':')[1]));
        return Player.m_localPlayer;
    }

    /// <summary>The player body: capsule 0.4 × 1.8, eye, a few renderers and a light, and four items.</summary>
    internal static Player SpawnBody(string name, ZDOID id, bool local)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f; capsule.height = 1.8f; capsule.center = new Vector3(0f, 0.9f, 0f); capsule.direction = 1;
        go.AddComponent<ZNetView>().m_zdo = new ZDO { m_uid = id };
        var player = go.AddComponent<Player>();
        player.m_name = name; player.m_playerID = id.UserID;
        (player.m_eye = Child(go, "EyePos").transform).localPosition = new Vector3(0f, 1.7f, 0f);
        Child(go, "Body", typeof(Renderer)); Child(go, "Hair", typeof(Renderer)); Child(go, "Beard", typeof(Renderer)); Child(go, "Lantern", typeof(Light));
        foreach (var (item, type) in new[] { ("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon), ("Hammer", ItemDrop.ItemData.ItemType.Tool), ("Shield", ItemDrop.ItemData.ItemType.Shield), ("Raspberries", ItemDrop.ItemData.ItemType.Consumable) })
            player.m_inventory.Add(new ItemDrop.ItemData { m_shared = { m_name = item, m_itemType = type } });
        if (local) go.AddComponent<PlayerController>();
        go.SetActive(true);
        return player;
    }

    /// <summary>Destroys every object of the world, the plugins' manager with the rest.</summary>
    public static void Destroy()
    {
        UnityEngine.Object.Flush(true);
        foreach (GameObject go in GameObject.all.Where(g => g.transform.parent is null).ToArray()) UnityEngine.Object.DestroyImmediate(go);
    }

    /// <summary>
    /// Unity has no MonoBehaviour.RunFrame and runs its own frame loop; here nothing updates until
    /// this calls it, count times.
    /// </summary>
    public static void Frame(int count = 1) { for (int i = 0; i < count; i++) MonoBehaviour.RunFrame(); }

    public static void Run(string line) => Terminal.TryRunCommand(line);

    private static GameObject Prefab(ZNetScene scene, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (Type t in components) go.AddComponent(t);
        return scene.m_namedPrefabs[name] = go;
    }
    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
    private static AnimatorControllerParameter[] Parameters(AnimatorControllerParameterType type, params string[] names) =>
        names.Select(n => new AnimatorControllerParameter { name = n, type = type }).ToArray();
}
