/*
 * Runs a mail service for a Valheim mod: players post letters with items to each other, and a
 * companion can post raw materials into the player's own box. Every request and reply travels
 * through the single RPC as a package that starts with an op string. On the server side, requests
 * are checked, stored per world in a file and answered with "ack", "inbox", "claimdata" or
 * "notify". On a host, ToServer calls Server directly and replies loop back through Local.
 * Outgoing items leave the inventory first and wait in FIFO queues until their ack, and claiming
 * is two-step: claim fetches a letter, then confirm removes what was taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Both the server store and the client state live in this one static class, so a host uses
    /// both halves in the same process.
    /// </summary>
    public static class Mail
    {
        // player-to-player letters, plus companion deliveries to the player's own box

        public const string Rpc = "VR_Mail";
        /// <summary>
        /// Written first in the store file; EnsureStore rejects any other value, so changing it
        /// makes existing mail files unreadable.
        /// </summary>
        private const int Version = 2;

        /// <summary>
        /// Wire and storage form of one item; WriteItem and ReadItem handle its fields in their own
        /// fixed order, not declaration order.
        /// </summary>
        public class Item
        {
            public string Prefab;
            /// <summary>
            /// The server accepts only stacks from 1 to 10000.
            /// </summary>
            public int Stack = 1;
            public int Quality = 1;
            public int Variant;
            public int WorldLevel;
            public float Durability;
            public long CrafterId;
            public string CrafterName = "";
            public bool Cheated;
            /// <summary>
            /// Copied key by key onto the built item; null values are written as "".
            /// </summary>
            public Dictionary<string, string> Custom = new Dictionary<string, string>();

            // for the compose window
            public string Name
            {
                get
                {
                    // Falls back to the raw prefab name when ObjectDB is not ready or the prefab
                    // has no ItemDrop.
                    var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Prefab) : null;
                    var d = p != null ? p.GetComponent<ItemDrop>() : null;
                    return d != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : Prefab;
                }
            }
        }

        /// <summary>
        /// Id comes from the server's nextId, Time is UTC Unix seconds, and FromPid is 0 for
        /// companion letters.
        /// </summary>
        public class Msg
        {
            public long Id;
            public long FromPid;
            public long ToPid;
            public long Time;
            public string FromName = "";
            public string ToName = "";
            public string Text = "";
            public List<Item> Items = new List<Item>();
        }

        // the ONLY things the companion may post
        private static readonly Regex CompanionItems = new Regex(
            "^(Wood|FineWood|RoundLog|ElderBark|YggdrasilWood|Stone|Flint|CopperOre|TinOre|IronScrap|" +
            "SilverOre|BlackMetalScrap|Obsidian|FlametalOre|FlametalOreNew)$");

        /// <summary>
        /// Item lists awaiting a "self" ack; acks are matched to lists purely by arrival order.
        /// </summary>
        private static readonly Queue<List<Item>> pendingSelf = new Queue<List<Item>>();

        // --- server-side store -------------------------------------------------------

        private static readonly Dictionary<long, Msg> store = new Dictionary<long, Msg>();
        /// <summary>
        /// Maps a character id to the socket host name that first used it; saved with the messages
        /// and checked in RPC.
        /// </summary>
        private static readonly Dictionary<long, string> owners = new Dictionary<long, string>();
        /// <summary>
        /// Last RPC seen for each character, used only to push notifications; it is not saved.
        /// </summary>
        private static readonly Dictionary<long, ZRpc> online = new Dictionary<long, ZRpc>();
        /// <summary>
        /// Saved in the file, so ids keep counting across restarts; restarts at 1 only when no file
        /// is read.
        /// </summary>
        private static long nextId = 1;

        // --- client-side state -------------------------------------------------------

        public static readonly List<Msg> Inbox = new List<Msg>();
        /// <summary>
        /// Item lists from Send awaiting their "send" ack, in the same FIFO order as the requests.
        /// </summary>
        private static readonly Queue<List<Item>> pending = new Queue<List<Item>>();
        /// <summary>
        /// Ids with a claim request outstanding; FinishClaim consumes an entry before acting on the
        /// reply.
        /// </summary>
        private static readonly HashSet<long> claiming = new HashSet<long>();

        /// <summary>
        /// Gate for client calls; Req needs the local player to write its id.
        /// </summary>
        public static bool Available => Plugin.MailEnabled.Value && ZNet.instance != null && Player.m_localPlayer != null;

        /// <summary>
        /// Public wrappers that expose the private serialization and Build to other code.
        /// </summary>
        public static Item ReadItemPublic(ZPackage z) => ReadItem(z);
        public static void WriteItemPublic(ZPackage z, Item i) => WriteItem(z, i);
        public static ItemDrop.ItemData BuildPublic(Item it, out GameObject prefab) => Build(it, out prefab);

        /// The companion posts goods to YOUR mailbox, split into full stacks, with the
        /// given sender name and text.
        public static void SendFromCompanion(string from, string text, string prefab, int count)
        {
            // An unknown prefab or a count of zero or less returns without queueing or sending
            // anything.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var idata = go != null ? go.GetComponent<ItemDrop>() : null;
            if (idata == null || count <= 0) return;
            // Clamped to at least 1 so the split loop advances; for example, 120 wood with a max
            // of 50 gives stacks 50, 50 and 20.
            int max = Mathf.Max(1, idata.m_itemData.m_shared.m_maxStackSize);
            var its = new List<Item>();
            for (int left = count; left > 0; left -= max)
                its.Add(new Item { Prefab = prefab, Stack = Mathf.Min(max, left),
                                   Durability = idata.m_itemData.m_shared.m_maxDurability });
            // Queued before ToServer because on a host the ack comes back synchronously inside
            // that call and dequeues at once.
            pendingSelf.Enqueue(its);
            var z = Req("self");
            z.Write(from ?? "");
            z.Write(text ?? "");
            z.Write(its.Count);
            foreach (var it in its) WriteItem(z, it);
            ToServer(z);
        }

        // --- packets -----------------------------------------------------------------

        private static ZPackage Req(string op) { var z = Pkg(op); z.Write(Player.m_localPlayer.GetPlayerID()); return z; }
        /// <summary>
        /// Every packet begins with its op string; Req adds the sender's player id, which RPC reads
        /// on the server before dispatch.
        /// </summary>
        private static ZPackage Pkg(string op) { var z = new ZPackage(); z.Write(op); return z; }

        /// <summary>
        /// The field order must match ReadItem exactly, because the package carries no field tags.
        /// </summary>
        private static void WriteItem(ZPackage z, Item i)
        {
            z.Write(i.Prefab);
            z.Write(i.Stack);
            z.Write(i.Durability);
            z.Write(i.Quality);
            z.Write(i.Variant);
            z.Write(i.WorldLevel);
            z.Write(i.CrafterId);
            z.Write(i.CrafterName ?? "");
            z.Write(i.Cheated);
            z.Write(i.Custom.Count);
            foreach (var kv in i.Custom) { z.Write(kv.Key); z.Write(kv.Value ?? ""); }
        }

        /// <summary>
        /// With duplicate custom keys, the last value read wins.
        /// </summary>
        private static Item ReadItem(ZPackage z)
        {
            var i = new Item
            {
                Prefab = z.ReadString(),
                Stack = z.ReadInt(),
                Durability = z.ReadSingle(),
                Quality = z.ReadInt(),
                Variant = z.ReadInt(),
                WorldLevel = z.ReadInt(),
                CrafterId = z.ReadLong(),
                CrafterName = z.ReadString(),
                Cheated = z.ReadBool(),
            };
            // The count is not bounded here; a negative value simply reads no entries.
            int n = z.ReadInt();
            for (int k = 0; k < n; k++) i.Custom[z.ReadString()] = z.ReadString();
            return i;
        }

        /// <summary>
        /// The layout is shared by the store file, inbox replies and claimdata, and ReadMsg reads
        /// it back in the same order.
        /// </summary>
        private static void WriteMsg(ZPackage z, Msg m)
        {
            z.Write(m.Id);
            z.Write(m.FromPid);
            z.Write(m.ToPid);
            z.Write(m.Time);
            z.Write(m.FromName);
            z.Write(m.ToName);
            z.Write(m.Text);
            z.Write(m.Items.Count);
            foreach (var it in m.Items) WriteItem(z, it);
        }

        private static Msg ReadMsg(ZPackage z)
        {
            var m = new Msg { Id = z.ReadLong(), FromPid = z.ReadLong(), ToPid = z.ReadLong(), Time = z.ReadLong() };
            m.FromName = z.ReadString();
            m.ToName = z.ReadString();
            m.Text = z.ReadString();
            int n = z.ReadInt();
            for (int k = 0; k < n; k++) m.Items.Add(ReadItem(z));
            return m;
        }

        // --- persistence -------------------------------------------------------------

        private static string StorePath()
        {
            // mail belongs to the world
            string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : "world";
            // Keeps the world name usable as a file name; a world named "a/b" maps to
            // mail_a_b.dat.
            foreach (char c in Path.GetInvalidFileNameChars()) w = w.Replace(c, '_');
            string dir = Path.Combine(Paths.BepInExRootPath, "ValheimReforgedData");
            // Creating a directory that already exists does nothing, so this runs on every call.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "mail_" + w + ".dat");
        }

        /// <summary>
        /// The cache is keyed by path, so loading a different world reloads the store.
        /// </summary>
        private static bool loaded;
        private static string loadedPath;

        private static void EnsureStore()
        {
            string path = StorePath();
            // Reading at most once per path also means a failed read is not retried until the
            // world changes.
            if (loaded && loadedPath == path) return;
            // State is reset and marked loaded before reading, so a bad or missing file leaves an
            // empty store that the next save overwrites.
            store.Clear(); owners.Clear(); nextId = 1; loaded = true; loadedPath = path;
            try
            {
                if (!File.Exists(path)) return;
                var z = new ZPackage(File.ReadAllBytes(path));
                // A mismatch goes to the catch below like any other read error.
                if (z.ReadInt() != Version) throw new InvalidDataException("version is not " + Version);
                nextId = z.ReadLong();
                int n = z.ReadInt();
                for (int i = 0; i < n; i++) { var m = ReadMsg(z); store[m.Id] = m; }
                int n2 = z.ReadInt();
                for (int i = 0; i < n2; i++) { long pid = z.ReadLong(); owners[pid] = z.ReadString(); }
                Plugin.Log.LogInfo("Mail: " + store.Count + " messages loaded from " + path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mail: could not read " + path + ": " + e.Message + "; kept as " + path + ".bad");
                // Keeps the unreadable bytes aside, replacing any earlier .bad copy, before a
                // later save writes over the file.
                File.Copy(path, path + ".bad", true);
            }
        }

        // A failed save must NOT look like success: it is logged and rethrown, and the
        // callers that store a new letter roll back on a throw.
        private static void SaveStore()
        {
            // Rewrites the whole store and owner table each time; there is no incremental append.
            try
            {
                var z = new ZPackage();
                z.Write(Version);
                z.Write(nextId);
                z.Write(store.Count);
                foreach (var m in store.Values) WriteMsg(z, m);
                z.Write(owners.Count);
                foreach (var kv in owners) { z.Write(kv.Key); z.Write(kv.Value); }
                string path = StorePath();
                // write to .tmp and swap it in, so a reader never sees a half-written file
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, z.GetArray());
                // The old file is removed first because File.Move fails when the target exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Mail: could not save the mailbox file: " + e.Message);
                // Rethrown so the send and self handlers can undo their insert; confirm and RPC do
                // not catch it themselves.
                throw;
            }
        }

        // --- server rpc --------------------------------------------------------------

        private class Conn { public long Pid; public string Name; public Action<ZPackage> Reply; }

        /// <summary>
        /// The key is a localization key that Client shows through L.T; it is empty on success.
        /// </summary>
        private static ZPackage Ack(string forOp, bool ok, string key)
        {
            var z = Pkg("ack");
            z.Write(forOp);
            z.Write(ok);
            z.Write(key);
            return z;
        }

        /// <summary>
        /// Lists only the caller's letters, newest first by Time.
        /// </summary>
        private static ZPackage InboxPkg(long pid)
        {
            var msgs = store.Values.Where(m => m.ToPid == pid).OrderByDescending(m => m.Time).ToList();
            var z = Pkg("inbox");
            z.Write(msgs.Count);
            foreach (var m in msgs) WriteMsg(z, m);
            return z;
        }

        /// <summary>
        /// Shared by remote requests and host-local calls; the Conn decides how replies travel, and
        /// the ids inside the package are never trusted as the sender.
        /// </summary>
        private static void Server(Conn c, string op, ZPackage z)
        {
            // Even when mail is off, every op gets an ack, which lets a pending send roll back on
            // the client.
            if (!Plugin.MailEnabled.Value) { c.Reply(Ack(op, false, "mail.err.disabled")); return; }
            EnsureStore();
            switch (op)
            {
                case "list":
                    c.Reply(InboxPkg(c.Pid));
                    break;

                case "send":
                {
                    // Sender id and name come from the connection; only the recipient, name and
                    // text come from the package.
                    var m = new Msg
                    {
                        FromPid = c.Pid,
                        FromName = c.Name,
                        ToPid = z.ReadLong(),
                        ToName = z.ReadString(),
                        Text = z.ReadString(),
                        Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    };
                    int n = z.ReadInt();
                    // reject a negative or oversized item count before reading it
                    if (n < 0 || n > 64) { c.Reply(Ack(op, false, "mail.err.items")); return; }
                    for (int i = 0; i < n; i++) m.Items.Add(ReadItem(z));
                    // A zero recipient id or a letter to oneself is refused.
                    if (m.ToPid == 0 || m.ToPid == c.Pid) { c.Reply(Ack(op, false, "mail.err.recipient")); return; }
                    if (m.Items.Count > Plugin.MailMaxItems.Value) { c.Reply(Ack(op, false, "mail.err.items")); return; }
                    // Over-long text is cut to 160 characters instead of being refused.
                    if (m.Text.Length > 160) m.Text = m.Text.Substring(0, 160);
                    // Checked after trimming, so whitespace-only text with no items counts as
                    // empty.
                    if (m.Items.Count == 0 && m.Text.Trim().Length == 0) { c.Reply(Ack(op, false, "mail.err.empty")); return; }
                    // Every item needs a stack from 1 to 10000 and a prefab known to ObjectDB; one
                    // bad item refuses the whole letter.
                    foreach (var it in m.Items)
                        if (it.Stack <= 0 || it.Stack > 10000 || ObjectDB.instance == null ||
                            ObjectDB.instance.GetItemPrefab(it.Prefab) == null)
                        { c.Reply(Ack(op, false, "mail.err.items")); return; }
                    // The quota counts every letter in the recipient's box, companion deliveries
                    // included.
                    if (store.Values.Count(x => x.ToPid == m.ToPid) >= Plugin.MailMaxPerPlayer.Value)
                        { c.Reply(Ack(op, false, "mail.err.full")); return; }
                    // The id is not handed back if the save fails, so the next letter gets the
                    // following one.
                    m.Id = nextId++;
                    store[m.Id] = m;
                    // Removing the letter again keeps memory in line with the file when the save
                    // throws.
                    try { SaveStore(); }
                    catch { store.Remove(m.Id); c.Reply(Ack(op, false, "mail.err.server")); return; }
                    Plugin.Log.LogInfo("Mail: " + c.Name + " -> " + m.ToName + " (" + m.Items.Count + " items)");
                    c.Reply(Ack(op, true, ""));
                    // The sender's ack goes out before the recipient is notified.
                    NotifyRecipient(m);
                    break;
                }

                // A companion letter always lands in the caller's own box, with FromPid 0.
                case "self":
                {
                    // companion letter: straight to the player's own box, restricted to materials
                    var m = new Msg
                    {
                        FromPid = 0,
                        FromName = z.ReadString(),
                        ToPid = c.Pid,
                        ToName = c.Name,
                        Text = z.ReadString(),
                        Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    };
                    int n = z.ReadInt();
                    // Unlike send, at least one item is required here, so a companion letter is
                    // never text only.
                    if (n <= 0 || n > 64) { c.Reply(Ack(op, false, "mail.err.items")); return; }
                    for (int i = 0; i < n; i++) m.Items.Add(ReadItem(z));
                    foreach (var it in m.Items)
                    {
                        // The regex is anchored at both ends, so only whole names from its list
                        // pass; a null prefab is tested as "" and fails.
                        bool ok = it.Stack > 0 && it.Stack <= 10000 && CompanionItems.IsMatch(it.Prefab ?? "");
                        if (ok && (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(it.Prefab) == null))
                            ok = false;
                        if (!ok) { c.Reply(Ack(op, false, "mail.err.items")); return; }
                    }
                    // Same per-box quota as send.
                    if (store.Values.Count(x => x.ToPid == m.ToPid) >= Plugin.MailMaxPerPlayer.Value)
                        { c.Reply(Ack(op, false, "mail.err.full")); return; }
                    // The sender name is capped at 40 characters; the text is stored as sent.
                    if (m.FromName.Length > 40) m.FromName = m.FromName.Substring(0, 40);
                    m.Id = nextId++;
                    store[m.Id] = m;
                    try { SaveStore(); }
                    catch { store.Remove(m.Id); c.Reply(Ack(op, false, "mail.err.server")); return; }
                    c.Reply(Ack(op, true, ""));
                    NotifyRecipient(m);
                    break;
                }

                // Returns the full letter without removing anything; removal waits for confirm.
                case "claim":
                {
                    // GET first, remove on CONFIRM: an unclaimed letter stays in the box
                    long id = z.ReadLong();
                    // A letter addressed to someone else is answered exactly like a missing one.
                    if (!store.TryGetValue(id, out var m) || m.ToPid != c.Pid)
                        { c.Reply(Ack(op, false, "mail.err.missing")); return; }
                    var r = Pkg("claimdata");
                    WriteMsg(r, m);
                    c.Reply(r);
                    break;
                }

                // Confirm gets no ack; an unknown id or another player's letter is ignored
                // silently.
                case "confirm":
                {
                    long id = z.ReadLong();
                    int n = z.ReadInt();
                    var taken = new List<int>();
                    for (int k = 0; k < n; k++) taken.Add(z.ReadInt());
                    if (!store.TryGetValue(id, out var m) || m.ToPid != c.Pid) return;
                    // Duplicates are dropped and the rest removed from the highest index down so
                    // earlier removals don't shift later ones: with three items, taken [0, 2]
                    // removes index 2, then 0, leaving the original item 1.
                    foreach (int idx in taken.Distinct().OrderByDescending(x => x))
                        if (idx >= 0 && idx < m.Items.Count) m.Items.RemoveAt(idx);
                    // A letter without items is deleted, so confirming a text-only letter removes
                    // it.
                    if (m.Items.Count == 0) store.Remove(id);
                    // If this save throws, the inbox reply below is skipped.
                    SaveStore();
                    // The updated inbox replaces the client's list.
                    c.Reply(InboxPkg(c.Pid));
                    break;
                }
            }
        }

        /// <summary>
        /// The host's own player is notified in-process; others only through a stored RPC that is
        /// still among the current peers.
        /// </summary>
        private static void NotifyRecipient(Msg m)
        {
            var z = Pkg("notify");
            z.Write(m.FromName);
            try
            {
                var lp = Player.m_localPlayer;
                if (lp != null && lp.GetPlayerID() == m.ToPid) { Client("notify", Reader(z)); return; }
                if (online.TryGetValue(m.ToPid, out var rpc) &&
                    ZNet.instance.GetPeers().Any(x => x.m_rpc == rpc))
                    rpc.Invoke(Rpc, new object[] { z });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mail notify: " + e.Message); }
        }

        /// <summary>
        /// Copies the package and skips its op string so Client reads from the first field after
        /// it.
        /// </summary>
        private static ZPackage Reader(ZPackage written)
        {
            var z = new ZPackage(written.GetArray());
            z.ReadString();
            return z;
        }

        // --- client side -------------------------------------------------------------

        public static void Reset() { Inbox.Clear(); Synced = false; fetched = false; pending.Clear(); pendingSelf.Clear(); }
        /// <summary>
        /// Set once an inbox reply has been read; Reset clears it.
        /// </summary>
        public static bool Synced;

        /// <summary>
        /// On a host, the package is copied and parsed as RPC would, but the name comes from the
        /// local player and no ownership check is made.
        /// </summary>
        private static void ToServer(ZPackage z)
        {
            if (ZNet.instance.IsServer())
            {
                var lp = Player.m_localPlayer;
                var copy = new ZPackage(z.GetArray());
                string op = copy.ReadString();
                long pid = copy.ReadLong();
                Server(new Conn { Pid = pid, Name = lp.GetPlayerName(), Reply = r => Local(r) }, op, copy);
            }
            else
            {
                var srv = ZNet.instance.GetServerRPC();
                // Without a server connection the request is dropped, and any queued item list
                // stays in its queue.
                if (srv != null) srv.Invoke(Rpc, new object[] { z });
            }
        }

        /// <summary>
        /// Reads the op off a copy of the reply and hands the rest to Client.
        /// </summary>
        private static void Local(ZPackage reply) { var r = new ZPackage(reply.GetArray()); Client(r.ReadString(), r); }

        /// <summary>
        /// Real time before which Tick does nothing.
        /// </summary>
        private static float nextFetch;
        /// <summary>
        /// Makes Tick fetch the inbox once until Reset; later updates come from notify or explicit
        /// Refresh.
        /// </summary>
        private static bool fetched;

        /// Cheap enough to call from the UI's own poll.
        public static void Tick()
        {
            // Checks at most every 3 seconds of real time, however often the UI polls.
            if (!Available || Time.realtimeSinceStartup < nextFetch) return;
            nextFetch = Time.realtimeSinceStartup + 3f;
            if (fetched) return;
            fetched = true;
            Refresh();
        }

        public static void Refresh() { if (Available) ToServer(Req("list")); }

        /// Send an item set and a note to a party member. The items leave the inventory
        /// now; if the server refuses the letter, they come home.
        public static void Send(PartyMember to, string text, List<ItemDrop.ItemData> items)
        {
            // The caller must supply items from the local player's inventory, since each one is
            // removed from it.
            var lp = Player.m_localPlayer;
            var its = new List<Item>();
            foreach (var it in items)
            {
                // Items without a drop prefab are skipped and stay in the inventory.
                if (it.m_dropPrefab == null)
                    continue;
                its.Add(new Item
                {
                    Prefab = it.m_dropPrefab.name,
                    Stack = it.m_stack,
                    Durability = it.m_durability,
                    Quality = it.m_quality,
                    Variant = it.m_variant,
                    WorldLevel = it.m_worldLevel,
                    CrafterId = it.m_crafterID,
                    CrafterName = it.m_crafterName ?? "",
                    Cheated = it.m_cheated,
                    Custom = it.m_customData != null ? new Dictionary<string, string>(it.m_customData) : new Dictionary<string, string>(),
                });
                // Removed as collected, so the items are gone before the server answers; the ack
                // returns them on refusal.
                lp.GetInventory().RemoveItem(it);
            }
            // Queued before ToServer for the same synchronous host ack as in SendFromCompanion.
            pending.Enqueue(its);
            var z = Req("send");
            z.Write(to.Pid);
            z.Write(to.Name ?? "");
            z.Write(text ?? "");
            z.Write(its.Count);
            foreach (var it in its) WriteItem(z, it);
            ToServer(z);
        }

        /// <summary>
        /// dropIfFull is true, so items that don't fit are dropped at the player; the warning fires
        /// only when an item cannot be built or there is no player.
        /// </summary>
        private static void Rollback(List<Item> items)
        {
            foreach (var it in items)
                if (!AddToInventory(it, true))
                    Plugin.Log.LogWarning("Mail: could not return " + it.Prefab + " to the sender");
        }

        /// <summary>
        /// Clones the prefab's item data and overlays the stored fields, so the prefab's own
        /// template is not changed; an unknown prefab gives null.
        /// </summary>
        private static ItemDrop.ItemData Build(Item it, out GameObject prefab)
        {
            prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(it.Prefab) : null;
            var idata = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (idata == null) return null;

            var data = idata.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = it.Stack;
            data.m_durability = it.Durability;
            data.m_quality = it.Quality;
            data.m_variant = it.Variant;
            data.m_worldLevel = it.WorldLevel;
            data.m_crafterID = it.CrafterId;
            data.m_crafterName = it.CrafterName;
            data.m_cheated = it.Cheated;
            // A fresh dictionary keeps the built item from sharing Custom with the Item.
            data.m_customData = new Dictionary<string, string>(it.Custom);
            return data;
        }

        /// <summary>
        /// Returns false when the item cannot be built, there is no player, or it doesn't fit and
        /// dropping is off.
        /// </summary>
        private static bool AddToInventory(Item it, bool dropIfFull)
        {
            var lp = Player.m_localPlayer;
            var data = Build(it, out _);
            if (data == null || lp == null) return false;
            var inv = lp.GetInventory();
            if (inv.CanAddItem(data, data.m_stack) && inv.AddItem(data))
                return true;
            if (!dropIfFull) return false;
            // The drop spot is one unit in front of the player and one unit up.
            ItemDrop.DropItem(data, data.m_stack, lp.transform.position + lp.transform.forward + Vector3.up,
                Quaternion.identity);
            return true;
        }

        /// <summary>
        /// Marks the id so FinishClaim accepts a reply for it.
        /// </summary>
        public static void Claim(Msg m)
        {
            if (!Available) return;
            claiming.Add(m.Id);
            var z = Req("claim");
            z.Write(m.Id);
            ToServer(z);
        }

        /// <summary>
        /// The claimed letter and its items arrive from the server here; they are not taken from
        /// Inbox.
        /// </summary>
        private static void FinishClaim(Msg m)
        {
            // Only the first reply to a claim is taken; a repeated click gets a second one.
            if (!claiming.Remove(m.Id)) return;
            // dropIfFull is false, so items that don't fit are not taken and stay on the server.
            var took = new List<int>();
            for (int i = 0; i < m.Items.Count; i++)
                if (AddToInventory(m.Items[i], false)) took.Add(i);

            // Confirm is sent even when nothing fit, listing only the indices that were added.
            var z = Req("confirm");
            z.Write(m.Id);
            z.Write(took.Count);
            foreach (int i in took) z.Write(i);
            ToServer(z);

            // Items not taken stay in the letter; for example, 3 of 5 fitting reports 3 claimed
            // and 2 left.
            int left = m.Items.Count - took.Count;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                left == 0 ? L.F("mail.claimed", took.Count) : L.F("mail.claimed_partial", took.Count, left));
        }

        // --- the one registered RPC (client and server) -------------------------------

        public static void RPC(ZRpc rpc, ZPackage z)
        {
            // Every exception from either side is caught and logged here, so a bad package
            // produces no reply.
            try
            {
                string op = z.ReadString();
                // Only the server side reads a player id after the op; replies sent to clients
                // carry none.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    long pid = z.ReadLong();
                    var peer = ZNet.instance.GetPeers().FirstOrDefault(x => x.m_rpc == rpc);
                    // Packages from unknown peers or with player id 0 are ignored without a reply.
                    if (peer == null || pid == 0) return;
                    var conn = new Conn { Pid = pid, Name = peer.m_playerName, Reply = r => rpc.Invoke(Rpc, new object[] { r }) };

                    // only the account that first spoke for this character may do so later -
                    // and only those logins keep a live notify route
                    if (!Plugin.MailEnabled.Value)
                        { conn.Reply(Ack(op, false, "mail.err.disabled")); return; }
                    EnsureStore();
                    // The socket host name serves as the account; the first one to use a player id
                    // claims it, and the claim is saved at once.
                    string acct = rpc.GetSocket().GetHostName();
                    if (!owners.TryGetValue(pid, out var owner)) { owners[pid] = acct; SaveStore(); }
                    else if (owner != acct)
                    {
                        Plugin.Log.LogWarning("Mail: " + acct + " tried to use character " + pid + " owned by " + owner);
                        conn.Reply(Ack(op, false, "mail.err.recipient")); return;
                    }
                    // The notify route is recorded only after the ownership check passes.
                    online[pid] = rpc;

                    Server(conn, op, z);
                }
                else
                {
                    // A non-server process treats every incoming package as a reply.
                    Client(op, z);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mail RPC: " + e.Message); }
        }

        /// <summary>
        /// Handles replies from either path; unknown ops are ignored.
        /// </summary>
        private static void Client(string op, ZPackage z)
        {
            switch (op)
            {
                case "inbox":
                    // Each inbox reply replaces the whole list.
                    Inbox.Clear();
                    int n = z.ReadInt();
                    for (int i = 0; i < n; i++) Inbox.Add(ReadMsg(z));
                    Synced = true;
                    break;

                case "claimdata":
                    // Handled only if Claim marked this id; otherwise FinishClaim ignores it.
                    FinishClaim(ReadMsg(z));
                    break;

                case "notify":
                {
                    string from = z.ReadString();
                    var lp = Player.m_localPlayer;
                    if (lp != null)
                        lp.Message(MessageHud.MessageType.TopLeft, L.F("mail.new", from));
                    // Fetches the inbox again so the new letter appears.
                    Refresh();
                    break;
                }

                case "ack":
                {
                    string forOp = z.ReadString();
                    bool ok = z.ReadBool();
                    string key = z.ReadString();
                    if (forOp == "send")
                    {
                        // Send acks are matched to queued lists by order; with an empty queue
                        // there is nothing to return.
                        var its = pending.Count > 0 ? pending.Dequeue() : new List<Item>();
                        if (!ok) Rollback(its);
                        // Shows either the sent text or the localized refusal key.
                        Ui.MailToast(ok ? L.T("mail.sent") : L.T(key));
                    }
                    else if (forOp == "self")
                    {
                        // A successful companion delivery shows no toast; a refused one returns
                        // its materials through Rollback.
                        var its = pendingSelf.Count > 0 ? pendingSelf.Dequeue() : new List<Item>();
                        if (!ok)
                        {
                            Rollback(its);
                            Plugin.Log.LogWarning("Mail: companion delivery refused (" + key + "); wood returned to you");
                        }
                    }
                    else if (!ok) Ui.MailToast(L.T(key));
                    // Acks for other ops show a toast only on failure.
                    break;
                }
            }
        }
    }
}
