/*
 * Keeps server-held records of which accounts are forced into animal forms and mirrors them to
 * every client as snapshots keyed by character ZDOID. On the server, Update loads and prunes the
 * per-world store, expires records, tracks each online player's body, and publishes a new revision
 * when anything changes or every 20 seconds. Clients query until their first snapshot arrives,
 * send admin commands as validated packets, and apply each accepted snapshot by preparing the
 * affected players' form components. Sound requests take a similar path: the client asks the
 * server, which rate-limits them and broadcasts a play message carrying the player's body ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AdminAnimals.Core;
using UnityEngine;

namespace AdminAnimals;

/// <summary>
/// Is used on both host and clients; session identifies the ZNet instance all other state belongs
/// to, and any change of instance clears everything through Reset.
/// </summary>
internal sealed class AnimalNetwork
{
    /// <summary>
    /// These RPC names are registered on every peer connection and invoked by name, so both ends
    /// must use the same strings.
    /// </summary>
    private const string Query = "AdminAnimals_Query_v1", Request = "AdminAnimals_Command_v1", State = "AdminAnimals_State_v1", Reply = "AdminAnimals_Reply_v1",
        Sound = "AdminAnimals_Sound_v1", PlaySound = "AdminAnimals_PlaySound_v1";

    /// <summary>
    /// RPC connections whose handlers have already been registered, so each connection is
    /// registered once.
    /// </summary>
    private readonly HashSet<ZRpc> registered = new();
    /// <summary>
    /// Time of the last accepted query or command per connection, read by Throttle.
    /// </summary>
    private readonly Dictionary<ZRpc, float> requests = new();
    private readonly FormStore store = new();
    /// <summary>
    /// Server-side last known character ID per online uid; a change in any entry triggers a new
    /// revision.
    /// </summary>
    private readonly Dictionary<long, ZDOID> bodies = new();
    private readonly Dictionary<long, float> soundTimes = new();
    /// <summary>
    /// Client view of forced forms keyed by character ZDOID, replaced wholesale by each accepted
    /// snapshot.
    /// </summary>
    private Dictionary<ZDOID, FormRecord> visible = new();
    private ZNet session;
    private string savePath, loadError;
    private float nextTick, nextSnapshot, nextQuery;
    /// <summary>
    /// Starts at -1 so the first snapshot, whose revision may be 0, is accepted.
    /// </summary>
    private long revision, receivedRevision = -1;
    private ZDOID localBody = ZDOID.None;
    private bool ready, admin;
    private Terminal output;
    private static long Self => ZNet.GetUID();
    internal bool Ready => ready;

    /// <summary>
    /// Looks up by the player's current ZDOID, so the result is null for non-players, destroyed
    /// objects, or players absent from the last snapshot.
    /// </summary>
    internal FormRecord Get(Character c) =>
        c && c is Player player && visible.TryGetValue(player.GetZDOID(), out FormRecord r) ? r : null;
    internal bool Locked(Character c) => Get(c) is not null;
    /// <summary>
    /// False when there is no record, because a null Tools compares unequal to false.
    /// </summary>
    internal bool Restricted(Character c) => Get(c)?.Tools == false;
    /// <summary>
    /// Besides a bird form, requires the character to be in none of the listed special states, such
    /// as swimming or teleporting.
    /// </summary>
    internal bool IsBird(Character c)
    {
        FormRecord r = Get(c);
        return r is not null && Animals.Find(r.Animal)?.Bird == true && !c.IsDead() && !c.IsTeleporting() &&
            !c.InCutscene() && !c.IsAttached() && !c.IsSwimming() && !c.IsDebugFlying();
    }
    /// <summary>
    /// Server-only check against the persisted store by account, independent of any snapshot.
    /// </summary>
    internal bool PeerLocked(long uid) => session && session.IsServer() &&
        store.Records.ContainsKey(Account(uid));

    private static ZNetPeer Peer(ZRpc rpc) => ZNet.instance.GetPeers().FirstOrDefault(p => p.IsReady() && p.m_rpc == rpc);
    /// <summary>
    /// The host is identified by its local user ID and peers by socket host name; an unknown peer
    /// yields an empty string, which Execute rejects.
    /// </summary>
    private static string Account(long uid) => uid == Self
        ? UserInfo.GetLocalUser().UserId.ToString() : ZNet.instance.GetPeer(uid)?.m_socket?.GetHostName() ?? "";

    /// <summary>
    /// Only the server can answer; there the host is always admin and a peer must be ready with a
    /// socket whose host name the game's admin list accepts.
    /// </summary>
    internal static bool IsAdmin(long uid)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return false;
        if (uid == Self) return true;
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && peer.IsReady() && peer.m_socket != null &&
            ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
    }
    private static ZDOID Body(long uid) => uid == Self ? ZNet.instance.LocalPlayerCharacterID : ZNet.instance.GetPeer(uid)?.m_characterID ?? ZDOID.None;

    /// <summary>
    /// Runs every frame but does its work at most every 0.25 seconds of unscaled time.
    /// </summary>
    internal void Update()
    {
        if (!ZNet.instance)
        {
            if (session) Reset();
            return;
        }
        // A new ZNet instance means a new session, so state from the previous world is dropped
        // before the store is loaded.
        if (!ReferenceEquals(session, ZNet.instance))
        {
            Reset();
            session = ZNet.instance;
            if (session.IsServer())
            {
                // Each world gets its own file, named from its world UID formatted invariantly so
                // the name does not depend on locale.
                savePath = Path.Combine(BepInEx.Paths.ConfigPath, "AdminAnimals",
                    "world-" + session.GetWorldUID().ToString(CultureInfo.InvariantCulture) + ".dat");
                try
                {
                    store.Load(savePath);
                    // Prunes records already expired at load time and saves only if something was
                    // removed.
                    if (store.Prune(DateTime.UtcNow.Ticks)) store.Save(savePath);
                }
                catch (Exception e)
                {
                    // A non-null loadError blocks form changes in Execute and skips expiry, so a
                    // failed load does not overwrite the file with an empty store.
                    loadError = e.Message;
                    Plugin.Instance.Error("Animal state could not load; commands disabled to preserve saved data", e);
                }
            }
        }
        if (Time.unscaledTime < nextTick) return; nextTick = Time.unscaledTime + 0.25f;
        List<ZNetPeer> peers = session.GetPeers();
        // Registered.Add returns false for connections already set up, so handlers are not
        // registered twice.
        foreach (ZNetPeer p in peers) if (p.IsReady() && p.m_rpc != null && registered.Add(p.m_rpc))
        {
            p.m_rpc.Register(Query, OnQuery);
            p.m_rpc.Register<ZPackage>(Request, OnRequest);
            p.m_rpc.Register<ZPackage>(State, OnState);
            p.m_rpc.Register<string>(Reply, OnReply);
            p.m_rpc.Register(Sound, OnSound);
            p.m_rpc.Register<ZDOID>(PlaySound, OnPlaySound);
        }
        // Forgets connections that no longer belong to any peer so the sets do not grow with
        // departed players.
        foreach (var stale in registered.Where(r => !peers.Any(p => p.m_rpc == r)).ToArray()) { registered.Remove(stale); requests.Remove(stale); }
        ZDOID newBody = Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        // A respawn or new character changes the body ID; zeroing nextQuery makes a client ask
        // again on this tick.
        if (newBody != localBody) { localBody = newBody; nextQuery = 0f; }
        // A client queries every second until ready, then every 20 seconds only while it has a
        // body.
        if (!session.IsServer()) { if (!ready || newBody != ZDOID.None) if (Time.unscaledTime >= nextQuery)
            {
                nextQuery = Time.unscaledTime + (ready ? 20f : 1f);
                ZNetPeer server = session.GetServerPeer();
                if (server == null) return;
                server.m_rpc.Invoke(Query);
            } return; }
        bool changed = false;
        if (loadError == null)
        {
            // Expired records are removed before saving; if the save throws, they are put back and
            // the expiry is retried on a later tick.
            FormRecord[] expired = store.Records.Values.Where(r => r.Expired(DateTime.UtcNow.Ticks)).ToArray();
            if (expired.Length > 0)
            {
                foreach (FormRecord r in expired) store.Records.Remove(r.Account);
                try { store.Save(savePath); changed = true; }
                catch (Exception e)
                {
                    foreach (FormRecord r in expired) store.Records[r.Account] = r;
                    Plugin.Instance.Error("Expiry save failed; will retry", e);
                }
            }
        }
        // The host joins the online list only while it has a local player.
        List<long> online = peers.Where(p => p.IsReady()).Select(p => p.m_uid).ToList();
        if (Player.m_localPlayer) online.Add(Self);
        foreach (long uid in online)
        {
            ZDOID id = Body(uid);
            // A body change counts as a change, because snapshots map records to character IDs and
            // must be resent.
            if (!bodies.TryGetValue(uid, out ZDOID previous) || id != previous) { bodies[uid] = id; changed = true; }
        }
        // Uids that went offline lose their body entry and sound cooldown.
        foreach (long uid in bodies.Keys.Where(u => !online.Contains(u)).ToArray())
        { bodies.Remove(uid); soundTimes.Remove(uid); changed = true; }
        if (changed) revision++;
        // Even without changes, a snapshot is resent whenever nextSnapshot has passed, which
        // Publish sets 20 seconds ahead.
        if (changed || Time.unscaledTime >= nextSnapshot) Publish();
    }
    private void Reset()
    {
        visible.Clear(); store.Records.Clear(); registered.Clear(); requests.Clear(); bodies.Clear();
        soundTimes.Clear(); session = null; ready = admin = false; loadError = savePath = null; revision = 0;
        receivedRevision = -1; nextTick = nextSnapshot = nextQuery = 0; localBody = ZDOID.None; output = null;
    }

    internal void Stop() => Reset();

    /// <summary>
    /// Returns true, and does not refresh the timestamp, when the same connection called less than
    /// 0.15 seconds ago; queries and commands share this limit.
    /// </summary>
    private bool Throttle(ZRpc rpc) { if (requests.TryGetValue(rpc, out float previous) && Time.unscaledTime - previous < 0.15f) return true; requests[rpc] = Time.unscaledTime; return false; }
    private void OnQuery(ZRpc rpc)
    {
        if (!session.IsServer()) return;
        ZNetPeer sender = Peer(rpc);
        if (sender != null && !Throttle(rpc)) SendState(sender.m_uid);
    }

    /// <summary>
    /// Expected packet: tools flag, argument count 1–3, that many strings of at most 256
    /// characters, and no trailing bytes; any violation or thrown error is returned to the sender
    /// as text.
    /// </summary>
    private void OnRequest(ZRpc rpc, ZPackage packet)
    {
        if (!session.IsServer()) return;
        ZNetPeer sender = Peer(rpc);
        if (sender == null || Throttle(rpc)) return;
        try
        {
            if (packet.Size() > 2048) throw new ArgumentException("Command is too long.");
            bool tools = packet.ReadBool();
            int count = packet.ReadInt();
            if (count < 1 || count > 3) throw new ArgumentException("Invalid arguments.");
            string[] args = new string[count];
            for (int i = 0; i < count; i++) { args[i] = packet.ReadString(); if (args[i].Length > 256) throw new ArgumentException("Argument is too long."); }
            if (packet.GetPos() != packet.Size()) throw new ArgumentException("Invalid command packet.");
            Answer(sender.m_uid, Execute(sender.m_uid, args, tools));
        }
        catch (Exception e) { Answer(sender.m_uid, e.Message); }
    }

    /// <summary>
    /// Remembers the terminal so replies arriving later through OnReply are printed there.
    /// </summary>
    internal void Command(string[] args, bool tools, Terminal terminal)
    {
        output = terminal;
        if (!session) { terminal.AddString("Join a world first."); return; }
        // The host runs commands locally; clients need a snapshot first because the admin flag
        // comes from it.
        if (session.IsServer()) { terminal.AddString(Execute(Self, args, tools)); return; }
        if (!ready) { terminal.AddString("Waiting for the server's animal state."); return; }
        if (!admin) { terminal.AddString("The server has not granted you admin permission."); return; }
        ZPackage p = new(); p.Write(tools); p.Write(args.Length); foreach (string a in args) p.Write(a);
        session.GetServerPeer()?.m_rpc.Invoke(Request, p);
    }

    /// <summary>
    /// Returns a message in every case; exceptions only escape when a save fails, after the
    /// in-memory store has been restored.
    /// </summary>
    private string Execute(long sender, string[] args, bool tools)
    {
        if (!IsAdmin(sender)) return "Only the server host or a server admin may change animal forms.";
        if (args.Length == 1 && args[0].Equals("list", StringComparison.OrdinalIgnoreCase))
            return "Available: " + string.Join(", ", Animals.All.Where(a => a.Available()).Select(a => a.Name)) + ". Aliases: bird, rabbit. human releases; random chooses an available form.";
        // List and status still work after a load error, since they do not modify the store.
        if (args.Length == 1 && args[0].Equals("status", StringComparison.OrdinalIgnoreCase))
            return store.Records.Count == 0 ? "No forced forms." : string.Join("\n", store.Records.Values.Select(
                r => r.Account + ": " + r.Animal + (r.Tools ? " (tools enabled)" : " (restricted)") +
                        (r.ExpiresUtcTicks == 0 ? " until admin release" : " expires " + new DateTime(r.ExpiresUtcTicks, DateTimeKind.Utc).ToString("u"))));
        if (loadError != null) return "Saved animal state could not load: " + loadError + ". Repair the state file before changing forms.";
        if (args.Length == 1 && args[0].Equals("clearall", StringComparison.OrdinalIgnoreCase))
        {
            FormRecord[] released = store.Records.Values.ToArray();
            // Clears, saves, and on failure restores every released record before rethrowing, so
            // memory and file stay in step.
            store.Records.Clear(); try { store.Save(savePath); } catch { foreach (FormRecord r in released) store.Records[r.Account] = r; throw; }
            revision++; Publish(); Plugin.Instance.Audit("Admin " + Account(sender) + " released all animal forms.");
            return "All forced forms released.";
        }
        if (args.Length < 2 || args.Length > 3) return "Use: animalform/animalplay \"Player Name\" animal [seconds].";
        if (!Rules.Duration(args.Length == 3 ? args[2] : null, out double duration))
            return "Duration must be 0–31536000 seconds. Omitted or 0 means until admin release.";
        // A peer matches by player name ignoring case or by account ID through AccountMatches; the
        // host is checked separately because it has no peer entry.
        List<long> targets = session.GetPeers().Where(p => p.IsReady() &&
            (p.m_playerName.Equals(args[0], StringComparison.OrdinalIgnoreCase) ||
             AccountMatches(Account(p.m_uid), args[0]))).Select(p => p.m_uid).ToList();
        if (Player.m_localPlayer && (Player.m_localPlayer.GetPlayerName().Equals(args[0], StringComparison.OrdinalIgnoreCase) ||
            AccountMatches(Account(Self), args[0]))) targets.Add(Self);
        bool human = args[1].Equals("human", StringComparison.OrdinalIgnoreCase);
        string account;
        // Releasing with "human" may name a stored account key directly, which lets an admin free
        // an account that is not online.
        if (targets.Count == 0 && human && store.Records.ContainsKey(args[0])) account = args[0];
        else if (targets.Count == 1) account = Account(targets[0]);
        else return targets.Count == 0 ? "No connected player matches that name or account ID." : "Multiple players match. Use the full account ID shown by animalform status.";
        if (string.IsNullOrWhiteSpace(account)) return "The target's authenticated account ID is unavailable.";
        AnimalSpec animal = null;
        if (!human)
        {
            if (args[1].Equals("random", StringComparison.OrdinalIgnoreCase))
            {
                AnimalSpec[] choices = Animals.All.Where(a => a.Available()).ToArray();
                if (choices.Length > 0) animal = choices[UnityEngine.Random.Range(0, choices.Length)];
            }
            else animal = Animals.Find(args[1]);
            if (animal == null || !animal.Available()) return "Animal is unsupported or unavailable. Use animalform list.";
            // A non-human form needs the target to have a spawned body; targets is not empty here,
            // because this branch requires exactly one match.
            if (Body(targets[0]) == ZDOID.None) return "The target's player body is not ready. Retry after they spawn.";
        }
        store.Records.TryGetValue(account, out FormRecord old);
        if (human) store.Records.Remove(account);
        else store.Records[account] = new FormRecord { Account = account, Animal = animal.Name, Tools = tools, ExpiresUtcTicks = Rules.Expiry(DateTime.UtcNow.Ticks, duration) };
        // On a failed save the previous record, or its absence, is restored before the exception
        // is passed on as the reply.
        try { store.Save(savePath); }
        catch { if (old == null) store.Records.Remove(account); else store.Records[account] = old; throw; }
        revision++; Publish();
        string result = human ? "Released " + args[0] + "."
            : args[0] + " is now " + animal.Name + (tools ? " with normal tool use" : " with tools disabled") +
              (duration == 0 ? " until admin release." : " for " + duration.ToString(CultureInfo.InvariantCulture) + " seconds.");
        Plugin.Instance.Audit("Admin " + Account(sender) + ": " + result);
        return result;
    }
    /// <summary>
    /// Matches the whole account ignoring case, or the part after a "Steam_" prefix exactly:
    /// account "Steam_123" matches input "123".
    /// </summary>
    private static bool AccountMatches(string account, string input) => account.Equals(input, StringComparison.OrdinalIgnoreCase) ||
        account.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase) && account.Substring(6).Equals(input, StringComparison.Ordinal);

    /// <summary>
    /// Replies to the host go to the saved terminal; peers receive a Reply RPC.
    /// </summary>
    private void Answer(long uid, string message)
    {
        if (uid == Self) { output?.AddString(message); return; }
        session.GetPeer(uid)?.m_rpc.Invoke(Reply, message);
    }
    private void OnReply(ZRpc rpc, string message)
    {
        // Accepted only from the server connection; with no terminal saved, the text goes to the
        // plugin's message output.
        if (!session.IsServer() && session.GetServerPeer()?.m_rpc == rpc)
            if (output) output.AddString(message); else Plugin.Instance.Message(message);
    }

    /// <summary>
    /// Sends a snapshot to every ready peer and to the host itself when it has a local player.
    /// </summary>
    private void Publish()
    {
        nextSnapshot = Time.unscaledTime + 20f;
        foreach (ZNetPeer p in session.GetPeers()) if (p.IsReady()) SendState(p.m_uid);
        if (Player.m_localPlayer) SendState(Self);
    }
    /// <summary>
    /// Packet layout: revision, whether this recipient is admin, entry count, then per entry the
    /// character ID, animal name, tools flag and expiry ticks; only players with a known character
    /// ID are included.
    /// </summary>
    private void SendState(long recipient)
    {
        var visibleForms = new List<KeyValuePair<ZDOID, FormRecord>>();
        foreach (ZNetPeer p in session.GetPeers())
            if (p.IsReady() && p.m_characterID != ZDOID.None && store.Records.TryGetValue(Account(p.m_uid), out FormRecord r))
                visibleForms.Add(new(p.m_characterID, r));
        if (Player.m_localPlayer && session.LocalPlayerCharacterID != ZDOID.None && store.Records.TryGetValue(Account(Self), out FormRecord local)) visibleForms.Add(new(session.LocalPlayerCharacterID, local));
        ZPackage packet = new(); packet.Write(revision); packet.Write(IsAdmin(recipient)); packet.Write(visibleForms.Count);
        foreach (var f in visibleForms) { packet.Write(f.Key); packet.Write(f.Value.Animal); packet.Write(f.Value.Tools); packet.Write(f.Value.ExpiresUtcTicks); }
        // Rewinds the package so the host's local Receive reads it from the start.
        packet.SetPos(0);
        if (recipient == Self) Receive(packet); else session.GetPeer(recipient)?.m_rpc.Invoke(State, packet);
    }
    private void OnState(ZRpc rpc, ZPackage packet) { if (!session.IsServer() && session.GetServerPeer()?.m_rpc == rpc) Receive(packet); }
    /// <summary>
    /// Parses into a new dictionary and swaps it in only after the whole snapshot validates, so a
    /// bad packet leaves the previous view intact.
    /// </summary>
    private void Receive(ZPackage packet)
    {
        try
        {
            if (packet.Size() > 128 * 1024) throw new InvalidDataException("Oversized snapshot.");
            long newRevision = packet.ReadLong(); bool snapshotAdmin = packet.ReadBool(); int count = packet.ReadInt();
            // Older revisions are ignored, but an equal one is accepted so periodic resends
            // refresh the admin flag and body mapping.
            if (newRevision < receivedRevision) return;
            if (count < 0 || count > 1024) throw new InvalidDataException("Invalid snapshot count.");
            var next = new Dictionary<ZDOID, FormRecord>();
            for (int i = 0; i < count; i++)
            {
                ZDOID id = packet.ReadZDOID(); string animal = packet.ReadString(); bool tools = packet.ReadBool(); long expires = packet.ReadLong();
                // Rejects the entire snapshot for an empty ID, unknown animal, negative expiry or
                // duplicate character ID.
                if (id == ZDOID.None || Animals.Find(animal) == null || expires < 0 || !next.TryAdd(id, new FormRecord { Animal = animal, Tools = tools, ExpiresUtcTicks = expires })) throw new InvalidDataException("Invalid form state.");
            }
            if (packet.GetPos() != packet.Size()) throw new InvalidDataException("Trailing snapshot data.");
            visible = next; receivedRevision = newRevision; admin = snapshotAdmin; ready = true;
            // Reapplies forms to every loaded player with a record so components match the new
            // snapshot.
            if (Plugin.Instance != null) foreach (Character c in Character.GetAllCharacters()) if (c is Player pl && Get(c) != null) Prepare(pl);
        }
        catch (Exception e) { Plugin.Instance?.Error("Animal snapshot rejected", e); }
    }

    /// <summary>
    /// Bird forms end any ground form and attach ForcedBird; other forms end ForcedBird first and
    /// attach AnimalForm only if that end call returns true.
    /// </summary>
    internal void Prepare(Player player)
    {
        FormRecord r = Get(player);
        if (r == null) return;
        Plugin.Instance.Birds.Yield(player);
        if (Animals.Find(r.Animal)?.Bird == true)
        {
            player.GetComponent<AnimalForm>()?.End(false);
            ForcedBird.For(player);
            return;
        }

        ForcedBird bird = player.GetComponent<ForcedBird>();
        if (bird && !bird.End(false, true)) return;

        AnimalForm.For(player);
    }
    /// <summary>
    /// Iterates backwards so RemoveAt does not skip the entry that shifts into the removed slot.
    /// </summary>
    internal void HideMap(List<ZNet.PlayerInfo> players) { for (int i = players.Count - 1; i >= 0; i--) if (visible.ContainsKey(players[i].m_characterID)) players.RemoveAt(i); }
    internal void RequestSound()
    {
        if (!session || !Player.m_localPlayer || !Locked(Player.m_localPlayer)) { Plugin.Instance.Message("You are not in an animal form."); return; }
        if (session.IsServer()) SoundFor(Self);
        else session.GetServerPeer()?.m_rpc.Invoke(Sound);
    }

    private void OnSound(ZRpc rpc) { if (!session.IsServer()) return; ZNetPeer p = Peer(rpc); if (p != null) SoundFor(p.m_uid); }
    /// <summary>
    /// Server-only: ignores accounts without a stored form and calls within 3 seconds of the last
    /// accepted sound for that uid, then tells every ready peer which body should play it.
    /// </summary>
    private void SoundFor(long uid)
    {
        if (!PeerLocked(uid) || soundTimes.TryGetValue(uid, out float previous) && Time.unscaledTime - previous < 3f) return;
        soundTimes[uid] = Time.unscaledTime;
        ZDOID id = Body(uid);
        foreach (ZNetPeer p in session.GetPeers()) if (p.IsReady()) p.m_rpc.Invoke(PlaySound, id);
        if (Player.m_localPlayer) AnimalSound.Play(id);
    }
    private void OnPlaySound(ZRpc rpc, ZDOID id) { if (!session.IsServer() && session.GetServerPeer()?.m_rpc == rpc) AnimalSound.Play(id); }
}

/// <summary>
/// Pairs a command name with a prefab name; Bird selects flying-bird handling instead of a ground
/// visual.
/// </summary>
internal sealed class AnimalSpec
{
    internal readonly string Name, Prefab;
    internal readonly bool Bird;
    internal AnimalSpec(string name, string prefab, bool bird = false)
    { Name = name; Prefab = prefab; Bird = bird; }
    internal GameObject GetPrefab() => ZNetScene.instance ? ZNetScene.instance.GetPrefab(Prefab) : null;
    /// <summary>
    /// Uses the prefab's "Visual" child only when it holds no Character, BaseAI or ZNetView
    /// anywhere below it, inactive children included.
    /// </summary>
    internal GameObject GetGroundVisual()
    {
        GameObject prefab = GetPrefab();
        Transform visual = prefab ? prefab.transform.Find("Visual") : null;
        if (!visual || visual.GetComponentInChildren<Character>(true) || visual.GetComponentInChildren<BaseAI>(true) ||
            visual.GetComponentInChildren<ZNetView>(true)) return null;
        return visual.gameObject;
    }
    /// <summary>
    /// Birds need a RandomFlyingBird with a flying model and either a single or a landed model;
    /// ground animals need a Character plus a visual with both an Animator and a Renderer.
    /// </summary>
    internal bool Available()
    {
        GameObject prefab = GetPrefab();
        if (!prefab) return false;
        if (Bird)
        {
            RandomFlyingBird bird = prefab.GetComponent<RandomFlyingBird>();
            return bird && bird.m_flyingModel && (bird.m_singleModel || bird.m_landedModel);
        }
        GameObject visual = GetGroundVisual();
        return prefab.GetComponent<Character>() && visual && visual.GetComponentInChildren<Animator>(true) &&
            visual.GetComponentInChildren<Renderer>(true);
    }
}

internal static class Animals
{
    internal static readonly AnimalSpec[] All =
    {
        new("boar", "Boar"), new("deer", "Deer"), new("neck", "Neck"), new("wolf", "Wolf"), new("lox", "Lox"),
        new("hen", "Hen"), new("chicken", "Chicken"), new("hare", "Hare"), new("asksvin", "Asksvin"),
        new("crow", "Crow", true), new("seagull", "Seagal", true)
    };

    /// <summary>
    /// Matching ignores case and the aliases bird and rabbit map to crow and hare; an unknown or
    /// null name returns null.
    /// </summary>
    internal static AnimalSpec Find(string name)
    {
        if (string.Equals(name, "bird", StringComparison.OrdinalIgnoreCase)) name = "crow";
        if (string.Equals(name, "rabbit", StringComparison.OrdinalIgnoreCase)) name = "hare";
        return All.FirstOrDefault(a => string.Equals(name, a.Name, StringComparison.OrdinalIgnoreCase));
    }
}

internal static class AnimalSound
{
    /// <summary>
    /// Resolves the body to a player, its current form, and that animal's prefab; nothing plays
    /// when the player is missing or dead.
    /// </summary>
    internal static void Play(ZDOID id)
    {
        GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        Player player = instance ? instance.GetComponent<Player>() : null;
        FormRecord form = player ? Plugin.Instance.Network.Get(player) : null;
        AnimalSpec animal = form == null ? null : Animals.Find(form.Animal);
        GameObject prefab = animal?.GetPrefab();
        BaseAI ai = prefab ? prefab.GetComponent<BaseAI>() : null;
        if (!player || player.IsDead()) return;
        // A prefab with BaseAI plays its idle sound; otherwise a flying bird plays its random
        // noise at the player's position.
        if (ai) { ai.m_idleSound.Create(player.transform.position, Quaternion.identity); return; }
        RandomFlyingBird bird = prefab ? prefab.GetComponent<RandomFlyingBird>() : null;
        if (bird) bird.m_randomNoise.Create(player.transform.position, Quaternion.identity);
    }
}
