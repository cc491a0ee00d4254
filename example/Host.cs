// The start: a short host that does the game server's part on the stand-ins in stubs/, loads the plug-ins as BepInEx
// does, runs frames and takes one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PrireBex.Example
{
    /// <summary>
    /// Builds the world and loads the plug-ins in the constructor. Run then turns each text command
    /// into game calls and runs one frame. Every RPC that the plug-ins send comes back to Deliver
    /// as a printed line.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Keyed by the name given in the player command. An entry can point at a destroyed Player,
        /// which Name skips by testing the value for truth.
        /// </summary>
        private readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
        /// <summary>
        /// Counts created players: the nth gets peer 1000+n and player id 7000000+n, so the first,
        /// say alice, is peer 1001 with id 7000001.
        /// </summary>
        private long joined;
        public Host(string bepInExRoot)
        {
            // PluginInfos must be emptied, or the GUID check in Chainloader.Load would skip every
            // plug-in when a second Host is built in the same process.
            GameObject.Clear(); Chainloader.PluginInfos.Clear();
            // Must be set before Load, because each plug-in's constructor builds its config path
            // from this root.
            Paths.BepInExRootPath = bepInExRoot;
            // Set before any plug-in loads, so every InvokeRPC from plug-in code reaches Deliver.
            ZNetView.Routed = Deliver;
            // Their Awake fills the static instance fields that Prefab and Item use from the next
            // line on.
            var server = new GameObject("_NetworkManager"); server.AddComponent<ZNet>(); server.AddComponent<ZNetScene>(); server.AddComponent<ObjectDB>();
            // Item returns the existing entry for a name it already has, so names repeated among
            // the offers are registered once.
            foreach (string item in new[] { "Coal", "CopperOre", "Copper", "TinOre", "Tin" }.Concat(Rules.DefaultOffers().Select(o => o.Item))) Item(item, 50);
            Item("Coins", 999);
            Smelter("smelter", ("CopperOre", "Copper"), ("TinOre", "Tin"));
            foreach (string piece in new[] { "treasure_pile", "piece_chest_wood", "ashwood_halfwall_1x2", "guard_stone", "piece_enchantingtable" }) Prefab(piece).AddComponent<Piece>().gameObject.AddComponent<WearNTear>();
            ZNetScene.instance.GetPrefab("piece_chest_wood").AddComponent<Container>();
            ZNetScene.instance.GetPrefab("guard_stone").AddComponent<PrivateArea>();
            Prefab("DvergerMageSupport").AddComponent<Character>().gameObject.AddComponent<MonsterAI>();
            Chainloader.Load(typeof(Service.DataStorage).Assembly.Location, Path.Combine(AppContext.BaseDirectory, "PrireBex.dll"));
            GameObject.Frame();
        }
        /// <summary>
        /// The template is deactivated so that FindObjectsByType with FindObjectsInactive.Exclude,
        /// as used by Nearest, Show and the belt search, finds only spawned copies. Listing it in
        /// m_prefabs is what lets GetPrefab and Spawn find it.
        /// </summary>
        private static GameObject Prefab(string name) { var g = new GameObject(name); g.SetActive(false); g.AddComponent<ZNetView>(); ZNetScene.instance.m_prefabs.Add(g); return g; }
        private static ItemDrop Item(string name, int maxStack)
        {
            // The first registration of a name wins, so a later call with another maxStack changes
            // nothing.
            GameObject g = ObjectDB.instance.GetItemPrefab(name); if (g) return g.GetComponent<ItemDrop>();
            g = Prefab(name); ObjectDB.instance.m_items.Add(g);
            // m_dropPrefab points back at the template, which DropItem instantiates and Inventory
            // uses to tell items apart.
            ItemDrop d = g.AddComponent<ItemDrop>(); d.m_itemData.m_dropPrefab = g; d.m_itemData.m_shared.m_name = name; d.m_itemData.m_shared.m_maxStackSize = maxStack;
            return d;
        }
        private static void Smelter(string name, params (string from, string to)[] conversions) =>
            Prefab(name).AddComponent<Smelter>().m_conversion.AddRange(conversions.Select(c => new Smelter.ItemConversion { m_from = Item(c.from, 50), m_to = Item(c.to, 50) }));
        /// <summary>
        /// The owner of the object's ZDO is the peer id that the RPC calls below take as the
        /// requesting uid.
        /// </summary>
        private static long Peer(Component c) => c.GetComponent<ZNetView>().GetZDO().GetOwner();
        /// <summary>
        /// When no live player matches, FirstOrDefault yields a pair with a null Key, so the peer
        /// number is printed instead.
        /// </summary>
        private string Name(long peer) => players.FirstOrDefault(p => p.Value && Peer(p.Value) == peer).Key ?? "peer " + peer;
        /// <summary>
        /// Say carries the UserInfo in args[1] and the text in args[2], and Message its text in
        /// args[1]. Anything else prints every argument, for example "rpc to
        /// alice|OpenRespons|True" from a chest request.
        /// </summary>
        private void Deliver(long target, string method, object[] args) => Console.WriteLine(method == "Say" ? "chat to " + Name(target) + "|" + ((UserInfo)args[1]).Name + ": " + args[2]
            : method == "Message" ? "message to " + Name(target) + "|" + args[1] : "rpc to " + Name(target) + "|" + method + "|" + string.Join(",", args));
        /// <summary>
        /// Only active objects are ranked, by straight-line distance; with none the result is null.
        /// </summary>
        private static T Nearest<T>(Component p) where T : Component => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();
        private static GameObject Spawn(string prefab, Vector3 at, long owner)
        {
            // An unknown prefab name throws rather than spawning nothing.
            GameObject g = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("no prefab " + prefab), at, Quaternion.identity);
            g.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
            return g;
        }
        /// <summary>
        /// Item registers unknown names on the fly with a max stack of 50.
        /// </summary>
        private static ItemDrop Drop(string prefab, int count, Vector3 at) => ItemDrop.DropItem(Item(prefab, 50).m_itemData, count, at, Quaternion.identity);

        /// <summary>Runs one command line, then one frame.</summary>
        public void Run(string line)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # return before the frame at the end, so they
            // run no frame.
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            Vector3 At(int i) => new Vector3(float.Parse(a[i], CultureInfo.InvariantCulture), float.Parse(a[i + 1], CultureInfo.InvariantCulture), float.Parse(a[i + 2], CultureInfo.InvariantCulture));
            // The player name sits after the other arguments: "build prefab x y z name" puts it at
            // 5, "drop prefab count x y z name" at 6, and every other command at 1. p stays null
            // for an unknown name.
            Player p = a.Length > 1 && players.TryGetValue(a[a[0] == "build" ? 5 : a[0] == "drop" ? 6 : 1], out Player found) ? found : null;
            switch (a[0])
            {
                case "world": ZNet.instance.m_worldUID = long.Parse(a[1]); break;
                case "player":
                    // A known name only moves that player, so its peer and id stay fixed.
                    if (!p)
                    {
                        var g = new GameObject(a[1]); g.AddComponent<ZNetView>(); g.AddComponent<Talker>(); p = players[a[1]] = g.AddComponent<Player>();
                        // joined is a long, so the playerID value is stored as a long, which is
                        // what GetPlayerID's GetLong reads; an int would read back as 0.
                        joined++; g.GetComponent<ZNetView>().GetZDO().SetOwner(1000 + joined); g.GetComponent<ZNetView>().GetZDO().Set("playerID", 7000000 + joined);
                    }
                    p.transform.position = At(2); break;
                // The creator id set here is what PrivateArea.CheckAccess compares with the player
                // id for a ward's builder.
                case "build": Spawn(a[1], At(2), Peer(p)).GetComponent<Piece>().SetCreator(p.GetPlayerID()); break;
                case "drop": Drop(a[1], int.Parse(a[2]), At(3)).GetComponent<ZNetView>().GetZDO().SetOwner(Peer(p)); break;
                case "convey":
                    // The cargo stays owned by the server peer (1), because Drop does not reassign
                    // it here.
                    ItemDrop cargo = Drop(a[1], int.Parse(a[2]), At(3)); ZDO z = cargo.GetComponent<ZNetView>().GetZDO();
                    Piece belt = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(b => Utils.GetPrefabName(b.gameObject) == "ashwood_halfwall_1x2" && Vector3.Distance(b.transform.position, cargo.transform.position) <= 3)
                        .OrderBy(b => Vector3.Distance(b.transform.position, cargo.transform.position)).FirstOrDefault();
                    // movedAt is stored as a long, since ToUnixTimeSeconds returns one, while the
                    // other two keys are ints.
                    z.Set("enigma•conveyor•movedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds()); z.Set("enigma•conveyor•carried", 1); z.Set("enigma•conveyor21•moving", 0);
                    // lastBelt holds the id of the nearest half-wall within 3 m of the cargo, or
                    // an empty string when none is that close.
                    z.Set("enigma•conveyor•lastBelt", belt ? belt.GetComponent<ZNetView>().GetZDO().m_uid.ToString() : ""); break;
                case "smelter": Smelter("smelter_" + a[1] + "_" + a[2], (a[1], a[2])); break;
                case "store": Service.DataStorage.SetValue(a[1], a[2]); break;
                case "say": p.GetComponent<Talker>().RPC_Say(Peer(p), (int)Talker.Type.Normal, new UserInfo { Name = a[1], UserId = "user" + p.GetPlayerID() }, string.Join(" ", a.Skip(2))); break;
                case "pickup":
                    // RequestOwn moves ownership only while the server owns the drop. A drop that
                    // alice (1001) made with drop stays hers, so bob (1002) gets "refused".
                    ItemDrop d = Nearest<ItemDrop>(p); d.RPC_RequestOwn(Peer(p));
                    bool taken = Peer(d) == Peer(p) && p.GetInventory().AddItem(d.m_itemData.Clone());
                    if (taken) ZNetScene.instance.Destroy(d.gameObject);
                    Console.WriteLine("pickup " + (taken ? "done" : "refused") + "|" + a[1] + "|" + Utils.GetPrefabName(d.gameObject) + " x" + d.m_itemData.m_stack); break;
                case "open": Nearest<Container>(p).RPC_RequestOpen(Peer(p), p.GetPlayerID()); break;
                // Clears the in-use flag directly, with no access check and no RPC.
                case "close": Nearest<Container>(p).SetInUse(false); break;
                case "takeall": Nearest<Container>(p).RPC_RequestTakeAll(Peer(p), p.GetPlayerID()); break;
                case "stack": Nearest<Container>(p).RPC_RequestStack(Peer(p), p.GetPlayerID()); break;
                // 1000 damage is well above WearNTear's starting health of 100.
                case "hit": WearNTear w = Nearest<WearNTear>(p); w.RPC_Damage(Peer(p), new HitData { m_damage = 1000 }); Console.WriteLine("hit|" + Utils.GetPrefabName(w.gameObject) + "|" + (w ? "intact" : "destroyed")); break;
                // While this runs, Run holds the lock on host, so the background frame loop in
                // Main waits and only these frames, about every 20 ms, run.
                case "wait": for (float end = Time.realtimeSinceStartup + float.Parse(a[1], CultureInfo.InvariantCulture); Time.realtimeSinceStartup < end; Thread.Sleep(20)) GameObject.Frame(); break;
                case "show": Show(); break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
            // Every command that reaches the switch, including an unknown one, is followed by one
            // frame.
            GameObject.Frame();
        }
        /// <summary>
        /// Printed in this order, each only when it has a value.
        /// </summary>
        private static readonly string[] Shown = { "pritelio•sort1753•name", "overrideHoverName", "pritelio•services1753•locked", "pritelio•services1753•token", "enigma•transaction•state", "pritelio•mystic1753•buyer", "pritelio•mystic1753•reserveUntil", "pritelio•mystic1753•actor", "pritelio•mystic1753•paid", "tamed", "creator", "playerID" };
        /// <summary>Each object: prefab, position, owner, stack or chest contents, label, lock, reservation and trader flags.</summary>
        private static void Show()
        {
            foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                ZDO z = v.GetZDO();
                // Tries the key as an int, then as a long, then as a string. A key stored as 0,
                // such as tamed after SetTamed(false), gives "" and is left out.
                string Value(string k) => z.GetInt(k) != 0 ? z.GetInt(k).ToString() : z.GetLong(k) != 0 ? z.GetLong(k).ToString() : z.GetString(k);
                var parts = new List<string> { "show", Utils.GetPrefabName(v.gameObject), "id=" + z.m_uid, v.transform.position.ToString(), "owner=" + z.GetOwner() };
                if (v.GetComponent<ItemDrop>()) parts.Add("stack=" + v.GetComponent<ItemDrop>().m_itemData.m_stack);
                if (v.GetComponent<Container>()) parts.Add("items=" + string.Join(",", v.GetComponent<Container>().GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
                if (v.GetComponent<Character>()) parts.Add("name=" + v.GetComponent<Character>().m_name);
                parts.AddRange(Shown.Where(k => Value(k) != "").Select(k => k + "=" + Value(k)));
                Console.WriteLine(string.Join("|", parts));
            }
        }
        public static void Main()
        {
            var host = new Host(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            // Keeps frames running between input lines; the lock on host stops a frame from
            // overlapping a command.
            new Thread(() => { while (true) { lock (host) GameObject.Frame(); Thread.Sleep(20); } }) { IsBackground = true }.Start();
            // Runs until the input ends; each line runs under the same lock.
            for (string line; (line = Console.ReadLine()) != null;) lock (host) host.Run(line);
        }
    }
}
