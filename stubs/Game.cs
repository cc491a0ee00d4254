// Stand-in for the game server's own classes that the plug-in uses: the network objects (ZNet, ZNetScene, ZNetView, ZDO),
// the item database, items and inventories, chests, built pieces, wards, characters and chat.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_sessionID = 1, m_worldUID;
    private void Awake() => instance = this;
    /// <summary>
    /// Always true here, unlike Valheim, where it is true only on the server.
    /// </summary>
    public bool IsServer() => true;
    public long GetWorldUID() => m_worldUID;
    /// <summary>The server's own peer id.</summary>
    public static long GetUID() => instance ? instance.m_sessionID : 0;
}
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
    /// <summary>
    /// Only destroys the GameObject, unlike Valheim, which also removes the object's ZDO from the
    /// network when this peer owns it.
    /// </summary>
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}
public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
}
public readonly record struct ZDOID(long UserID, uint ID) { public override string ToString() => UserID + ":" + ID; }
public static class ZDOVars { public static readonly string s_items = "items", s_itemData = "itemData", s_overrideHoverName = "overrideHoverName"; }
/// <summary>The network data of one object: typed values under string keys and the peer that owns it.</summary>
public sealed class ZDO
{
    private static uint s_next;
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<string, object> m_data = new Dictionary<string, object>();
    public ZDO(long owner) { m_uid = new ZDOID(ZNet.GetUID(), ++s_next); m_owner = owner; }
    private T Get<T>(string name, T defaultValue) => m_data.TryGetValue(name, out object v) && v is T t ? t : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name, defaultValue);
    /// <summary>Stores the value under its own type, so an int read of a long key gives the default.</summary>
    public void Set(string name, object value) => m_data[name] = value;
    public long GetOwner() => m_owner;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOwner(long uid) { if (m_owner != uid) SetOwnerInternal(uid); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetOwnerInternal(long uid) => m_owner = uid;
}
public sealed class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer; private readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data); stream.Position = 0; }
    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
}
public sealed class ZNetView : MonoBehaviour
{
    /// <summary>Where the host receives the RPCs sent to a peer.</summary>
    public static Action<long, string, object[]> Routed;
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO(ZNet.GetUID());
    public bool IsValid() => this && m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.GetUID();
    public void ClaimOwnership() { if (!IsOwner()) m_zdo.SetOwner(ZNet.GetUID()); }
    /// <summary>
    /// Nothing goes over the network here: target, method and arguments go straight to Routed,
    /// unlike Valheim, which routes the call to the target peer.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters) => Routed?.Invoke(target, method, parameters);
}
/// <summary>Width × height slots; each slot holds one item stacked up to its max stack.</summary>
public sealed class Inventory
{
    private readonly string m_name; private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(string name, object background, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    private IEnumerable<ItemDrop.ItemData> Same(ItemDrop.ItemData item) => m_inventory.Where(i => i.m_dropPrefab == item.m_dropPrefab);
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) =>
        Same(item).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack)) + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize >= (stack < 0 ? item.m_stack : stack);
    /// <summary>Tops up stacks of the same item, then fills empty slots; false when some of it found no room.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in Same(item)) { int n = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack); if (n > 0) { i.m_stack += n; left -= n; } }
        while (left > 0 && m_inventory.Count < m_width * m_height) { ItemDrop.ItemData c = item.Clone(); c.m_stack = Math.Min(left, item.m_shared.m_maxStackSize); left -= c.m_stack; m_inventory.Add(c); }
        return left == 0;
    }
    public void Save(ZPackage pkg) { pkg.Write(m_inventory.Count); foreach (ItemDrop.ItemData i in m_inventory) { pkg.Write(i.m_dropPrefab.name); i.Write(pkg); } }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) { ItemDrop.ItemData i = ObjectDB.instance.GetItemPrefab(pkg.ReadString()).GetComponent<ItemDrop>().m_itemData.Clone(); i.Read(pkg); m_inventory.Add(i); }
    }
}
public sealed class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public enum ItemType { None, Material, Misc }
        public sealed class SharedData { public string m_name; public ItemType m_itemType = ItemType.Material; public int m_maxStackSize = 50; }
        public int m_stack = 1; public bool m_equipped; public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new Dictionary<string, string>(m_customData); return c; }
        internal void Write(ZPackage p) { p.Write(m_stack); p.Write(m_equipped); p.Write(m_customData.Count); foreach (var kv in m_customData) { p.Write(kv.Key); p.Write(kv.Value); } }
        internal void Read(ZPackage p) { m_stack = p.ReadInt(); m_equipped = p.ReadBool(); m_customData = new Dictionary<string, string>(); for (int n = p.ReadInt(); n > 0; n--) m_customData[p.ReadString()] = p.ReadString(); }
    }
    /// <summary>Seconds a drop lies before TimedDestruction removes it.</summary>
    public static float s_lifetime = 3600f;
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview; private float m_spawnTime; private bool m_haveAutoStacked;
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>(); m_itemData = m_itemData.Clone(); m_spawnTime = Time.realtimeSinceStartup;
        if (m_nview.GetZDO().GetByteArray(ZDOVars.s_itemData) == null) Save(); else Load();
    }
    private void Update() { if (!m_haveAutoStacked) { m_haveAutoStacked = true; AutoStackItems(); } TimedDestruction(); }
    public static void LoadFromZDO(ItemData itemData, ZDO zdo) { byte[] data = zdo.GetByteArray(ZDOVars.s_itemData); if (data != null) itemData.Read(new ZPackage(data)); }
    private void Load() => LoadFromZDO(m_itemData, m_nview.GetZDO());
    private void Save() { var p = new ZPackage(); m_itemData.Write(p); m_nview.GetZDO().Set(ZDOVars.s_itemData, p.GetArray()); }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop d = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        d.m_itemData = item.Clone(); d.m_itemData.m_stack = amount; d.Save(); return d;
    }
    /// <summary>Hands the drop to the requesting peer, which then picks it up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_RequestOwn(long uid) { if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid); }
    /// <summary>Merges drops of the same item within 4 m into this one, up to its max stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        foreach (ItemDrop other in FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(o => o != this && o.m_itemData.m_dropPrefab == m_itemData.m_dropPrefab && Vector3.Distance(o.transform.position, transform.position) < 4))
        {
            int n = Math.Min(m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack, other.m_itemData.m_stack); if (n <= 0) break;
            m_itemData.m_stack += n; other.m_itemData.m_stack -= n;
            if (other.m_itemData.m_stack == 0) ZNetScene.instance.Destroy(other.gameObject); else other.Save();
        }
        Save();
    }
    /// <summary>
    /// Only the age since Awake counts here, unlike Valheim, which also spares a drop that lies
    /// near a player or inside a base.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void TimedDestruction() { if (m_nview.IsValid() && Time.realtimeSinceStartup - m_spawnTime > s_lifetime) ZNetScene.instance.Destroy(gameObject); }
}
public sealed class Container : MonoBehaviour
{
    public string m_name = "Chest"; public int m_width = 5, m_height = 2; public ZNetView m_rootObjectOverride;
    private ZNetView m_nview; private Inventory m_inventory;
    private void Awake() { m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>(); m_inventory = new Inventory(m_name, null, m_width, m_height); Load(); }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview.GetZDO().GetInt("InUse") == 1;
    public void SetInUse(bool inUse) => m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
    public string GetHoverName() { string name = m_nview.GetZDO().GetString(ZDOVars.s_overrideHoverName); return name != "" ? name : m_name; }
    private bool CheckAccess(long playerID) => PrivateArea.CheckAccess(transform.position, playerID);
    private void Load() { byte[] items = m_nview.GetZDO().GetByteArray(ZDOVars.s_items); if (items != null) m_inventory.Load(new ZPackage(items)); }
    private void Save() { var p = new ZPackage(); m_inventory.Save(p); m_nview.GetZDO().Set(ZDOVars.s_items, p.GetArray()); }
    /// <summary>Moves every item that fits whole from one inventory to the other.</summary>
    private static void Move(Inventory from, Inventory to) { foreach (ItemDrop.ItemData i in from.GetAllItems().ToList()) if (to.CanAddItem(i) && to.AddItem(i.Clone())) from.GetAllItems().Remove(i); }
    private Humanoid Requester(long uid, long playerID, string response)
    {
        Player p = Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerID() == playerID);
        bool ok = p && !IsInUse() && CheckAccess(playerID);
        m_nview.InvokeRPC(uid, response, ok);
        if (ok) Load();
        return ok ? p : null;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_RequestOpen(long uid, long playerID) { if (Requester(uid, playerID, "OpenRespons")) { SetInUse(true); m_nview.GetZDO().SetOwner(uid); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_RequestTakeAll(long uid, long playerID) { Humanoid p = Requester(uid, playerID, "TakeAllRespons"); if (p) { Move(m_inventory, p.GetInventory()); Save(); } }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_RequestStack(long uid, long playerID) { Humanoid p = Requester(uid, playerID, "RPC_StackResponse"); if (p) { Move(p.GetInventory(), m_inventory); Save(); } }
}
public sealed class Piece : MonoBehaviour
{
    public long GetCreator() => GetComponent<ZNetView>().GetZDO().GetLong("creator");
    public void SetCreator(long uid) => GetComponent<ZNetView>().GetZDO().Set("creator", uid);
}
public sealed class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    private ZDO Zdo => GetComponent<ZNetView>().GetZDO();
    private bool IsEnabled() => Zdo.GetInt("enabled", 1) == 1;
    private bool IsInside(Vector3 point, float radius) => Vector3.Distance(new Vector3(point.x, 0, point.z), new Vector3(transform.position.x, 0, transform.position.z)) < m_radius + radius;
    private bool IsPermitted(long playerID) => Enumerable.Range(0, Zdo.GetInt("permitted")).Any(i => Zdo.GetLong("pu_id" + i) == playerID);
    /// <summary>A point is open to a player unless an enabled ward covers it that the player neither built nor is permitted on.</summary>
    public static bool CheckAccess(Vector3 point, long playerID) => FindObjectsByType<PrivateArea>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
        .All(w => !w.IsEnabled() || !w.IsInside(point, 0) || w.IsPermitted(playerID) || w.GetComponent<Piece>().GetCreator() == playerID);
}
public sealed class HitData { public float m_damage; }
public sealed class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    /// <summary>
    /// Subtracts the raw damage with no resistances, unlike Valheim, whose WearNTear applies the
    /// piece's damage modifiers first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_Damage(long sender, HitData hit) { m_health -= hit.m_damage; if (m_health <= 0) ZNetScene.instance.Destroy(gameObject); }
}
public class Character : MonoBehaviour
{
    public string m_name; public float m_health = 100f;
    public bool IsDead() => m_health <= 0;
    public void SetTamed(bool tamed) => GetComponent<ZNetView>().GetZDO().Set("tamed", tamed ? 1 : 0);
}
public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}
public sealed class Player : Humanoid
{
    private static readonly List<Player> s_players = new List<Player>();
    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => GetComponent<ZNetView>().GetZDO().GetLong("playerID");
}
public sealed class MonsterAI : MonoBehaviour { public float m_randomMoveRange = 20f, m_maxChaseDistance = 50f; }
public sealed class Smelter : MonoBehaviour
{
    public sealed class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}
public sealed class UserInfo { public string Name, UserId; }
public static class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }
public sealed class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
    /// <summary>Shows the line in the chat of everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_Say(long sender, int ctype, UserInfo user, string text) => Console.WriteLine("chat|" + (Type)ctype + "|" + user.Name + ": " + text);
}
public static class Utils
{
    public static string GetPrefabName(GameObject go) { int cut = go.name.IndexOf('('); return cut >= 0 ? go.name.Substring(0, cut) : go.name; }
}
