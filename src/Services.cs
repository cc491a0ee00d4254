/*
 * Runs only on the hosting server. Every half second it scans cached scene objects and moves
 * recently conveyed coal and metal drops into chests labelled for them, and it summons a marked
 * Dvergr trader beside an enchanting table by consuming four coin piles that the player built.
 * Chat commands, routed in by the Speech patch, let players label chests, read prices, run a
 * read-only payment check and buy a runestone with an exact dropped coin stack. Each transfer is a
 * Work object that supplies Prepare, Deliver, Debit, Complete and Hold stages to Protocol.Run;
 * Prepare journals the transfer to disk and locks every object involved with one shared token. The
 * Harmony patches refuse ownership changes, pickup, stacking, expiry, chest access and damage on
 * locked or reserved objects, and a journal left on disk pauses the services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace PrireBex
{
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    [BepInDependency("expand_world_prefabs", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Services : BaseUnityPlugin
    {
        internal const string PluginId = "local.pritelio.conveyormystic1753";
        internal const string PluginName = "PRITELIO Conveyor and Mystic Services";
        internal const string PluginVersion = "0.1.2";
        internal static Services Self;
        /// <summary>
        /// Private game methods are looked up once by reflection, and Awake refuses to start if any
        /// of these seven is missing.
        /// </summary>
        private static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly MethodInfo WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside");
        private static readonly MethodInfo WardPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
        private static readonly MethodInfo ChestAccess = AccessTools.Method(typeof(Container), "CheckAccess");
        private static readonly MethodInfo LoadContainer = AccessTools.Method(typeof(Container), "Load");
        private static readonly MethodInfo LoadDrop = AccessTools.Method(typeof(ItemDrop), "Load");
        private static readonly MethodInfo SaveDrop = AccessTools.Method(typeof(ItemDrop), "Save");
        /// <summary>
        /// Set in Awake only when expand_world_prefabs is loaded; it resolves that plugin's
        /// DataStorage.GetValue(key, default) so that reservations kept by other code can be read.
        /// </summary>
        private static MethodInfo StoredValue;
        /// <summary>
        /// An object counts as busy if any of these integer keys on its ZDO is non-zero; Free and
        /// FreeForBuyer test them all, and BlockReason reports the first one that is set.
        /// </summary>
        private static readonly string[] Protected =
        {
            "enigma•transaction•state", "enigma•transaction•payout", "enigma•itemOperation•accepted",
            "enigma•itemOperation•uncertain", "enigma•itemOperation•restoredHold68", "enigma•cart•pickupReserved",
            "enigma•feedNext•intent", "enigma•load340•pending", "enigma•conveyor21•ammoPending",
            "enigma•conveyor21•ammoUncertain", "enigma•conveyor21•ammoWaiting", "enigma•fishSale•pending",
            "enigma•smith•paymentPhase", "enigma•tribute•paymentPending", "bp4•schema", "bp143•schema",
            "blockDepositAttempt", "notDepositable", "floorTradeProcessing"
        };
        private Harmony harmony;
        /// <summary>
        /// scanAt limits Tick to one pass per half second, or longer after failures; cacheAt is
        /// when the cached object arrays go stale.
        /// </summary>
        private float scanAt, cacheAt;
        /// <summary>
        /// Round-robin position into drops, so each pass resumes where the last one stopped instead
        /// of rescanning the same first 64.
        /// </summary>
        private int cursor;
        private long world;
        /// <summary>
        /// Set when a journal is found or a transfer is held; while it is true, Tick does no
        /// sorting or summoning and chat refuses everything except help, magiccheck and
        /// magicprices.
        /// </summary>
        private bool heldStop;
        /// <summary>
        /// Conveyor commits are counted here and logged as one summary at most every 30 seconds.
        /// </summary>
        private int conveyorCommits;
        private float lastSummary;
        private ConfigEntry<bool> sorting, mystic;
        private ConfigEntry<float> radius;
        private ConfigEntry<int> budget;
        /// <summary>
        /// Journals are kept per world UID, so a held transfer in one world never pauses another.
        /// </summary>
        private string JournalDir => Path.Combine(Paths.BepInExRootPath, "BetaReports", "ConveyorMystic1753", world.ToString(), "held_transactions");
        /// <summary>
        /// Scene snapshots rebuilt by Refresh; between refreshes entries may be destroyed objects,
        /// which is why every use tests them with Unity's bool conversion.
        /// </summary>
        private ItemDrop[] drops = Array.Empty<ItemDrop>();
        private Container[] containers = Array.Empty<Container>();
        private Piece[] pieces = Array.Empty<Piece>();
        private PrivateArea[] wards = Array.Empty<PrivateArea>();
        private Character[] chars = Array.Empty<Character>();
        /// <summary>
        /// Seeded from Rules.KnownMetals and extended by DiscoverMetals; it is never cleared, so
        /// metals found in one world remain for the next.
        /// </summary>
        private readonly HashSet<string> metals = new HashSet<string>(Rules.KnownMetals, StringComparer.Ordinal);
        /// <summary>
        /// Maps a ZDO id to the realtime at which this helper last claimed its ownership; Own uses
        /// it to wait before acting.
        /// </summary>
        private readonly Dictionary<ZDOID, float> claimed = new Dictionary<ZDOID, float>();
        private readonly Dictionary<long, float> chatAt = new Dictionary<long, float>();
        private Offer[] offers;
        /// <summary>
        /// LockView sets this to 1 while a transaction holds an object; the patches at the end
        /// refuse ownership changes, opening, pickup and damage while it is set.
        /// </summary>
        private const string Lock = "pritelio•services1753•locked";
        /// <summary>
        /// Set to 1 on the ZDO of a summoned trader; Refresh, AutoSummon, MysticNear and MagicCheck
        /// find traders by it.
        /// </summary>
        private const string Marker = "pritelio•mystic1753•actor";

        private void Awake()
        {
            Self = this;
            try
            {
                // Resolves the other plugin's storage reader by reflection; if that plugin is
                // absent, purchases and summons cannot pass the reservation checks.
                if (Chainloader.PluginInfos.TryGetValue("expand_world_prefabs", out PluginInfo info))
                    StoredValue = AccessTools.Method(info.Instance.GetType().Assembly.GetType("Service.DataStorage"), "GetValue", new[] { typeof(string), typeof(string) });
                sorting = Config.Bind("Conveyors", "Enabled", true, "Sort recent Enigma conveyor cargo into named storage.");
                mystic = Config.Bind("Mystic", "Enabled", true, "Summon from four built piles at an Epic Loot Enchanting Table.");
                radius = Config.Bind("Conveyors", "ChestDistance", 4f, "Maximum distance from conveyor cargo to named chest.");
                budget = Config.Bind("Conveyors", "TransfersPerPass", 2, "Maximum transfers per half-second pass.");
                string path = Path.Combine(Path.GetDirectoryName(Info.Location), "MYSTIC_PRICES.json");
                // A MYSTIC_PRICES.json beside the plugin replaces the built-in price table, and
                // Rules.Validate checks whichever table is used.
                offers = File.Exists(path) ? JsonConvert.DeserializeObject<Offer[]>(File.ReadAllText(path)) : Rules.DefaultOffers();
                Rules.Validate(offers);
                // A failure here, including a missing reflected method, goes to the catch, which
                // removes the patches and disables the component so Update never runs.
                if (new[] { WardEnabled, WardInside, WardPermitted, ChestAccess, LoadContainer, LoadDrop, SaveDrop }.Any(m => m == null))
                    throw new Exception("Native API changed; helper refused to start");
                harmony = new Harmony(PluginId);
                harmony.PatchAll(typeof(Services).Assembly);
                Logger.LogInfo("SERVICES1753|loaded|host-only|test-candidate|no-client-install-required");
            }
            catch (Exception e)
            {
                harmony?.UnpatchSelf();
                // A disabled component also makes Host return false, so every Harmony prefix falls
                // back to the game's own behaviour.
                enabled = false;
                Logger.LogError("SERVICES1753|NOT-ACTIVE|" + e);
            }
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            if (Self == this) Self = null;
        }

        /// <summary>
        /// True only on the server, with the scene and item database ready and the plugin enabled;
        /// every pass and patch checks this first.
        /// </summary>
        private static bool Host() => Self && Self.enabled && ZNet.instance && ZNet.instance.IsServer() && ZNetScene.instance && ObjectDB.instance;

        /// <summary>
        /// A container with m_rootObjectOverride is addressed through that root's ZNetView, so
        /// locks and inventory writes land on the root object's ZDO.
        /// </summary>
        private static ZNetView View(Component c)
        {
            if (!c) return null;
            Container container = c as Container;
            return container && container.m_rootObjectOverride ? container.m_rootObjectOverride : c.GetComponent<ZNetView>();
        }

        private static ZDO Data(Component c)
        {
            ZNetView v = View(c);
            return v && v.IsValid() ? v.GetZDO() : null;
        }

        private static string Id(Component c) => c ? Utils.GetPrefabName(c.gameObject) : "";

        /// <summary>
        /// Reads reservations kept by other code in the expand_world_prefabs store. It returns
        /// false when that store is unavailable or any lookup throws.
        /// </summary>
        private static bool NativeUnreserved(ZDO z)
        {
            if (z == null || StoredValue == null) return false;
            string id = z.m_uid.ToString();
            try
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string holdValue = (string)StoredValue.Invoke(null, new object[] { "enigma•coinPay•" + id + "•until", "0" });
                // A missing key returns the default "0", which parses to 0 and passes; text that
                // is not a number, or a time later than now, blocks the object.
                if (!long.TryParse(holdValue, out long hold) || hold > now) return false;
                foreach (string blocker in new[] { "enigma•bank•credited•" + id, "enigma•cartPacked68•" + id })
                {
                    string value = (string)StoredValue.Invoke(null, new object[] { blocker, "0" });
                    if (!string.IsNullOrEmpty(value) && value != "0") return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Free requires no lock, every protected key at zero and no outside reservation.
        /// </summary>
        private static bool Free(ZDO z) => z != null && z.GetInt(Lock, 0) == 0 && Protected.All(k => z.GetInt(k, 0) == 0) && NativeUnreserved(z);
        /// <summary>
        /// A chat sender may only command a living player object that has a player id and is owned
        /// by the sender's own peer.
        /// </summary>
        private static bool ValidPlayer(Player p, long sender) { ZDO z = Data(p); return p && z != null && p.GetPlayerID() != 0 && !p.IsDead() && z.GetOwner() == sender; }

        /// <summary>
        /// A ward blocks when it is enabled, covers the position and does not permit this player
        /// id, but a ward built by that same player never blocks. Every cached ward must pass.
        /// </summary>
        private bool WardAllows(Vector3 position, long cid)
        {
            return wards.All(w => !(w && (bool)WardEnabled.Invoke(w, null) && (bool)WardInside.Invoke(w, new object[] { position, 0f }) &&
                !(bool)WardPermitted.Invoke(w, new object[] { cid })) || (w.GetComponent<Piece>() && w.GetComponent<Piece>().GetCreator() == cid));
        }

        private static bool NearPlayer(Vector3 p, float d) => Player.GetAllPlayers().Any(x => x && !x.IsDead() && Vector3.Distance(x.transform.position, p) < d);

        /// <summary>
        /// Waits 0.75 s after claiming before it reports ownership. For example, a claim at 10.0
        /// returns false, a call at 10.5 is still false, and a call at 10.8 returns true. If
        /// ownership was lost, it claims again and the wait restarts.
        /// </summary>
        private bool Own(ZNetView v)
        {
            if (!v || !v.IsValid()) return false;
            ZDO z = v.GetZDO();
            if (!claimed.TryGetValue(z.m_uid, out float since) || !v.IsOwner()) { v.ClaimOwnership(); claimed[z.m_uid] = Time.realtimeSinceStartup; return false; }
            return v.IsOwner() && Time.realtimeSinceStartup - since >= 0.75f;
        }

        private void Refresh(bool reclaimHeld = true)
        {
            drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            containers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            pieces = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            wards = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            chars = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            // Objects still locked by a held transaction are pulled back to the server, and the
            // ownership patches then keep them there.
            if (reclaimHeld) foreach (ZNetView v in drops.Select(View).Concat(containers.Select(View)).Concat(pieces.Select(View)).Concat(chars.Select(View)).Where(v => v && v.IsValid() && v.GetZDO().GetInt(Lock, 0) == 1)) v.ClaimOwnership();
            // Each refresh re-applies the trader role to every marked character.
            foreach (Character actor in chars.Where(c => c && Data(c) != null && Data(c).GetInt(Marker, 0) == 1)) KeepMysticRole(actor);
            // The arrays are reused for 2 seconds, so objects spawned in that time stay unseen
            // until the next refresh.
            cacheAt = Time.realtimeSinceStartup + 2;
        }

        private void Update()
        {
            // A failing pass backs off for 5 s and logs the error, rather than throwing every
            // frame.
            try { Tick(); }
            catch (Exception e) { scanAt = Time.realtimeSinceStartup + 5f; Logger.LogError("SERVICES1753|tick-refused|" + e); }
        }

        private void Tick()
        {
            if (!Host() || Time.realtimeSinceStartup < scanAt) return; scanAt = Time.realtimeSinceStartup + .5f;
            long activeWorld = ZNet.instance.GetWorldUID();
            if (world != activeWorld)
            {
                // A new world UID drops ownership timers, chat limits and the scan position, and
                // forces a refresh.
                world = activeWorld; heldStop = false; claimed.Clear(); chatAt.Clear(); cacheAt = 0f; cursor = 0;
                DiscoverMetals();
                // Any journal left from an earlier session pauses the services for this world,
                // with no automatic retry.
                if (Directory.Exists(JournalDir) && Directory.GetFiles(JournalDir, "*.json").Length > 0)
                {
                    heldStop = true;
                    Logger.LogWarning("SERVICES1753|PAUSED-held-journals-present|Review/restore before further service changes; no automatic retries.");
                }
                Logger.LogInfo("SERVICES1753|world|" + world + "|metal-ids=" + metals.Count + "|EpicLoot-ready=" + EpicReady() + "|native-reservation-api=" + (StoredValue != null));
            }
            if (Time.realtimeSinceStartup >= cacheAt) Refresh(true);
            try
            {
                // Expired coin reservations are cleared even while paused, so coins that were
                // reserved but not spent can be picked up again.
                ClearExpiredReservations();
                if (heldStop) return;
                if (sorting.Value && drops.Length > 0)
                {
                    int done = 0;
                    // At most 64 drops are examined per pass, and the loop stops once enough
                    // transfers have succeeded. TransfersPerPass is clamped to 1..8: the default 2
                    // stops after two sorts, 0 acts as 1 and 20 acts as 8.
                    for (int scanned = 0; scanned < Math.Min(drops.Length, 64); scanned++)
                    {
                        ItemDrop d = drops[cursor++ % drops.Length];
                        // Resets the counter long before the int overflows; the modulo keeps the
                        // index in range in the meantime.
                        if (cursor > 100000000) cursor = 0;
                        if (d && Sort(d) && ++done >= Math.Max(1, Math.Min(8, budget.Value))) break;
                    }
                }
                if (mystic.Value && EpicReady()) AutoSummon();
            } catch (Exception e) { scanAt = Time.realtimeSinceStartup + 5f; Logger.LogError("SERVICES1753|pass-failed|" + e); }
        }

        /// <summary>
        /// Forces the trader's ZDO into its role: four trade flags set to 0, name-exempt and
        /// hasName set to 1, and the fixed name on both the ZDO and the component.
        /// </summary>
        private void KeepMysticRole(Character c)
        {
            ZDO z = Data(c);
            if (z == null || z.GetInt(Marker, 0) != 1) return;
            bool changed = false;
            foreach (string key in new[] { "enigma•dvergr•ordinarySaleBuyer", "enigma•hungerNext•ordinary", "CoinTrader", "isSwapTrader" })
                if (z.GetInt(key, 0) != 0) { z.Set(key, 0); changed = true; }
            if (z.GetInt("enigma•dvergr•nameExempt", 0) != 1) z.Set("enigma•dvergr•nameExempt", 1);
            if (z.GetInt("hasName", 0) != 1) z.Set("hasName", 1);
            if (z.GetString("Humanoid.m_name", "") != "Mystic Dvergr") z.Set("Humanoid.m_name", "Mystic Dvergr");
            if (z.GetString(ZDOVars.s_overrideHoverName, "") != "Mystic Dvergr") z.Set(ZDOVars.s_overrideHoverName, "Mystic Dvergr");
            c.m_name = "Mystic Dvergr";
            // Logs only when one of the trade flags had to be reset.
            if (changed) Logger.LogInfo("SERVICES1753|mystic-role-repaired|" + z.m_uid);
        }
        /// <summary>
        /// Scans every registered prefab that has a Smelter and adds each material-type output that
        /// Rules.MetalOutput accepts for its input.
        /// </summary>
        private void DiscoverMetals()
        {
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab) continue;
                Smelter smelter = prefab.GetComponent<Smelter>(); if (!smelter) continue;
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                {
                    if (!conversion.m_from || !conversion.m_to) continue;
                    string from = conversion.m_from.gameObject.name;
                    ItemDrop to = conversion.m_to;
                    string output = to.gameObject.name;
                    if (to.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material && Rules.MetalOutput(from, output)) metals.Add(output);
                }
            }
        }
        /// <summary>
        /// Every offer's item must exist in both the item database and the network scene; an empty
        /// offer list passes.
        /// </summary>
        private bool EpicReady() => offers.All(o => ObjectDB.instance.GetItemPrefab(o.Item) && ZNetScene.instance.GetPrefab(o.Item));
        private string StorageName(Container c)
        {
            ZDO z = Data(c);
            if (z == null) return "";
            // Keys are tried in order, and the first whose label is metal or coal wins. If none
            // matches, the label of the hover name is returned, and it can be anything else.
            foreach (string key in new[] { "pritelio•sort1753•name", "overrideHoverName", "Container.m_name", "SeneaL.ContainerName", "customName", "name" })
            { string label = Rules.Label(z.GetString(key, "")); if (label == "metal" || label == "coal") return label; }
            return Rules.Label(c.GetHoverName());
        }
        private bool Eligible(Container c, long cid, Vector3 source, string label)
        {
            // Only player-built chests that do not use a root override qualify.
            if (!c || c.m_rootObjectOverride || !c.GetComponent<Piece>() || c.GetComponent<Piece>().GetCreator() == 0) return false;
            ZDO z = Data(c);
            // The radius is clamped to 1..10 m (default 4), with at most 3 m height difference.
            // The chest must be closed, free and not flagged isNonsenseChest; it must also be open
            // to the belt's builder through the container check and the wards, with no player
            // within 6 m.
            return z != null && StorageName(c) == label && Vector3.Distance(source, c.transform.position) <= Mathf.Clamp(radius.Value, 1f, 10f) &&
                Mathf.Abs(source.y - c.transform.position.y) <= 3f && !c.IsInUse() && z.GetInt("InUse", 0) == 0 && Free(z) && z.GetInt("isNonsenseChest", 0) == 0 &&
                (bool)ChestAccess.Invoke(c, new object[] { cid }) && WardAllows(c.transform.position, cid) && !NearPlayer(c.transform.position, 6f);
        }
        private bool Sort(ItemDrop drop)
        {
            ZDO z = Data(drop);
            // Only unlocked, unreserved cargo that Rules.Recent accepts from its conveyor
            // timestamp and flags is considered.
            if (!Free(z) || !Rules.Recent(z.GetLong("enigma•conveyor•movedAt", 0), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), z.GetInt("enigma•conveyor21•moving", 0), z.GetInt("enigma•conveyor•carried", 0))) return false;
            // The prefab Coal maps to coal and any prefab in metals maps to metal; everything else
            // is left where it is.
            string d = Id(drop); string label = d == "Coal" ? "coal" : (metals.Contains(d) ? "metal" : null); if (label == null) return false;
            string last = z.GetString("enigma•conveyor•lastBelt", "");
            // The piece whose uid is stored in enigma•conveyor•lastBelt must still exist within 3
            // m with this prefab id. Its builder is the player whose ward, chest access and
            // ownership rights are checked.
            Piece belt = pieces.FirstOrDefault(p => p && Id(p) == "ashwood_halfwall_1x2" && Data(p) != null && Data(p).m_uid.ToString() == last && Vector3.Distance(p.transform.position, drop.transform.position) < 3);
            // Cargo is skipped when the belt has no builder, a ward denies that builder, or a
            // player stands within 2 m of the drop.
            if (!belt || belt.GetCreator() == 0 || !WardAllows(drop.transform.position, belt.GetCreator()) || NearPlayer(drop.transform.position, 2)) return false;
            // Nearest chest first, with ties broken by uid in ordinal order, so every pass tries
            // the same order.
            Container[] targets = containers.Where(c => Eligible(c, belt.GetCreator(), drop.transform.position, label)).OrderBy(c => Vector3.SqrMagnitude(c.transform.position - drop.transform.position)).ThenBy(c => Data(c).m_uid.ToString(), StringComparer.Ordinal).ToArray();
            foreach (Container target in targets)
            {
                // Own claims on its first call and returns false, so the transfer usually happens
                // on a later pass.
                if (!Own(View(target)) || !Own(View(drop))) continue;
                // Eligibility is checked again after ownership is settled, because the chest or
                // drop may have changed in the meantime.
                if (!Eligible(target, belt.GetCreator(), drop.transform.position, label) || !Free(z)) continue;
                // Both are reloaded from their ZDOs, so the snapshot and the stack reflect the
                // network state.
                LoadContainer.Invoke(target, null); LoadDrop.Invoke(drop, null);
                // An empty or missing item ends the whole attempt, not just this chest.
                ItemDrop.ItemData itemData = drop.m_itemData; if (itemData == null || itemData.m_stack <= 0) return false;
                byte[] before = Snapshot(target.GetInventory());
                // Staging is a throwaway copy of the chest inventory with the same size, so the
                // add is tried without touching the real chest.
                Inventory staging = new Inventory("PRITELIO sort staging", null, target.GetInventory().GetWidth(), target.GetInventory().GetHeight());
                staging.Load(new ZPackage(before));
                ItemDrop.ItemData candidate = itemData.Clone();
                candidate.m_customData = new Dictionary<string, string>(itemData.m_customData);
                candidate.m_equipped = false;
                if (!staging.CanAddItem(candidate, candidate.m_stack)) continue;
                int held = staging.GetAllItems().Sum(a => a.m_stack);
                // The total must rise by exactly the stack. For example, a staging total of 100
                // plus a stack of 30 must reach 130; a partial add reaching 120 skips this chest,
                // so cargo is never split.
                if (!staging.AddItem(candidate) || staging.GetAllItems().Sum(a => a.m_stack) - held != itemData.m_stack) continue;
                byte[] after = Snapshot(staging);
                // The drop is the only source. Work journals before and after and writes after
                // into the chest.
                Work w = new Work(this, "conveyor", new[] { View(drop) }, View(target), before, after, itemData.m_stack);
                return Protocol.Run(w);
            }
            return false;
        }
        private static byte[] Snapshot(Inventory i) { var p = new ZPackage(); i.Save(p); return p.GetArray(); }
        private static bool Locked(ZNetView v) => v && v.IsValid() && v.GetZDO().GetInt(Lock, 0) == 1;
        /// <summary>
        /// A reservation is live while a buyer id is set and reserveUntil, in Unix seconds, is
        /// still in the future.
        /// </summary>
        private static bool Reserved(ZDO z) => z != null && z.GetLong("pritelio•mystic1753•buyer", 0) != 0 && z.GetLong("pritelio•mystic1753•reserveUntil", 0) > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        /// <summary>
        /// Lets a reserved coin stack pass only for its own buyer. State 1753 is expected here, and
        /// every other protected key must still be zero.
        /// </summary>
        private static bool FreeForBuyer(ZDO z, long cid) => z != null && z.GetInt(Lock, 0) == 0 && Reserved(z) && z.GetLong("pritelio•mystic1753•buyer", 0) == cid &&
            z.GetInt("enigma•transaction•state", 0) == 1753 && Protected.Where(k => k != "enigma•transaction•state").All(k => z.GetInt(k, 0) == 0) && NativeUnreserved(z);
        private void ClearExpiredReservations()
        {
            foreach (ItemDrop drop in drops)
            {
                ZDO z = Data(drop);
                if (z == null || z.GetInt(Lock, 0) != 0 || z.GetLong("pritelio•mystic1753•buyer", 0) == 0 || Reserved(z)) continue;
                // 1753 is the state this helper writes; other state values come from other code
                // and are kept.
                if (z.GetInt("enigma•transaction•state", 0) == 1753) z.Set("enigma•transaction•state", 0);
                z.Set("pritelio•mystic1753•buyer", 0L); z.Set("pritelio•mystic1753•reserveUntil", 0L);
            }
        }
        /// <summary>
        /// Every object in a transaction gets the same token; Debit refuses to spend a source whose
        /// token differs, and state 1753 makes Free fail.
        /// </summary>
        private void LockView(ZNetView v, string token) { v.GetZDO().Set(Lock, 1); v.GetZDO().Set("pritelio•services1753•token", token); v.GetZDO().Set("enigma•transaction•state", 1753); }
        /// <summary>
        /// Only state 1753 is cleared; the token key stays in place.
        /// </summary>
        private void Release(ZNetView v) { if (v && v.IsValid()) { v.GetZDO().Set(Lock, 0); if (v.GetZDO().GetInt("enigma•transaction•state", 0) == 1753) v.GetZDO().Set("enigma•transaction•state", 0); } }
        private void Tell(Player p, string message)
        { if (!p || Data(p) == null) return; Logger.LogInfo("SERVICES1753|feedback|cid=" + p.GetPlayerID() + "|" + message); try { View(p).InvokeRPC(Data(p).GetOwner(), "Message", new object[] { (int)MessageHud.MessageType.Center, "Mystic: " + message, 0 }); } catch (Exception e) { Logger.LogWarning("SERVICES1753|reply-failed|" + e.Message); } }
        /// <summary>
        /// Buyers can only trade with a trader whose summon completed (paid 1) and which is not
        /// locked by a transaction; among those within 6 m, the nearest one wins.
        /// </summary>
        private Character MysticNear(Vector3 p) => chars.Where(c => c && Data(c) != null && Data(c).GetInt(Marker, 0) == 1 && Data(c).GetInt("pritelio•mystic1753•paid", 0) == 1 && Data(c).GetInt(Lock, 0) == 0 && !c.IsDead() && Vector3.Distance(p, c.transform.position) <= 6).OrderBy(c => Vector3.SqrMagnitude(p - c.transform.position)).FirstOrDefault();
        private void AutoSummon()
        {
            foreach (Piece table in pieces.Where(p => p && Id(p) == "piece_enchantingtable"))
            {
                // A table with a living trader within 15 m is skipped, so no second trader is
                // summoned beside it.
                if (chars.Any(c => c && Data(c) != null && Data(c).GetInt(Marker, 0) == 1 && !c.IsDead() && Vector3.Distance(table.transform.position, c.transform.position) < 15)) continue;
                // Each living player within 8 m gets a silent attempt, so missing piles or blocked
                // space send no messages during automatic passes.
                foreach (Player p in Player.GetAllPlayers().Where(p => p && !p.IsDead() && Vector3.Distance(p.transform.position, table.transform.position) <= 8)) TrySummon(p, table, false);
            }
        }
        private void TrySummon(Player p, Piece table, bool requested)
        {
            long cid = p.GetPlayerID();
            if (!table || !WardAllows(table.transform.position, cid)) { if (requested) Tell(p, "No accessible Epic Loot Enchanting Table nearby."); return; }
            if (chars.Any(c => c && Data(c) != null && Data(c).GetInt(Marker, 0) == 1 && !c.IsDead() && Vector3.Distance(table.transform.position, c.transform.position) < 15)) { if (requested) Tell(p, "A Mystic is already near this table."); return; }
            // Within 5 seconds of a summon at this table, further attempts are dropped. This
            // covers other players in the same pass, whose chars array does not yet hold the new
            // trader.
            if (Data(table) != null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Data(table).GetLong("pritelio•mystic1753•summonedAt", 0) < 5) return;
            // Piles are ordered by uid, so the same four are chosen on every pass while ownership
            // is being claimed; any extra piles are left untouched.
            Piece[] source = pieces.Where(x => x && Id(x) == "treasure_pile" && x.GetCreator() == cid && Data(x) != null && Free(Data(x)) && Vector3.Distance(x.transform.position, table.transform.position) <= 8 && Vector3.Distance(x.transform.position, p.transform.position) <= 10).OrderBy(x => Data(x).m_uid.ToString(), StringComparer.Ordinal).Take(4).ToArray();
            // Take(4) caps the count, so this only rejects fewer than four piles.
            if (source.Length != 4) { if (requested) Tell(p, "Build four coin piles of your own within 8 m of the table."); return; }
            // Every pile not yet owned is claimed here in the same pass (Count, unlike Any, calls
            // Own on all four), and a later pass continues once all four have been held for 0.75 s.
            if (source.Count(x => !Own(View(x))) > 0) { if (requested) Tell(p, "Checking the four piles; wait a moment."); return; }
            Vector3 at = table.transform.position + table.transform.right * 3f;
            // Probes down at most 8 m, starting 3 m above a point 3 m to the table's right; a hit
            // more than 4 m above or below the table counts as unusable ground.
            if (!Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, LayerMask.GetMask("terrain", "static_solid", "piece")) || Mathf.Abs(hit.point.y - table.transform.position.y) > 4f) { if (requested) Tell(p, "Clear a safe place beside the enchanting table."); return; }
            at = hit.point + Vector3.up * .2f;
            // The capsule runs from 0.5 m to 1.8 m above the hit point with radius 0.4, and must
            // touch no terrain, static solid or built piece.
            if (Physics.CheckCapsule(at + Vector3.up * .3f, at + Vector3.up * 1.6f, .4f, LayerMask.GetMask("terrain", "static_solid", "piece"))) { if (requested) Tell(p, "Clear space beside the enchanting table; no payment taken."); return; }
            GameObject prefab = ZNetScene.instance.GetPrefab("DvergerMageSupport");
            if (!prefab) { Tell(p, "The native Dvergr prefab is unavailable; no payment taken."); return; }
            // The four piles are the sources, with no destination and a price of 0; Debit skips
            // the amount check for piles.
            Work w = new Work(this, "summon", source.Select(View).ToArray(), null, null, null, 0) { Actor = p, SpawnPrefab = prefab, SpawnAt = at };
            // Setting cacheAt to 0 forces a refresh on the next pass, so the new trader is found.
            if (Protocol.Run(w)) { Data(table)?.Set("pritelio•mystic1753•summonedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds()); cacheAt = 0; Tell(p, "Mystic summoned. Four coin piles consumed. Use /say magicprices."); }
        }
        private void OnChat(Talker t, long sender, int type, UserInfo user, string text)
        {
            // Only normal chat on the host is considered; whispers and shouts are ignored.
            if (!(Host() && type == (int)Talker.Type.Normal) || string.IsNullOrWhiteSpace(text)) return;
            Player p = t.GetComponent<Player>(); if (!ValidPlayer(p, sender)) return;
            string command = text.Trim().ToLowerInvariant();
            // Any line outside this set is ignored before the rate limit, so ordinary chat never
            // uses up a player's command slot.
            if (command != "magicprices" && command != "magicprices etched" && command != "mystic" && command != "magicbuy" && command != "magiccheck" && command != "help" && command != "help?" && !command.StartsWith("help ") && !command.StartsWith("sortchest ")) return;
            // One command per player per second.
            if (chatAt.TryGetValue(p.GetPlayerID(), out float last) && Time.realtimeSinceStartup < last) return;
            chatAt[p.GetPlayerID()] = Time.realtimeSinceStartup + 1;
            if (command == "help" || command == "help?" || command.StartsWith("help "))
            {
                ShowHelp(p, user, command);
                return;
            }
            // Refreshes the arrays without reclaiming held objects, so the command sees objects
            // that appeared since the last pass.
            Refresh(false);
            if (command == "magiccheck") { MagicCheck(p); return; }
            // magiccheck was handled above and magicprices only reads offers, so both stay
            // available while paused.
            if (heldStop && !command.StartsWith("magicprices")) { Tell(p, "Services paused after an incomplete transaction. Preserve the journal and restore/review the test backup; do not pay again."); return; }
            // The prefix "sortchest " is ten characters, so "sortchest metal" leaves "metal".
            if (command.StartsWith("sortchest ")) { BindChest(p, command.Substring(10).Trim()); return; }
            if (command.StartsWith("magicprices"))
            {
                if (!mystic.Value || !EpicReady()) { Tell(p, "Epic Loot runestones or the Mystic service are unavailable."); return; }
                // Single throws unless there is exactly one ordinary and one etched offer per
                // rank; the exception reaches the Speech patch, which logs it.
                string priceText = "Mystic runestones — gold coins per stone\n" + string.Join("\n", Rules.Ranks.Select(rank => rank + ": " + offers.Single(o => o.Item == "Runestone" + rank).Coins + " ordinary | " + offers.Single(o => o.Item == "EtchedRunestone" + rank).Coins + " etched")) + "\nDrop exact coins beside Mystic; /say magicbuy.";
                UserInfo givenBy = new UserInfo { Name = "Mystic Dvergr", UserId = user.UserId };
                View(p).InvokeRPC(Data(p).GetOwner(), "Say", new object[] { (int)Talker.Type.Normal, givenBy, priceText });
                return;
            }
            // Summons and purchases need StoredValue, because without it Free would always be
            // false.
            if (!mystic.Value || !EpicReady() || StoredValue == null) { Tell(p, "Epic Loot, Enigma reservation checks or the Mystic service are unavailable."); return; }
            if (command == "mystic")
            {
                // The nearest table within 8 m, or null, which TrySummon reports to the player.
                Piece table = pieces.Where(x => x && Id(x) == "piece_enchantingtable" && Vector3.Distance(x.transform.position, p.transform.position) <= 8).OrderBy(x => Vector3.SqrMagnitude(x.transform.position - p.transform.position)).FirstOrDefault();
                TrySummon(p, table, true);
            }
            else if (command == "magicbuy") Buy(p, sender);
        }

        private void HelpChat(Player p, UserInfo user, string text)
        {
            // Without a chat identity, the page falls back to a centre-screen message.
            if (user == null) { Tell(p, text); return; }
            View(p).InvokeRPC(Data(p).GetOwner(), "Say", new object[] { (int)Talker.Type.Normal, new UserInfo { Name = "PRITELIO Help", UserId = user.UserId }, text });
        }

        private void ShowHelp(Player p, UserInfo user, string command)
        {
            string page = null;
            if (command == "help" || command == "help?" || command == "help all" || command == "help all?")
                page = "PRITELIO additions: /say help mystic — summon and commands; /say help mystic 2 — buying; /say help sorting — metal and coal conveyors. These are help pages; opening them spends nothing.";
            else if (command == "help mystic" || command == "help magicprices")
                page = "MYSTIC DVERGR (1/2)\nBuild four coin piles yourself within 8 m of an Epic Loot Enchanting Table. Stay nearby and clear its right side. Summon consumes four piles.\n/say mystic — request/check summon\n/say magicprices — ordinary and etched prices\n/say magicbuy — buy using exact dropped coins\n/say magiccheck — read-only payment diagnostics\nBuying instructions: /say help mystic 2";
            else if (command == "help mystic 2" || command == "help magicbuy" || command == "help magiccheck")
                page = "MYSTIC BUYING (2/2)\nStand within 6 m of a living paid Mystic. Drop one exact-price COIN STACK within 4 m of both of you; built piles are only for summoning.\n/say magicbuy — first request may reserve; wait one second and repeat.\n/say magiccheck — reads amounts, distances and blocked reservations; consumes nothing.\nIf a payment vanishes without a stone, stop paying and send the fresh game log/check report.";
            else if (command == "help sorting" || command == "help conveyor" || command == "help sortchest")
                page = "CONVEYOR STORAGE\nClose a normal stationary chest you built; stand beside it.\n/say sortchest metal — assign ingot storage\n/say sortchest coal — assign coal storage\nIf checking ownership, wait a second and repeat.\nPassing cargo must be within 4 m of storage. Sorting pauses while players are within 6 m of the chest. Full/busy/inaccessible/nonsense/mobile storage is skipped. Only recent Enigma conveyor cargo is sorted; loose ground drops and raw ore are left alone.";
            // Unknown help topics get no reply.
            if (page != null) HelpChat(p, user, page);
        }

        private void BindChest(Player p, string label)
        {
            if (label != "metal" && label != "coal") { Tell(p, "Use /say sortchest metal or /say sortchest coal."); return; }
            // Only chests built by this player within 3 m count.
            Container[] near = containers.Where(c => c && c.GetComponent<Piece>() && c.GetComponent<Piece>().GetCreator() == p.GetPlayerID() && Data(c) != null && Vector3.Distance(c.transform.position, p.transform.position) <= 3).OrderBy(c => Vector3.SqrMagnitude(c.transform.position - p.transform.position)).ToArray();
            // Two chests at similar distances are ambiguous. For example, chests at 1.2 m and 1.4
            // m differ by 0.2 m, below 0.25, so the command is refused.
            if (near.Length == 0 || (near.Length > 1 && Math.Abs(Vector3.Distance(near[0].transform.position, p.transform.position) - Vector3.Distance(near[1].transform.position, p.transform.position)) < .25f)) { Tell(p, "Stand beside one chest you built; move away from other chests."); return; }
            Container c = near[0]; ZDO z = Data(c);
            if (c.IsInUse() || z.GetInt("InUse", 0) != 0 || !Free(z) || z.GetInt("isNonsenseChest", 0) != 0 || !WardAllows(c.transform.position, p.GetPlayerID())) { Tell(p, "Close the chest; it must be an ordinary accessible storage chest."); return; }
            // The first call only claims the chest, so the player repeats the command.
            if (!Own(View(c))) { Tell(p, "Close the chest, wait one second, then repeat the command."); return; }
            // The label goes under the key that StorageName reads first, and also becomes the
            // hover name.
            z.Set("pritelio•sort1753•name", label); z.Set("overrideHoverName", label); Tell(p, "Chest assigned to " + label + ". Sorting pauses while anyone is within 6 m of it.");
        }
        /// <summary>
        /// Builds a detached copy of the drop's item from its serialized ZDO data, so amounts
        /// reflect what is stored on the network rather than the live component.
        /// </summary>
        private static ItemDrop.ItemData NativeItem(ItemDrop drop)
        {
            ZDO z = Data(drop);
            if (!drop || drop.m_itemData == null || z == null) return null;
            byte[] raw = z.GetByteArray(ZDOVars.s_itemData, null);
            // Data that is missing or two bytes or shorter yields null, which NativeStack turns
            // into 0.
            if (raw == null || raw.Length <= 2) return null;
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            // The clone gets its own custom data dictionary before the ZDO data is loaded into it.
            data.m_customData = new Dictionary<string, string>(drop.m_itemData.m_customData ?? new Dictionary<string, string>());
            ItemDrop.LoadFromZDO(data, z);
            return data;
        }
        private static int NativeStack(ItemDrop drop) { ItemDrop.ItemData data = NativeItem(drop); return data == null ? 0 : data.m_stack; }
        /// <summary>
        /// Returns the first matching reason in this order. For example, a stack the asking buyer
        /// reserved reads your-reservation rather than showing its state 1753 as a protected key.
        /// </summary>
        private static string BlockReason(ZDO z, long cid)
        {
            if (z == null) return "no-network-data";
            if (z.GetInt(Lock, 0) != 0) return "held-transaction";
            if (Reserved(z) && z.GetLong("pritelio•mystic1753•buyer", 0L) != cid) return "reserved-by-another-buyer";
            if (FreeForBuyer(z, cid)) return "your-reservation";
            string protectedField = Protected.FirstOrDefault(k => z.GetInt(k, 0) != 0);
            if (protectedField != null) return protectedField + "=" + z.GetInt(protectedField, 0);
            return NativeUnreserved(z) ? "available" : "native-payment-or-bank-reservation";
        }
        private void MagicCheck(Player p)
        {
            // The trader search is wider here (30 m) and ignores the paid and lock flags, so the
            // report can show why a purchase fails.
            Character npc = chars.Where(c => c && Data(c) != null && Data(c).GetInt(Marker, 0) == 1 && Vector3.Distance(c.transform.position, p.transform.position) <= 30).OrderBy(c => Vector3.SqrMagnitude(c.transform.position - p.transform.position)).FirstOrDefault();
            // Up to twelve nearest coin drops within 12 m, each with its serialized and int stack
            // values, distances, owner and block reason.
            var candidates = drops.Where(d => d && Id(d) == "Coins" && Data(d) != null && Vector3.Distance(d.transform.position, p.transform.position) <= 12).OrderBy(d => Vector3.SqrMagnitude(d.transform.position - p.transform.position)).Take(12)
                .Select(d => new { id = Data(d).m_uid.ToString(), nativeStack = NativeStack(d), legacyIntStack = Data(d).GetInt("stack", 0), playerMetres = Vector3.Distance(d.transform.position, p.transform.position), mysticMetres = npc ? Vector3.Distance(d.transform.position, npc.transform.position) : -1f, owner = Data(d).GetOwner(), reason = BlockReason(Data(d), p.GetPlayerID()) }).ToArray();
            var diagnostic = new { world, player = p.GetPlayerID(), paused = heldStop, nativeReservationApi = StoredValue != null, mystic = npc ? Data(npc).m_uid.ToString() : null, mysticPaid = npc ? Data(npc).GetInt("pritelio•mystic1753•paid", 0) : 0, mysticOrdinaryBuyer = npc ? Data(npc).GetInt("enigma•dvergr•ordinarySaleBuyer", 0) : 0, mysticNameExempt = npc ? Data(npc).GetInt("enigma•dvergr•nameExempt", 0) : 0, ancientEtchedPrice = offers.Single(o => o.Item == "EtchedRunestoneAncient").Coins, mysticMetres = npc ? Vector3.Distance(npc.transform.position, p.transform.position) : -1f, coins = candidates, readOnly = true };
            string path = Path.Combine(Paths.BepInExRootPath, "BetaReports", "ConveyorMystic1753", ZNet.instance.GetWorldUID().ToString());
            // Each check overwrites the same per-world report file; nothing in the game world is
            // changed.
            Directory.CreateDirectory(path); File.WriteAllText(Path.Combine(path, "MAGIC_PAYMENT_CHECK.json"), JsonConvert.SerializeObject(diagnostic, Formatting.Indented));
            Logger.LogInfo("SERVICES1753|magiccheck|" + JsonConvert.SerializeObject(diagnostic));
            Tell(p, "Read-only check: Mystic " + (npc ? Vector3.Distance(npc.transform.position, p.transform.position).ToString("0.0") + " m" : "not found within 30 m") + "; nearby coin stacks " + candidates.Length + "; amounts " + string.Join(",", candidates.Select(c => c.nativeStack)) + ". No coins consumed. Details saved in MAGIC_PAYMENT_CHECK.json.");
        }

        private void Buy(Player p, long sender)
        {
            Character npc = MysticNear(p.transform.position);
            if (!npc) { Tell(p, "No active paid Mystic within 6 m. Use /say magiccheck for actual distances."); return; }
            if (!WardAllows(npc.transform.position, p.GetPlayerID())) { Tell(p, "A ward blocks your access to this Mystic. No payment taken."); return; }
            // Coins must lie within 4 m of both the trader and the buyer, nearest to the buyer
            // first.
            ItemDrop[] candidates = drops.Where(d => d && Id(d) == "Coins" && Data(d) != null && Vector3.Distance(d.transform.position, npc.transform.position) <= 4 && Vector3.Distance(d.transform.position, p.transform.position) <= 4).OrderBy(d => Vector3.SqrMagnitude(d.transform.position - p.transform.position)).ToArray();
            if (candidates.Length == 0) { Tell(p, "No dropped coin stack within 4 m of BOTH you and the Mystic. Use /say magiccheck; no payment taken."); return; }
            // Only exact amounts match: with prices of 10 and 25, a stack of 26 matches nothing.
            var eligible = candidates.Where(d => offers.Any(o => o.Coins == NativeStack(d))).ToArray();
            if (eligible.Length == 0) { Tell(p, "Nearby coin amounts read as " + string.Join(",", candidates.Select(NativeStack)) + ". Use one exact listed price; no payment taken."); return; }
            // Takes the first exact stack that is free or already reserved by this buyer.
            ItemDrop payment = eligible.FirstOrDefault(d => Free(Data(d)) || FreeForBuyer(Data(d), p.GetPlayerID()));
            if (!payment) { Tell(p, "Matching coins are reserved or blocked: " + BlockReason(Data(eligible[0]), p.GetPlayerID()) + ". No payment taken; use /say magiccheck."); return; }
            ZDO z = Data(payment);
            // The stack must be owned by the buying client, already claimed by this helper, or
            // owned by the server.
            if (z.GetOwner() != sender && !claimed.ContainsKey(z.m_uid) && z.GetOwner() != ZNet.GetUID()) { Tell(p, "The coin stack is controlled by another player. Use your own dropped stack."); return; }
            // Reserves for 15 seconds: until then Reserved is true, pickup is refused, and
            // ClearExpiredReservations leaves the keys alone.
            if (!Reserved(z)) { z.Set("pritelio•mystic1753•buyer", p.GetPlayerID()); z.Set("pritelio•mystic1753•reserveUntil", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 15); z.Set("enigma•transaction•state", 1753); }
            if (z.GetLong("pritelio•mystic1753•buyer", 0L) != p.GetPlayerID()) { Tell(p, "Another buyer reserved those coins."); return; }
            // Own returns false right after it claims; the reservation keeps other buyers off the
            // stack while the player repeats magicbuy.
            if (!Own(View(payment))) { Tell(p, "Checking coins. Wait one second and use /say magicbuy again. Coins are reserved, not spent."); return; }
            LoadDrop.Invoke(payment, null);
            int nativeStack = NativeStack(payment);
            Offer offer = offers.FirstOrDefault(o => o.Coins == nativeStack);
            // The reloaded stack must still match an offer, and the reservation must still belong
            // to this buyer.
            if (offer == null || !FreeForBuyer(z, p.GetPlayerID())) { Tell(p, "Coin amount or reservation changed; no purchase made. Use /say magiccheck."); return; }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(offer.Item);
            if (!prefab || !ZNetScene.instance.GetPrefab(offer.Item)) { Tell(p, "That Epic Loot item is unavailable. No payment taken."); return; }
            Logger.LogInfo("SERVICES1753|purchase-preflight|coins=" + nativeStack + "|item=" + offer.Item + "|source=" + z.m_uid);
            // The runestone spawns 1.2 m above the buyer, and Debit later requires it within 3 m
            // of them.
            Work w = new Work(this, "purchase", new[] { View(payment) }, null, null, null, nativeStack) { Actor = p, SpawnPrefab = prefab, SpawnAt = p.transform.position + Vector3.up * 1.2f };
            if (Protocol.Run(w)) Tell(p, "Purchased one " + offer.Label + " for " + offer.Coins + " coins. Pick it up nearby.");
        }
        /// <summary>
        /// Holds one transaction: sources are spent, dest (conveyor only) receives the after bytes,
        /// and result holds the spawned trader or runestone.
        /// </summary>
        private sealed class Work : ITransfer
        {
            /// <summary>
            /// The token is a fresh 32-digit hex GUID, shared by the journal file name, the locks
            /// and the receipts.
            /// </summary>
            private readonly Services s; private readonly string kind, token = Guid.NewGuid().ToString("N"); private readonly ZNetView[] sources; private readonly ZNetView dest; private readonly byte[] before, after; private readonly int stack; private string file; private GameObject result; private bool journaled;
            public Player Actor; public GameObject SpawnPrefab; public Vector3 SpawnAt;
            public Work(Services s, string kind, ZNetView[] sources, ZNetView dest, byte[] before, byte[] after, int stack) { this.s = s; this.kind = kind; this.sources = sources; this.dest = dest; this.before = before; this.after = after; this.stack = stack; }
            public void Prepare()
            {
                // Repeats the caller's checks at the last moment: every source and the destination
                // must be owned here and free. A purchase source may instead carry this buyer's
                // reservation, whose state 1753 would fail Free.
                if (sources.Any(v => !v || !v.IsOwner() || (!Free(v.GetZDO()) && !(kind == "purchase" && Actor && FreeForBuyer(v.GetZDO(), Actor.GetPlayerID())))) || (dest && (!dest.IsOwner() || !Free(dest.GetZDO())))) throw new Exception("Transaction ownership/availability changed before prepare");
                // For a purchase, the serialized coin amount must still equal the price before
                // anything is written.
                if (kind == "purchase" && NativeStack(sources[0].GetComponent<ItemDrop>()) != stack) throw new Exception("Serialized coin amount changed before prepare; no debit");
                Directory.CreateDirectory(s.JournalDir); file = Path.Combine(s.JournalDir, token + ".json");
                // The journal records each source with its serialized stack, the chest inventory
                // before and after in base64, the item and the price.
                var rec = new { state = "prepared", kind, world = s.world, token, actor = Actor ? Actor.GetPlayerID() : 0L, sources = sources.Select(v => new { id = v.GetZDO().m_uid.ToString(), prefab = Id(v), stack = NativeStack(v.GetComponent<ItemDrop>()) }).ToArray(), destination = dest ? dest.GetZDO().m_uid.ToString() : null, before = before == null ? null : Convert.ToBase64String(before), after = after == null ? null : Convert.ToBase64String(after), item = SpawnPrefab ? SpawnPrefab.name : null, price = stack };
                // journaled marks that the journal exists; Hold only pauses the services and relocks
                // objects from this point on.
                File.WriteAllText(file, JsonConvert.SerializeObject(rec, Formatting.Indented)); journaled = true;
                // Locking comes after the journal write, so every locked object has a journal that
                // describes it.
                foreach (ZNetView v in sources) s.LockView(v, token);
                if (dest) s.LockView(dest, token);
            }
            public void Deliver()
            {
                if (kind == "conveyor")
                {
                    if (!dest.IsOwner()) throw new Exception("Destination ownership changed");
                    // Writes the inventory bytes staged by Sort straight into the chest's ZDO and
                    // tags it with the token.
                    dest.GetZDO().Set(ZDOVars.s_items, after); dest.GetZDO().Set("pritelio•services1753•lastReceipt", token);
                    Container container = dest.GetComponent<Container>(); if (!container) throw new Exception("Root container unavailable");
                    LoadContainer.Invoke(container, null);
                    // Reads the stored bytes back and compares them with the plan; a mismatch
                    // throws.
                    if (!dest.GetZDO().GetByteArray(ZDOVars.s_items, null).AsSpan().SequenceEqual(after)) throw new Exception("Destination inventory acknowledgement missing");
                }
                else
                {
                    // Summons and purchases spawn their result here. It is claimed and locked with
                    // the same token so that no client takes it before Complete releases it.
                    result = UnityEngine.Object.Instantiate(SpawnPrefab, SpawnAt, Quaternion.identity);
                    ZNetView v = View(result.transform);
                    if (!v || !v.IsValid()) throw new Exception("Spawn has no valid network identity");
                    v.ClaimOwnership(); s.LockView(v, token); v.GetZDO().Set("pritelio•services1753•receipt", token);
                    if (kind == "summon")
                    {
                        Character actor = result.GetComponent<Character>(); if (!actor) throw new Exception("No Mystic character");
                        // paid starts at 0, so MysticNear ignores the trader until Complete sets
                        // it to 1.
                        v.GetZDO().Set(Marker, 1); v.GetZDO().Set("pritelio•mystic1753•owner", Actor.GetPlayerID()); v.GetZDO().Set("pritelio•mystic1753•paid", 0);
                        v.GetZDO().Set(ZDOVars.s_overrideHoverName, "Mystic Dvergr"); actor.SetTamed(true); actor.m_name = "Mystic Dvergr"; s.KeepMysticRole(actor);
                        // The narrow wander and chase ranges keep the tamed trader close to where
                        // it spawned.
                        MonsterAI ai = result.GetComponent<MonsterAI>(); if (ai) { ai.m_randomMoveRange = 1f; ai.m_maxChaseDistance = 8f; }
                    }
                    else
                    {
                        // Forces a single runestone and saves it to the ZDO, which Debit then
                        // checks through NativeStack.
                        ItemDrop d = result.GetComponent<ItemDrop>(); if (!d) throw new Exception("No runestone item"); d.m_itemData.m_stack = 1; SaveDrop.Invoke(d, null);
                    }
                }
            }
            public void Debit()
            {
                if (kind == "purchase")
                {
                    ItemDrop d = result ? result.GetComponent<ItemDrop>() : null;
                    ZNetView rv = View(d);
                    // Debit depends on Deliver's result. The runestone must exist and be owned
                    // here, be the offered prefab, be a single item carrying this token, and lie
                    // within 3 m of the buyer, or no coins are taken.
                    if (!d || !rv || !rv.IsValid() || !rv.IsOwner() || Id(d) != SpawnPrefab.name || NativeStack(d) != 1 || rv.GetZDO().GetString("pritelio•services1753•receipt", "") != token || !Actor || Vector3.Distance(d.transform.position, Actor.transform.position) > 3) throw new Exception("Runestone spawn/serialized receipt not verified; coins not debited");
                    s.Logger.LogInfo("SERVICES1753|delivery-verified|token=" + token + "|item=" + SpawnPrefab.name + "|result=" + rv.GetZDO().m_uid + "|pos=" + d.transform.position);
                }
                foreach (ZNetView v in sources)
                {
                    // Every source must still be owned here and carry this transaction's token.
                    if (!v || !v.IsOwner() || v.GetZDO().GetString("pritelio•services1753•token", "") != token) throw new Exception("Payment authority changed");
                    ItemDrop d = v.GetComponent<ItemDrop>();
                    if (d)
                    {
                        LoadDrop.Invoke(d, null);
                        // Summon sources are built piles without an ItemDrop, so only coin and
                        // cargo drops get the amount check and zeroing.
                        if (kind != "summon" && NativeStack(d) != stack) throw new Exception("Serialized source amount changed; debit refused");
                        // Zeroes the stack and saves it, so the serialized drop holds nothing
                        // before it is destroyed.
                        d.m_itemData.m_stack = 0; SaveDrop.Invoke(d, null);
                    }
                    // Marks each source as spent and records the token that delivered for it.
                    v.GetZDO().Set("pritelio•services1753•spent", 1); v.GetZDO().Set("pritelio•services1753•delivered", token);
                }
            }
            public void Complete()
            {
                // Sources are destroyed; a conveyor drop's items already sit in the chest from
                // Deliver.
                foreach (ZNetView v in sources) if (v && v.IsValid()) ZNetScene.instance.Destroy(v.gameObject);
                // Setting paid only here makes the trader available to buyers once the summon has
                // completed.
                if (result) { ZNetView rv = View(result.transform); if (kind == "summon") rv.GetZDO().Set("pritelio•mystic1753•paid", 1); s.Release(rv); }
                if (dest) s.Release(dest);
                // The journal is removed only after the sources are destroyed and the locks
                // released; while it remains, starting the world pauses the services.
                if (File.Exists(file)) File.Delete(file);
                if (kind == "conveyor")
                {
                    s.conveyorCommits++;
                    if (Time.realtimeSinceStartup - s.lastSummary >= 30)
                    {
                        s.Logger.LogInfo("SERVICES1753|conveyor-summary|stacks=" + s.conveyorCommits); s.conveyorCommits = 0; s.lastSummary = Time.realtimeSinceStartup;
                    }
                }
                else s.Logger.LogInfo("SERVICES1753|committed|" + kind + "|" + token + "|coins=" + stack + "|item=" + (SpawnPrefab ? SpawnPrefab.name : "none") + "|result=" + (result && View(result.transform) ? View(result.transform).GetZDO().m_uid.ToString() : "none"));
            }
            public void Hold(Exception e)
            {
                // Scanning pauses for 10 s after any failure past Prepare; once a journal exists,
                // heldStop stays set until the world UID changes.
                s.scanAt = Time.realtimeSinceStartup + 10; if (journaled || (file != null && File.Exists(file))) s.heldStop = true;
                // Relocks every object with the token, so the patches keep them frozen for manual
                // review of the journal.
                if (journaled) { foreach (ZNetView v in sources) if (v && v.IsValid()) s.LockView(v, token); if (dest && dest.IsValid()) s.LockView(dest, token); if (result && View(result.transform)) s.LockView(View(result.transform), token); }
                s.Logger.LogError("SERVICES1753|HELD-NO-RETRY|" + kind + "|" + token + "|" + e + "|journal=" + file);
            }
        }

        /// <summary>
        /// While an object is locked, ownership may only move to the server itself; a prefix that
        /// returns false skips the game method.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "SetOwner")] private static class Owner { private static bool Prefix(ZDO __instance, long uid) => !(Host() && __instance.GetInt(Lock, 0) == 1) || uid == ZNet.GetUID(); }
        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")] private static class InternalOwner { private static bool Prefix(ZDO __instance, long uid) => !(Host() && __instance.GetInt(Lock, 0) == 1) || uid == ZNet.GetUID(); }
        /// <summary>
        /// Commands are handled before the game's own say handling, and exceptions are logged so
        /// chat keeps working.
        /// </summary>
        [HarmonyPatch(typeof(Talker), "RPC_Say")] private static class Speech
        { private static void Prefix(Talker __instance, long sender, int ctype, UserInfo user, string text) { if (!Host()) return; try { Self.OnChat(__instance, sender, ctype, user, text); } catch (Exception e) { Self.Logger.LogError("SERVICES1753|command-failed|" + e); } } }
        /// <summary>
        /// Clients cannot take ownership of locked or reserved drops in order to pick them up.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "RPC_RequestOwn")] private static class Pickup
        { private static bool Prefix(ItemDrop __instance) => !Host() || (!Locked(View(__instance)) && !Reserved(Data(__instance))); }
        /// <summary>
        /// Auto-stacking is refused when any locked or reserved drop lies within 4 m (squared
        /// distance 16), so a reserved or journaled stack cannot merge and change its amount.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")] private static class Stacking
        { private static bool Prefix(ItemDrop __instance) => !Host() || !Self.drops.Any(d => d && Vector3.SqrMagnitude(d.transform.position - __instance.transform.position) < 16 && (Locked(View(d)) || Reserved(Data(d)))); }
        /// <summary>
        /// Locked or reserved drops are exempt from timed despawn.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")] private static class Expiry
        { private static bool Prefix(ItemDrop __instance) => !Host() || (!Locked(View(__instance)) && !Reserved(Data(__instance))); }
        /// <summary>
        /// Locked chests cannot be opened, emptied or stacked into.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")] private static class ChestOpen { private static bool Prefix(Container __instance) => !Host() || !Locked(View(__instance)); }
        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")] private static class ChestTake { private static bool Prefix(Container __instance) => !Host() || !Locked(View(__instance)); }
        [HarmonyPatch(typeof(Container), "RPC_RequestStack")] private static class ChestStack { private static bool Prefix(Container __instance) => !Host() || !Locked(View(__instance)); }
        /// <summary>
        /// Locked pieces, such as the piles in a summon, take no damage.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")] private static class PileDamage { private static bool Prefix(WearNTear __instance) => !Host() || !Locked(View(__instance)); }
    }
}
